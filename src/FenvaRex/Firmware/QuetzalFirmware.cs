/*
 * Describes one firmware package for Quetzal hardware, read from a zip archive that is either a
 * public or a factory package. The path constructor scans the archive once with
 * DeterminePackageFormat, which fixes the format and records the zip entries found.
 * ProcessPublicFirmware or ProcessFactoryFirmware then checks that the required entries exist and
 * fills SwType, OEM, Version and CreateDate from the text they hold. The firmware and webdata
 * bytes are read from the archive only on first request and then cached. Ordering and equality
 * compare type, version, creation time and format.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace FenvaRex.Firmware
{
	internal class QuetzalFirmware : IFirmware, IComparable, IComparable<QuetzalFirmware>, IEquatable<QuetzalFirmware>
	{
		/// <summary>
		/// Declared order matters: CompareTo compares formats by their enum values, so Unknown
		/// sorts before Public and Public before Factory.
		/// </summary>
		internal enum FileFormat
		{
			Unknown,
			Public,
			Factory,
		}

		/// <summary>
		/// Backs OEMConversions, holding a single mapping of one OEM tag to another.
		/// </summary>
		private static IDictionary<string, string> InitConversions()
		{
			return new DorteVel.Collections.Generic.ReadOnlyDictionary<string, string>(new Dictionary<string, string>
			{
				{ "DPS", "GEI" }
			});
		}

		#region Fields

		private static readonly IDictionary<string, string> FirmwareConversions = InitConversions();
		/// <summary>
		/// Guards the one-time load of _firmwareFileBytes, while _webdataFileLock guards the
		/// webdata bytes, so the two images can load independently.
		/// </summary>
		private readonly object _firmwareFileLock = new object();

		private byte[] _firmwareFileBytes;

		/// <summary>
		/// Set while the archive is scanned. It stays null when no entry passed its header check,
		/// and the processing and image methods treat that as a missing file.
		/// </summary>
		private ICSharpCode.SharpZipLib.Zip.ZipEntry _firmwareFileEntry;
		private FileFormat _format;
		private readonly object _webdataFileLock = new object();

		private byte[] _webdataFileBytes;

		private ICSharpCode.SharpZipLib.Zip.ZipEntry _webdataFileEntry;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The cached byte arrays and zip entries are shared by reference with fw, so an image
		/// already loaded there is not read again; Version is built anew from fw.Version.
		/// </summary>
		internal QuetzalFirmware(QuetzalFirmware fw)
		{
			SwType = fw.SwType;
			OEM = fw.OEM;
			CreateDate = fw.CreateDate;
			Version = new DorteVel.VersionNumber(fw.Version);

			FirmwarePackageFile = fw.FirmwarePackageFile;
			_firmwareFileEntry = fw._firmwareFileEntry;
			_firmwareFileBytes = fw._firmwareFileBytes;
			_webdataFileEntry = fw._webdataFileEntry;
			_webdataFileBytes = fw._webdataFileBytes;
			_format = fw._format;
		}

		/// <summary>
		/// Throws FileNotFoundException when the path does not exist and FormatException when no
		/// recognised entry is found. FirmwarePackageFile is set only after processing succeeds,
		/// and the image getters later reopen the archive through it.
		/// </summary>
		internal QuetzalFirmware(string zipFileName)
		{
			_firmwareFileEntry = null;
			_firmwareFileBytes = null;
			_webdataFileEntry = null;
			_webdataFileBytes = null;

			if (System.IO.File.Exists(zipFileName))
			{
				var buildTag = ""; // Only stored in public
				var readmeText = ""; // Only stored in public
				var oeminfoText = ""; // Only stored in factory

				ICSharpCode.SharpZipLib.Zip.ZipEntry readmeFileEntry = null; // Only stored in public
				ICSharpCode.SharpZipLib.Zip.ZipEntry oemInfoFileEntry = null; // Only stored in factory

				_format = FileFormat.Unknown;

				// Must run first, because it fills _format, the entry fields, and the ref text and
				// tag that the processing step reads.
				DeterminePackageFormat(zipFileName, ref buildTag, ref readmeText, ref oeminfoText, ref readmeFileEntry, ref oemInfoFileEntry);

				if (_format == FileFormat.Public)
				{
					ProcessPublicFirmware(zipFileName, buildTag, readmeText, readmeFileEntry);
				}
				else if (_format == FileFormat.Factory)
				{
					ProcessFactoryFirmware(zipFileName, oemInfoFileEntry, oeminfoText);
				}
				else
				{
					throw new FormatException(string.Format("Invalid package format: {0}.", zipFileName));
				}

				FirmwarePackageFile = zipFileName;
			}
			else
			{
				throw new System.IO.FileNotFoundException("File \"" + zipFileName + "\" does not exist.", zipFileName);
			}
		}

		#endregion Constructors

		#region Properties

		internal static IDictionary<string, string> OEMConversions
		{
			get { return FirmwareConversions; }
		}

		/// <summary>
		/// Name of the firmware entry inside the archive, or an empty string when none was
		/// accepted.
		/// </summary>
		public string FirmwareFileName
		{
			get
			{
				if (_firmwareFileEntry != null)
				{
					return _firmwareFileEntry.Name;
				}
				return "";
			}
		}

		internal FileFormat FileType
		{
			get { return _format; }
		}

		#endregion Properties

		#region IFirmware Members

		/// <summary>
		/// Orders by SwType (ordinal), then Version, then CreateDate. Creation times less than two
		/// minutes apart count as the same, and the format decides. For example, with the same type
		/// and version, dates 90 seconds apart, and Public against Factory, the result is negative;
		/// with dates 3 minutes apart, the date alone decides.
		/// </summary>
		public int CompareTo(QuetzalFirmware other)
		{
			if (SwType == other.SwType)
			{
				if (Version.Equals(other.Version))
				{
					TimeSpan diff = CreateDate.Subtract(other.CreateDate);
					if (Math.Abs(diff.TotalMinutes) < 2)
					{
						return _format.CompareTo(other._format);
					}
					return CreateDate.CompareTo(other.CreateDate);
				}
				return Version.CompareTo(other.Version);
			}
			return string.CompareOrdinal(SwType, other.SwType);
		}

		/// <summary>
		/// Equality means CompareTo returns zero, so two packages of the same type, version and
		/// format made a minute apart are equal.
		/// </summary>
		public bool Equals(QuetzalFirmware other)
		{
			return Equals(this, other);
		}

		public FenvaRex.Devices.HardwareType HwType
		{
			get { return FenvaRex.Devices.HardwareType.Quetzal; }
		}

		public string SwType { get; private set; }

		public string OEM { get; private set; }

		public DorteVel.VersionNumber Version { get; private set; }

		public string FirmwarePackageFile { get; private set; }

		public DateTime CreateDate { get; private set; }

		/// <summary>
		/// Gives, for example, "BLD 1.2.3 (Factory)" for a factory package; GetHashCode hashes this
		/// string.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.AppendFormat("{0} {1}", SwType, Version);
			if (FileType == FileFormat.Factory)
			{
				sb.AppendFormat(" (Factory)");
			}
			return sb.ToString();
		}

		public int CompareTo(object other)
		{
			return CompareTo((QuetzalFirmware)other);
		}

		#endregion IFirmware Members

		public static bool Equals(QuetzalFirmware x, QuetzalFirmware y)
		{
			return x.CompareTo(y) == 0;
		}

		/// <summary>
		/// Upcasts each element into a new list of the interface type, using ConvertAll and the
		/// identity converter ToBase.
		/// </summary>
		public static List<IFirmware> ToListOfBase(List<QuetzalFirmware> list)
		{
			Converter<QuetzalFirmware, IFirmware> converter = ToBase;
			return list.ConvertAll(converter);
		}

		/// <summary>
		/// Throws when the archive had no accepted firmware entry. Otherwise the first call reads
		/// the entry from FirmwarePackageFile, and the null check is repeated inside the lock so
		/// that only one thread loads it. The memory barrier makes the filled array visible before
		/// its reference is published to threads that skip the lock. Later calls return the same
		/// array.
		/// </summary>
		public byte[] GetFirmwareImage()
		{
			if (_firmwareFileEntry == null)
			{
				throw new NullReferenceException("No firmware.pkg file for firmware " + SwType + " in archive " + FirmwarePackageFile + ".");
			}
			if (_firmwareFileBytes == null)
			{
				lock (_firmwareFileLock)
				{
					if (_firmwareFileBytes == null)
					{
						var firmwareImage = DorteVel.IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry);
						System.Threading.Thread.MemoryBarrier();
						_firmwareFileBytes = firmwareImage;
					}
				}
			}
			return _firmwareFileBytes;
		}

		/// <summary>
		/// Same lazy, locked load as GetFirmwareImage, but for the webdata entry. Public packages
		/// never set that entry, so on them this always throws.
		/// </summary>
		public byte[] GetWebdataImage()
		{
			if (_webdataFileEntry == null)
			{
				throw new NullReferenceException("No flashfile.bin file for firmware " + SwType + " in archive " + FirmwarePackageFile + ".");
			}
			if (_webdataFileBytes == null)
			{
				lock (_webdataFileLock)
				{
					if (_webdataFileBytes == null)
					{
						var webdataImage = DorteVel.IO.ReadFileFromZip(FirmwarePackageFile, _webdataFileEntry);
						System.Threading.Thread.MemoryBarrier();
						_webdataFileBytes = webdataImage;
					}
				}
			}
			return _webdataFileBytes;
		}

		/// <summary>
		/// Any object that is not a QuetzalFirmware, null included, is unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is QuetzalFirmware))
			{
				return false;
			}
			return Equals((QuetzalFirmware)obj);
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		private static IFirmware ToBase(QuetzalFirmware from)
		{
			return from;
		}

		/// <summary>
		/// Requires the oeminfo, firmware and webdata entries, and throws FileNotFoundException for
		/// the first one missing. The regex takes a three-letter brand, an optional word, and then
		/// a version: "ABC Foo 1.2.3b" yields brand ABC and version 1.2.3b.
		/// </summary>
		private void ProcessFactoryFirmware(string zipFileName, ICSharpCode.SharpZipLib.Zip.ZipEntry oemInfoFileEntry, string oemInfoText)
		{
			if (oemInfoFileEntry == null)
			{
				throw new System.IO.FileNotFoundException(string.Format("Could not find oeminfo.txt file in firmware package \"{0}\"", zipFileName));
			}
			if (_firmwareFileEntry == null)
			{
				throw new System.IO.FileNotFoundException(string.Format("Could not find release.elf.bin.pkg file in firmware package \"{0}\"", zipFileName));
			}
			if (_webdataFileEntry == null)
			{
				throw new System.IO.FileNotFoundException(string.Format("Could not find flashfile.bin file in firmware package \"{0}\"", zipFileName));
			}

			var reg = new Regex("(\\w{3})\\s*\\w*\\s+(\\d\\.\\d+\\.\\d+\\w*)", RegexOptions.IgnoreCase);
			var m = reg.Match(oemInfoText);
			if (m.Success)
			{
				var brand = m.Groups[1].Value;
				// The brand is mapped through DeviceUtils.DevToFwTranslations (for example, BEL
				// becomes BLD), and the result is also used as the OEM.
				SwType = Devices.DeviceUtils.DevToFwTranslations.ContainsKey(brand) ? Devices.DeviceUtils.DevToFwTranslations[brand] : brand;
				OEM = SwType;
				Version = new DorteVel.VersionNumber(m.Groups[2].Value);
				// The creation time is the firmware entry's zip timestamp converted to local time,
				// not a date taken from the text.
				CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
			}
			else
			{
				throw new FenvaRexException("Could not determine OWL firmware type of \"" + zipFileName + "\".");
			}
		}

		/// <summary>
		/// Needs the readme and firmware entries but not the webdata entry. SwType is the build tag
		/// read from the firmware header, mapped as in the factory path. The version comes from the
		/// first "Version x.y.z" phrase in the readme, so "Version 2.0.15" gives 2.0.15.
		/// </summary>
		private void ProcessPublicFirmware(string zipFileName, string buildTag, string readmeText, ICSharpCode.SharpZipLib.Zip.ZipEntry readmeFileEntry)
		{
			if (readmeFileEntry == null)
			{
				throw new System.IO.FileNotFoundException(string.Format("Could not find readme.txt file in firmware package \"{0}\"", zipFileName));
			}
			if (_firmwareFileEntry == null)
			{
				throw new System.IO.FileNotFoundException(string.Format("Could not find firmware.pkg file in firmware package \"{0}\"", zipFileName));
			}

			SwType = Devices.DeviceUtils.DevToFwTranslations.ContainsKey(buildTag) ? Devices.DeviceUtils.DevToFwTranslations[buildTag] : buildTag;
			OEM = SwType;

			Regex reg = new Regex(@"Version\s+(\d\.\d+\.\d+\w*)", RegexOptions.IgnoreCase);
			var m = reg.Match(readmeText);
			if (m.Success)
			{
				Version = new DorteVel.VersionNumber(m.Groups[1].Value);
				CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
			}
			else
			{
				throw new FormatException(string.Format("Could not determine {0} firmware type of \"{1}\".", HwType, zipFileName));
			}
		}

		/// <summary>
		/// Reads the zip once, in entry order, matching entry names case-insensitively by
		/// substring. The first entry matched fixes the format: after a public entry the factory
		/// branches are skipped, and the reverse. Each slot keeps its first accepted entry. A
		/// verifier that rejects a header returns null, which leaves the slot open for a later
		/// entry, and the format is set either way.
		/// </summary>
		private void DeterminePackageFormat(string zipFileName, ref string buildTag, ref string readmeText, ref string oeminfoText, ref ICSharpCode.SharpZipLib.Zip.ZipEntry readmeFileEntry, ref ICSharpCode.SharpZipLib.Zip.ZipEntry oemInfoFileEntry)
		{
			using (var zis = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(System.IO.File.OpenRead(zipFileName)))
			{
				ICSharpCode.SharpZipLib.Zip.ZipEntry ze;
				while ((ze = zis.GetNextEntry()) != null)
				{
					string lowerName = ze.Name.ToLower();
					if (_firmwareFileEntry == null && lowerName.Contains("firmware.pkg") && _format != FileFormat.Factory)
					{
						_firmwareFileEntry = VerifyPublicFirmwareImage(zis, ze, out buildTag);
						_format = FileFormat.Public;
					}
					else if (readmeFileEntry == null && lowerName.Contains("readme.txt") && _format != FileFormat.Factory)
					{
						readmeFileEntry = LoadFile(zis, ze, out readmeText);
						_format = FileFormat.Public;
					}
					else
					{
						// Check for the external firmware filename first
						if (_firmwareFileEntry == null && lowerName.Contains("release.elf.bin.pkg") && _format != FileFormat.Public)
						{
							_firmwareFileEntry = VerifyFactoryFirmwareImage(zis, ze);
							_format = FileFormat.Factory;
						}
						// Then check for the internal firmware filename
						else if (_firmwareFileEntry == null && lowerName.Contains("firmware.owl") && _format != FileFormat.Public)
						{
							_firmwareFileEntry = VerifyFactoryFirmwareImage(zis, ze);
							_format = FileFormat.Factory;
						}
						else if (_webdataFileEntry == null && lowerName.Contains("flashfile.bin") && _format != FileFormat.Public)
						{
							_webdataFileEntry = VerifyFactoryWebdataImage(zis, ze);
							_format = FileFormat.Factory;
						}
						else if (oemInfoFileEntry == null && lowerName.Contains("oeminfo.txt") && _format != FileFormat.Public)
						{
							oemInfoFileEntry = LoadFile(zis, ze, out oeminfoText);
							_format = FileFormat.Factory;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns ze itself, with the entry's text decoded as ASCII.
		/// </summary>
		private static ICSharpCode.SharpZipLib.Zip.ZipEntry LoadFile(ICSharpCode.SharpZipLib.Zip.ZipInputStream zis, ICSharpCode.SharpZipLib.Zip.ZipEntry ze, out string fileText)
		{
			var entry = DorteVel.IO.WithKnownLength(zis, ze);
			int iter = 0;
			// The buffer is sized from the entry's length. A short read throws rather than
			// returning truncated text.
			var buffer = new byte[entry.Length];
			fileText = null;
			while (iter < buffer.Length)
			{
				int bytesRead = entry.Read(buffer, iter, buffer.Length - iter);
				if (bytesRead <= 0)
				{
					break;
				}
				iter += bytesRead;
			}
			if (iter != buffer.Length)
			{
				throw new System.IO.IOException(string.Format("Failed to read data from file \"{0}\"", ze.Name));
			}
			fileText = Encoding.ASCII.GetString(buffer);
			return ze;
		}

		/// <summary>
		/// Reads just enough bytes from the current entry to compare a four-byte header. Returns ze
		/// on a match and null otherwise, and throws when the entry is shorter than the header.
		/// </summary>
		private static ICSharpCode.SharpZipLib.Zip.ZipEntry VerifyFactoryWebdataImage(ICSharpCode.SharpZipLib.Zip.ZipInputStream zis, ICSharpCode.SharpZipLib.Zip.ZipEntry ze)
		{
			var header = new byte[] { 0xDE, 0xAD, 0xFA, 0xCE };

			// Read in the first part of the file to check the header
			int iter = 0;
			var buffer = new byte[header.Length];
			while (iter < buffer.Length)
			{
				int bytesRead = zis.Read(buffer, iter, buffer.Length - iter);
				if (bytesRead <= 0)
				{
					break;
				}
				iter += bytesRead;
			}
			if (iter != buffer.Length)
			{
				throw new System.IO.IOException(string.Format("Failed to read header from webdata file \"{0}\"", ze.Name));
			}
			// Verify it is the correct type
			if (DorteVel.UtilExtensions.VerifyHeader(buffer, header, 0))
			{
				return ze;
			}
			return null;
		}

		/// <summary>
		/// Same check as VerifyFactoryWebdataImage, but with a ten-byte header.
		/// </summary>
		private static ICSharpCode.SharpZipLib.Zip.ZipEntry VerifyFactoryFirmwareImage(ICSharpCode.SharpZipLib.Zip.ZipInputStream zis, ICSharpCode.SharpZipLib.Zip.ZipEntry ze)
		{
			byte[] header = new byte[] { 0x4F, 0x57, 0x4C, 0x5F, 0x4D, 0x41, 0x4A, 0x49, 0x43, 0x4B };

			// Read in the first part of the file to check the header
			int iter = 0;
			var buffer = new byte[header.Length];
			while (iter < buffer.Length)
			{
				int bytesRead = zis.Read(buffer, iter, buffer.Length - iter);
				if (bytesRead <= 0)
				{
					break;
				}
				iter += bytesRead;
			}
			if (iter != buffer.Length)
			{
				throw new System.IO.IOException(string.Format("Failed to read header from firmware.pkg file \"{0}\"", ze.Name));
			}
			// Verify it is the correct type
			if (DorteVel.UtilExtensions.VerifyHeader(buffer, header, 0))
			{
				return ze;
			}
			return null;
		}

		/// <summary>
		/// Reads three tag bytes plus the four header bytes, and passes offset 3 to VerifyHeader so
		/// the header is checked after the tag. Only on a match are the first three bytes decoded
		/// as ASCII into buildTag; otherwise buildTag stays null and the method returns null.
		/// </summary>
		private static ICSharpCode.SharpZipLib.Zip.ZipEntry VerifyPublicFirmwareImage(ICSharpCode.SharpZipLib.Zip.ZipInputStream zis, ICSharpCode.SharpZipLib.Zip.ZipEntry ze, out string buildTag)
		{
			var header = new byte[] { 0xDE, 0xAD, 0xFA, 0xCE };

			// Read in the first part of the file to check the header
			int iter = 0;
			var buffer = new byte[header.Length + 3];
			buildTag = null;
			while (iter < buffer.Length)
			{
				int bytesRead = zis.Read(buffer, iter, buffer.Length - iter);
				if (bytesRead <= 0)
				{
					break;
				}
				iter += bytesRead;
			}
			if (iter != buffer.Length)
			{
				throw new System.IO.IOException(string.Format("Failed to read header from firmware.pkg file \"{0}\"", ze.Name));
			}
			// Verify it is the correct type
			if (DorteVel.UtilExtensions.VerifyHeader(buffer, header, 3))
			{
				// Save off the build tag
				buildTag = Encoding.ASCII.GetString(buffer, 0, 3);
				return ze;
			}
			return null;
		}
	}
}
