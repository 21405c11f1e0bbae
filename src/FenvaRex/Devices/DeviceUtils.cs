/*
 * Writes generated OEM data files for every company in CompanySpecificInfo.Companies: binary
 * layout images, a CSV channel list for the DmOem company, and a plain-text firmware list per
 * company. Each generator walks the companies and MeterLayout.GetAvailableOEMFirmware, then
 * serialises the layout returned by MeterLayout.GetEMOEMData. The generators share no state and
 * can run in any order. The class also holds a fixed map of device tags to firmware tags that
 * QuetzalFirmware consults when naming a package.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using FenvaRex.Devices.Meters;
using FenvaRex.Firmware;
using DorteVel.Collections.Generic;

namespace FenvaRex.Devices
{
	internal static class DeviceUtils
	{
		/// <summary>
		/// Null is treated like an empty string, so the files land in the current working
		/// directory, because Path.Combine with an empty first part yields just the file name. A
		/// non-empty directory is created when absent, and every stream is opened with
		/// FileMode.Create, so files of the same name are overwritten.
		/// </summary>
		public static void GenerateEMOEMDataBinaries(string outputDirectory)
		{
			if (outputDirectory == null)
			{
				outputDirectory = "";
			}

			if (outputDirectory != "")
			{
				if (!System.IO.Directory.Exists(outputDirectory))
				{
					System.IO.Directory.CreateDirectory(outputDirectory);
				}
			}

			foreach (var company in CompanySpecificInfo.Companies.Keys)
			{
				foreach (var firmware in MeterLayout.GetAvailableOEMFirmware(company))
				{
					Console.WriteLine("Firmware: {0}", firmware);
					var layout = MeterLayout.GetEMOEMData(firmware, company);

					// The DmOem company gets four fixed DM images instead of one EM image per
					// format.
					if (company != FirmwareList.DmOem)
					{
						// Writes one file per value of EMBinaryFormat, with the numeric value
						// zero-padded to two digits in the name: a format whose value is 3, for
						// firmware type X, gives oem_X.03.bin.
						foreach (MeterLayout.EMBinaryFormat format in Enum.GetValues(typeof(MeterLayout.EMBinaryFormat)))
						{
							var filename = System.String.Format("oem_{0}.{1:D2}.bin", layout.FirmwareType, (int)format);
							var fileWriter = new System.IO.BinaryWriter(new System.IO.FileStream(System.IO.Path.Combine(outputDirectory, filename), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
							fileWriter.Write(layout.GetEMBinary(format));
							fileWriter.Close();

						}
					}
					else
					{
						// The four DM files always carry 01 as their number and differ only in
						// suffix (_web, _owl, _pic, _serial), each holding the matching
						// DMBinaryFormat image.
						var filename = System.String.Format("oem_{0}.{1:D2}_web.bin", layout.DMFirmwareType, 1);
						var fileWriter = new System.IO.BinaryWriter(new System.IO.FileStream(System.IO.Path.Combine(outputDirectory, filename), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
						fileWriter.Write(layout.GetDMBinary(MeterLayout.DMBinaryFormat.Web));
						fileWriter.Close();

						filename = System.String.Format("oem_{0}.{1:D2}_owl.bin", layout.DMFirmwareType, 1);
						fileWriter = new System.IO.BinaryWriter(new System.IO.FileStream(System.IO.Path.Combine(outputDirectory, filename), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
						fileWriter.Write(layout.GetDMBinary(MeterLayout.DMBinaryFormat.OwlData));
						fileWriter.Close();

						filename = System.String.Format("oem_{0}.{1:D2}_pic.bin", layout.DMFirmwareType, 1);
						fileWriter = new System.IO.BinaryWriter(new System.IO.FileStream(System.IO.Path.Combine(outputDirectory, filename), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
						fileWriter.Write(layout.GetDMBinary(MeterLayout.DMBinaryFormat.PICConfig));
						fileWriter.Close();

						filename = System.String.Format("oem_{0}.{1:D2}_serial.bin", layout.DMFirmwareType, 1);
						fileWriter = new System.IO.BinaryWriter(new System.IO.FileStream(System.IO.Path.Combine(outputDirectory, filename), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
						fileWriter.Write(layout.GetDMBinary(MeterLayout.DMBinaryFormat.SerialData));
						fileWriter.Close();

					}

				}
			}
		}

		/// <summary>
		/// Unlike the binary generator, a null directory throws here instead of falling back to the
		/// current directory.
		/// </summary>
		public static void GenerateDMFirmwareCSV(string outputDirectory)
		{
			if (outputDirectory == null)
			{
				throw new ArgumentNullException("outputDirectory", "Null outputDirectory passed to GenerateDMFirmwareCSV");
			}

			if (outputDirectory != "")
			{
				if (!System.IO.Directory.Exists(outputDirectory))
				{
					System.IO.Directory.CreateDirectory(outputDirectory);
				}
			}

			using (Stream fileStream = new FileStream(Path.Combine(outputDirectory, FirmwareList.DmOem + "_list.csv"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
			using (TextWriter tw = new StreamWriter(fileStream))
			{
				{
					// Every cell is quoted and followed by a comma, so each row, the header
					// included, ends with a trailing comma. The header has three fixed columns
					// followed by 48 channel columns.
					tw.Write("\"Firmware Name\",");
					tw.Write("\"Total Channels\",");
					tw.Write("\"Main/Input Channels\",");
					for (int i = 0; i < 48; i++)
					{
						tw.Write("\"Channel {0} Name\",", (i + 1));
					}
					tw.WriteLine();

					foreach (var firmware in MeterLayout.GetAvailableOEMFirmware(FirmwareList.DmOem))
					{
						var layout = MeterLayout.GetEMOEMData(firmware, FirmwareList.DmOem);
						tw.Write("\"{0}\",", layout.DMFirmwareName);
						// The total is MainCount plus AuxCount, so with 12 main and 4 aux channels
						// the row starts "16","12".
						tw.Write("\"{0}\",", layout.MainCount + layout.AuxCount);
						tw.Write("\"{0}\",", layout.MainCount);
						for (int i = 0; i < layout.DMCSVOutletWebNames.Length; i++)
						{
							tw.Write("\"{0}\",", layout.DMCSVOutletWebNames[i]);
						}
						// Pads the row with empty quoted cells up to 48 channel columns so it
						// lines up with the header; with 10 names, 38 empty cells follow.
						for (int i = layout.DMCSVOutletWebNames.Length; i < 48; i++)
						{
							tw.Write("\"\",");
						}
						tw.WriteLine();
					}
				}
			}
		}

		/// <summary>
		/// Writes one file per company key, named key.txt, holding the company's contact details,
		/// the generation time, and a block per available firmware. A null directory throws; an
		/// empty one means the current directory.
		/// </summary>
		public static void GenerateEMFirmwareList(string outputDirectory)
		{
			if (outputDirectory == null)
			{
				throw new ArgumentNullException("outputDirectory", "Null outputDirectory passed to GenerateEMFirmwareList");
			}

			if (outputDirectory != "")
			{
				if (!System.IO.Directory.Exists(outputDirectory))
				{
					System.IO.Directory.CreateDirectory(outputDirectory);
				}
			}

			foreach (var company in CompanySpecificInfo.Companies.Keys)
			{
				using (Stream fileStream = new FileStream(Path.Combine(outputDirectory, company + ".txt"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
				using (TextWriter tw = new StreamWriter(fileStream))
				{


					tw.WriteLine("{0} Firmware List", CompanySpecificInfo.Companies[company].CompanyName);
					tw.WriteLine("Generated {0} {1}", System.DateTime.Now.ToLongDateString(), System.DateTime.Now.ToLongTimeString());
					tw.WriteLine();

					tw.WriteLine("OEM: {0}", company);
					tw.WriteLine("Name: {0}", CompanySpecificInfo.Companies[company].CompanyName);
					tw.WriteLine("URL: {0}", CompanySpecificInfo.Companies[company].CompanyUrl);
					tw.WriteLine("Email: {0}", CompanySpecificInfo.Companies[company].CompanyEmail);
					tw.WriteLine("Phone: {0}", CompanySpecificInfo.Companies[company].CompanyPhone);
					tw.WriteLine("Enterprise ID: {0}", CompanySpecificInfo.Companies[company].EnterpriseId);
					tw.WriteLine();

					foreach (var firmware in MeterLayout.GetAvailableOEMFirmware(company))
					{
						var layout = MeterLayout.GetEMOEMData(firmware, company);

						tw.WriteLine("Firmware: {0}", layout.FirmwareName);
						tw.WriteLine("Main Count: {0}", layout.MainCount);
						tw.WriteLine("Aux Count: {0}", layout.AuxCount);
						// Prints Yes when any CTType entry is positive, and No when all are zero
						// or less or the sequence is empty.
						tw.WriteLine("80/120A CTs: {0}", layout.CTType.Any(a => a > 0) ? "Yes" : "No");
						tw.WriteLine();
					}
				}
			}
		}

		/// <summary>
		/// QuetzalFirmware reads this map to turn a three-letter tag from a package into the
		/// firmware type it is stored under; a tag with no entry is used unchanged.
		/// </summary>
		internal static IDictionary<string, string> DevToFwTranslations
		{
			get { return _devToFwTranslations; }
		}

		#region Fields

		/// <summary>
		/// Built once at type initialisation and shared by every caller.
		/// </summary>
		private static readonly IDictionary<string, string> _devToFwTranslations = InitDevToFwTranslations();

		#endregion Fields

		#region Methods

		private static IDictionary<string, string> InitDevToFwTranslations()
		{
			return new ReadOnlyDictionary<string, string>(
new Dictionary<string, string>
{
	// OWL
	{ "BEL", "BLD" },
	{ "SPO", "SPK" },
	{ "BLA", "BBX" },
	// Rocket
	{ "RAC", "RKT" }
});
		}

		#endregion Methods
	}
}
