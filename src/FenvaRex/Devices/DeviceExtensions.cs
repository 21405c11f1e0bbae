/*
 * Extension methods that turn a list of GDevice objects into their network addresses, either as a
 * list in the same order or as a map from each address to that device's credentials. Both throw
 * ArgumentNullException for a null list.
 */
using Net = System.Net;
using Text = System.Text;
using System.Collections.Generic;
using DorteVel.Exceptions;
using System.Collections;
using DorteVel;
using FenvaRex.Devices.Meters;
using RenroTor;
using System.Linq;
using System;

namespace FenvaRex.Devices
{
	internal static class DeviceExtensions
	{
		[System.Diagnostics.DebuggerStepThrough]
		public static IList<NetworkLocation> GetIPs(this IList<GDevice> units)
		{
			if (units == null)
			{
				throw new ArgumentNullException("units", "Null list passed to GetIPsFromUnitsList.");
			}
			IList<NetworkLocation> ips = new List<NetworkLocation>(units.Count);
			ips.AddRange(units.Select(unit => unit.Address));
			return ips;
		}

		[System.Diagnostics.DebuggerStepThrough]
		public static IDictionary<NetworkLocation, IList<Net.NetworkCredential>> GetListOfAddresses(this IList<GDevice> list)
		{
			if (list == null)
				throw new ArgumentNullException("list", "Null GDevice list passed to GetListOfAddresses.");
			var allUnitsAndCredentials = new Dictionary<NetworkLocation, IList<Net.NetworkCredential>>(list.Count);
			for (int i = 0; i < list.Count; i++)
			{
				// Dictionary.Add throws ArgumentException when two devices share an address, so
				// the list must not repeat an address.
				allUnitsAndCredentials.Add(list[i].Address, list[i].Credentials);
			}
			return allUnitsAndCredentials;
		}
	}
}
