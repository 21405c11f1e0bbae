/*
 * Writes LED display codes through a BinaryWriter as four bytes per code, one per digit, and stops
 * after maxLength codes.
 */
using IO = System.IO;
using Text = System.Text;
using Device = FenvaRex.Devices;
using System;
using DorteVel;

namespace FenvaRex.Devices.Meters
{
	internal static class MeterExtensions
	{
		[System.Diagnostics.DebuggerStepThrough]
		internal static void Write(this IO.BinaryWriter bw, MeterLayout.LEDDisplayCode[] codes, int maxLength, bool padToMax)
		{
			if (bw == null)
			{
				throw new NullReferenceException("Null BinaryWriter passed to Write.");
			}
			if (codes == null)
			{
				throw new NullReferenceException("Null LEDDisplayCode[] passed to Write.");
			}
			int i = 0;
			for (; i < codes.Length && i < maxLength; i++)
			{
				bw.Write((byte)codes[i].Digit1);
				bw.Write((byte)codes[i].Digit2);
				bw.Write((byte)codes[i].Digit3);
				bw.Write((byte)codes[i].Digit4);
			}
			// Each slot from the last code written up to maxLength gets a zero byte with count 4.
			// For example, 2 codes with maxLength 5 pads 3 slots.
			if (padToMax)
			{
				for (; i < maxLength; i++)
				{
					bw.Write((byte)0, 4);
				}
			}
		}
	}
}
