using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using FenvaRex.Firmware;
using DorteVel;
using System;

namespace FenvaRex.Devices.Meters
{
  internal partial class MeterLayout
  {
    #region Public Members

    // Firmware names and types are only valid if the MeterLayout has been generated from an existing EMFirmware object.

    public string DMFirmwareName
    {
      get
      {
        // [eE][mM] replaces every such pair anywhere in the name, not only a leading one. The
        // anchored steps depend on this step having produced a leading "DM": "EM8" becomes "DM8"
        // and then "DM16", and "em40" becomes "DM40" and then "DM48".
        string name = Regex.Replace(FirmwareName, "[eE][mM]", "DM");
        name = Regex.Replace(name, @"\ADM8", "DM16");
        name = Regex.Replace(name, @"\ADM40", "DM48");

        return name;
      }
    }

    public string DMFirmwareType
    {
      get
      {
        // Same mapping as DMFirmwareName but lower case, so "EM40" becomes "dm48".
        string type = Regex.Replace(FirmwareType, "[eE][mM]", "dm");
        type = Regex.Replace(type, @"\Adm8", "dm16");
        type = Regex.Replace(type, @"\Adm40", "dm48");

        return type;
      }
    }

    /// <summary>
    /// Drops bit 0 of Flags1 and moves every other bit down one place: 0x0A (bits 1 and 3) becomes
    /// 0x05.
    /// </summary>
    private byte DMFlags { get { return (byte)((byte)Flags1 >> 1); } }

    public byte[] DMCTType
    {
      get
      {
        // This is so fucking lazy.  I'm so sorry for anyone who has to read this code.
        if (_dmCTType == null)
        {
          // Built once and cached, so later changes to NewCTType are not picked up. Non-EM layouts
          // return the CTType array itself.
          if ((MeterTypes & MeterType.EM) == MeterType.EM)
          {
            _dmCTType = new byte[12]; // 3 channels per byte, 4 2-bit fields per byte, 48 channels total. 3*4=12

            for (int i = 0; i < NewCTType.Length; i++)
            {
              // Each channel takes two bits, four channels to a byte, so 48 channels fill 12
              // bytes. Channel 5 goes to byte 5 / 4 = 1 at shift (5 % 4) * 2 = 2, which is bits
              // 2–3. The mask keeps only the low two bits of each type, and the OR keeps the
              // channels already placed in that byte.
              _dmCTType[i / 4] |= (byte)(((int)NewCTType[i] & 3) << ((i % 4) << 1));
            } // 4 = 2^2, 2^2 = 4, 2 fields and two bits per field, so shift the specified CT type (2-bit) over by n*2, to preserve the already set CT types in the byte
          }
          else
            _dmCTType = CTType;
        }

        return _dmCTType;
      }
    }

    private byte[] DMCTPrintOrder
    {
      get
      {
        if (_dmCTPrintOrder == null)
        {
          if ((MeterTypes & MeterType.EM) == MeterType.EM)
          {
            // Aux print-order values count from 8 in the EM layout. They are shifted down by 8 -
            // MainCount so they follow the mains: with 3 mains, value 8 becomes 3. A value below 8
            // - MainCount would wrap the byte. Entries past MainCount + AuxCount stay 0.
            _dmCTPrintOrder = new byte[48];

            // Main Channels don't change, they should be sequential now
            for (int i = 0; i < MainCount; i++)
              _dmCTPrintOrder[i] = CTPrintOrder[i];

            // If Outlevel Switched Channels Exist, print their contents as well
            // It is physically impossible for AuxChannelPresent to be true if AuxCount == 0
            for (int i = MainCount; i < MainCount + AuxCount; i++)
              _dmCTPrintOrder[i] = (byte)(CTPrintOrder[i] - (8 - MainCount));
          }
          else
          {
            _dmCTPrintOrder = CTPrintOrder;
          }
        }

        return _dmCTPrintOrder;
      }
    }

    private byte[] DMChannelGroupNameIndex
    {
      get
      {
        if (_dmChannelGroupNameIndex == null)
        {
          if ((MeterTypes & MeterType.EM) == MeterType.EM)
          {
            // In the EM arrays, aux entries sit at index 8 and up. Here they move to follow the
            // mains directly: with 3 mains, EM index 8 lands at index 3. Trailing entries stay 0.
            _dmChannelGroupNameIndex = new byte[48];

            // Main Channels don't change, they should be sequential now
            for (int i = 0; i < MainCount; i++)
              _dmChannelGroupNameIndex[i] = ChannelGroupNameIndex[i];

            for (int i = 0; i < AuxCount; i++)
              _dmChannelGroupNameIndex[MainCount + i] = ChannelGroupNameIndex[i + 8];
          }

          else
          {
            _dmChannelGroupNameIndex = ChannelGroupNameIndex;
          }
        }

        return _dmChannelGroupNameIndex;
      }
    }

    private string DMDefDevFriendly { get; set; }

    private string[] DMXmlFieldName
    {
      get
      {
        if (_dmXmlFieldName == null)
        {
          if ((MeterTypes & MeterType.EM) == MeterType.EM)
          {
            // Same remapping as the group name index. Trailing entries are set to empty strings
            // rather than left null.
            _dmXmlFieldName = new string[48];

            // Main Channels don't change, they should be sequential now
            for (int i = 0; i < MainCount; i++)
              _dmXmlFieldName[i] = XmlFieldName[i];

            // This wont' actually use the Outlet info if the AuxChannelsPresent value isn't set, so don't worry about it
            for (int i = 0; i < AuxCount; i++)
              _dmXmlFieldName[MainCount + i] = XmlFieldName[i + 8];

            for (int i = MainCount + AuxCount; i < 48; i++)
              _dmXmlFieldName[i] = "";

          }
          else
          {
            _dmXmlFieldName = XmlFieldName;
          }
        }

        return _dmXmlFieldName;

      }
    }

    internal string[] DMChannelFriendlies
    {
      get
      {
        if (_dmChannelFriendlies == null)
        {
          if ((MeterTypes & MeterType.EM) == MeterType.EM)
          {
            _dmChannelFriendlies = new string[48];

            // Main Channels don't change, they should be sequential now
            for (int i = 0; i < MainCount; i++)
              _dmChannelFriendlies[i] = ChannelFriendlies[i];

            // This wont' actually use the Outlet info if the AuxChannelsPresent value isn't set, so don't worry about it
            for (int i = 0; i < AuxCount; i++)
              _dmChannelFriendlies[MainCount + i] = ChannelFriendlies[i + 8];

            for (int i = MainCount + AuxCount; i < 48; i++)
              _dmChannelFriendlies[i] = "";
          }
          else
          {
            _dmChannelFriendlies = ChannelFriendlies;
          }
        }
        return _dmChannelFriendlies;
      }
    }

    internal string[] DMCSVOutletWebNames
    {
      get
      {
        // Pseudo caching
        if (_dmCSVOutletWebNames == null)
        {
          // Copied so the "Outlet N" names added here reach only the CSV/serial output, not the
          // array DMOutletWebNames returns and GetDMBinary writes separately.
          _dmCSVOutletWebNames = new string[DMOutletWebNames.Length];
          Array.Copy(DMOutletWebNames, _dmCSVOutletWebNames, _dmCSVOutletWebNames.Length);

          // It makes me sad that we've got to write any of the DM String stuff in C#, as it's so damn ugly.  But the old OwlControlCenter version had no way of checking if
          //   the PDU was aux mode or not, and it just replaced any 0-size (in the case of strings) outlet names with "Outlet N", and it did this for main channel names in the
          //   C# version I wrote for PViQ-UpdateUtility.  And then i released the damn thing and fucked us over since now the outlet names have spaces in them, which breaks
          //   the javascript for all the smart PDUs.  Dumb.
          for (int i = 0; i < AuxCount; i++)
          {
            // Aux names are numbered from 1 whatever MainCount is: with 8 mains, the first aux
            // channel becomes "Outlet 1".
            if (string.IsNullOrEmpty(_dmCSVOutletWebNames[MainCount + i]))
              _dmCSVOutletWebNames[MainCount + i] = "Outlet " + (i + 1);
          }
        }

        return _dmCSVOutletWebNames;

      }
    }

    internal string[] DMOutletWebNames
    {
      get
      {
        // Pseudo caching
        if (_dmOutletWebNames == null)
        {
          // A fresh 48-entry array is built when an EM has aux channels, or when MainChannelNames
          // is too short to index every channel. Otherwise the existing array is used directly.
          if (((MeterTypes & MeterType.EM) == MeterType.EM && AuxCount > 0) || MainChannelNames.Length < (MainCount + AuxCount))
          {
            // 48 is the max mains+aux count of EMs (excluding the proposed X-Series devices)
            _dmOutletWebNames = new string[48];

            for (int i = 0; i < MainCount; i++)
              _dmOutletWebNames[i] = MainChannelNames[i];

            int emptyIndexStart = MainCount;

            // Why not just write OutletWeb names from the actual info?  Well...that doesn't always work.  The old OwlControlCenter doesn't write the outlet names To the device at all
            //  if the <R> version of the firmware is selected, however, the aux is still enabled for the board.  so you get the old things with the mains, yay.  But doing it
            //  by this way gives priority to the XML/HTML/CSV file, which we don't save without outlet switching enabled.  Anyway, this is a recipe for bugs, but it shouldn't
            //  actually break anything
            if ((Flags1 & EMFlags1.ShowName) == EMFlags1.ShowName)
            {
              // With Flags1 bit 3 (value 8) set, aux names come from OutletWebNames and only the
              // entries past the aux channels are blanked. With it clear, every entry from
              // MainCount on is blanked, whatever OutletWebNames holds.
              emptyIndexStart = MainCount + AuxCount;

              for (int i = 0; i < AuxCount; i++)
                _dmOutletWebNames[MainCount + i] = OutletWebNames[i];
            }
            // This sets the rest of the outlet switching names to be empty strings, overriding the html/xml values if outlet switch info isn't enabled.
            for (int i = emptyIndexStart; i < 48; i++)
              _dmOutletWebNames[i] = "";
          }
          else
          {
            // This is the same array as MainChannelNames, not a copy, so the "Outlet N" names
            // written below also change MainChannelNames. This branch runs only when
            // MainChannelNames holds at least MainCount + AuxCount entries, so the indexes below
            // stay in range.
            _dmOutletWebNames = MainChannelNames;

            // When writing /js/fv.js, outlet names should always be saved
            for (int i = 0; i < AuxCount; i++)
            {
              if (string.IsNullOrEmpty(_dmOutletWebNames[MainCount + i]))
                _dmOutletWebNames[MainCount + i] = "Outlet " + (i + 1);
            }
          }

        }

        return _dmOutletWebNames;

      }
    }

    #endregion

    // Undecided as to whether this should be kept as only an EM utility.

    #region Static EM Layout Parsing

    public static IList<string> GetAvailableOEMFirmware(string oem)
    {
      // Only OEMs listed in CompanySpecificInfo.Companies are accepted. The returned keys are the
      // software types mapped for that OEM.
      if (!CompanySpecificInfo.Companies.ContainsKey(oem))
        throw new FenvaRexException(string.Format("Unknown OEM: {0}.", oem));

      return EMDeviceMappings[oem].Keys.ToList();
    }

    public static MeterLayout GetEMOEMData(string swType, string oem)
    {
      // check if it's generated
      if (!EMLayouts.ContainsKey(swType))
      {
        // check if SW type is known
        if (!CompanySpecificInfo.Companies.ContainsKey(oem))
          throw new FenvaRexException(string.Format("Unknown OEM: {0}.", oem));

        if (!EMDeviceMappings.ContainsKey(oem))
          throw new FenvaRexException(string.Format("No device mappings found for OEM: {0}.", oem));

        if (!EMDeviceMappings[oem].ContainsKey(swType))
          throw new FenvaRexException(string.Format("No layout information for software type: {0}.", swType));

        try
        {
          // Since this section is related Solely to ethernet meters, get + initialize the members I need and pass the layout data (which is stored in a separate Static class)
          //   There is probably a better way of doing this, but can't think of it at the moment lol.
          var info = CompanySpecificInfo.Companies[oem];
          // GenerateDeviceLayout returns null for a layout it has no case for, and that is
          // reported as a generation failure below.
          var layout = GenerateDeviceLayout(EMDeviceMappings[oem][swType]);

          if (layout == null)
            throw new FenvaRexException(string.Format("Layout generation failed for software type: {0}.", swType));

          layout.CompanyInfo = info;
          layout.FirmwareName = swType;
          layout.FirmwareType = EMDevice.GenerateXmlSwType(swType);
          // The EM friendly name depends only on whether aux channels exist.
          layout.DefDevFriendly = layout.AuxCount == 0 ? info.DefaultFriendlyEM8 : info.DefaultFriendlyEM40;
          // The DM friendly name depends on the total channel count: 8 mains + 8 aux = 16 takes
          // the DM16 name, while 8 + 32 = 40 takes the DM48 name.
          layout.DMDefDevFriendly = (layout.AuxCount + layout.MainCount) <= 16 ? info.DefaultFriendlyDM16 : info.DefaultFriendlyDM48;

          EMLayouts.Add(swType, layout);
        }
        catch (NullReferenceException ex)
        {
          Console.WriteLine(ex.Message);
        }
      }

      return EMLayouts[swType];
    }

    internal static MeterLayout GetEMOEMData(EMFirmware firmware)
    {
      return GetEMOEMData(firmware.SwType, firmware.OEM);
    }

    internal static MeterLayout GetEMOEMData(EMDevice device)
    {
      return GetEMOEMData(device.SwType, device.OEM);
    }

    public byte[] GetEMBinary(EMBinaryFormat format)
    {

      // Not Null Terminated
      System.IO.MemoryStream msEM = new System.IO.MemoryStream();
      System.IO.BinaryWriter bw = new System.IO.BinaryWriter(msEM);

      // The header is "OEM", then bytes 0 and 1, then a 16-bit format number.
      bw.Write("OEM".GetASCIIString());
      bw.Write((byte)0);
      bw.Write((byte)1);

      switch (format)
      {
        case EMBinaryFormat.V3: bw.Write((ushort)3); break;
        case EMBinaryFormat.V2: bw.Write((ushort)2); break;
        // BinaryWriter writes little-endian, so V2 comes out as bytes 02 00, while V1, swapped,
        // comes out as 00 01.
        case EMBinaryFormat.V1: bw.Write(((ushort)1).SwapEndianness()); break;
      }

      // Fields from here on are fixed-width and fixed-order to match the layout the firmware
      // expects. Inserting, removing or resizing one shifts every field after it.
      bw.Write(MainCount);
      bw.Write(AuxCount);

      // For Single Phase, only 24 bytes (Originally 108) or 28 bytes are really used, but we always write the full 40 bytes (Originally 128) of ChannelRelated arrays and not the lazy initialized
      //   OwlConnect versions, because these LazyInits are dependent on data being used that we aren't writing.
      //   So this will be annoying to compare to the original source, because things are pretty much identically sequenced, but are *very* different due to the
      //   magnitude of slightly different lazy initialization and the use of a lot of constant strings / length values rather than dynamically calculating them from the IEnumerable lengths.

      bw.Write(CTPrintOrder, 0, 40, (byte)0);
      bw.Write(CTtoChannelMap, 0, 40, (byte)0);
      bw.Write(ChannelGroupNameIndex, 0, 40, (byte)0);
      bw.Write(CTType, 0, 5, (byte)0);			// 2 bit fields are extracted out, so only 5 bytes, not 10

      bw.Write(GroupCount);

      bw.Write(GroupBreaks, 0, 16, (byte)0);

      bw.Write(GroupBgColors, 16, true);

      bw.Write(GroupTitleColors, 16, true);

      bw.Write(GroupNames, 16, 26, true);

      bw.Write(MainChannelNames, 8, 26, true);

      // This is an 8-byte block with at most 3 encoded bytes each for the enterprise and family
      // IDs: 2 + 3 + 3 = 8.
      bw.Write(GetEncodedEnterpriseId(8, 3, 3));

      bw.Write(DefDevFriendly.GetASCIIString(26, true));
      bw.Write(FirmwareName.GetASCIIString(26, true));
      bw.Write(FirmwareType.GetASCIIString(26, true));

      // Need 40, but note only 12 are really being used for Single Phase Devices.  Didn't Zalbezo even write this value properly so it could be saved?  This is such poor programming
      bw.Write(XmlMaxAmps, 0, 40, (byte)20);

      bw.Write(XmlFieldName, 40, 16, true);

      bw.Write(ChannelFriendlies, 40, 26, true);

      bw.Write(LEDDisplayCodes, 40, true);
      bw.Write(ChannelBgColors, 40, true);

      bw.Write(IndexPageNameTitle.GetASCIIString(16, true));
      bw.Write(DisplayPageMainsTitle.GetASCIIString(16, true));

      // This Data scales past this point:
      bw.Write(OutletWebNames, 32, 16, true);

      // Beginning of Company Specific data

      bw.Write(CompanyInfo.CompanyName.GetASCIIString(40, true));
      bw.Write(CompanyInfo.CompanyEmail.GetASCIIString(40, true));
      bw.Write(CompanyInfo.CompanyPhone.GetASCIIString(40, true));
      bw.Write(CompanyInfo.CompanyUrl.GetASCIIString(40, true));

      bw.Write((byte)Flags1);
      bw.Write((byte)Flags2);

      // V2 and V3 add a 16-byte extended enterprise ID after the flags, and V1 stops at the flags.
      // V3 then appends the 40 channel CT types at two bits each, which is 10 bytes.
      if (format == EMBinaryFormat.V2 || format == EMBinaryFormat.V3)
        bw.Write(GetEncodedEnterpriseId(CompanyInfo.ExtendedEnterpriseId, 16));

      // Note: There was never a suitable EMLayout that had aux channels but was NOT outlet switched after support for 
      //   flags 2 was added to the OEM data.  The V3 Format was created because the flags in OemOwlFlags 2 field were not
      //   Sufficient to denote which CT's have either a 20amp or 40Amp max rating.
      if (format == EMBinaryFormat.V3)
        bw.Write(NewCTType.Select(value => (int)value).ToArray().GetBytes2BitsPer(), 0, 10, (byte)0);

      
      // I've never personally seen this part of the loop execute, it's present to keep the original source's functionality intact, though.  The big issue I have
      //   is that the original source only evaluated this loop AFTER the first time through the loop, wasting a write (and binary size in the case of com.bin writing)
      while ((bw.BaseStream.Length - 5) % (60 + 4) != 0)
        bw.Write((byte)0xFF);

      // At this point the length minus 5 is a multiple of 64. For example, a 1000-byte stream gets
      // 29 bytes of 0xFF to reach 1029, and 1029 - 5 = 1024 = 16 * 64.
      byte[] output = new byte[ msEM.Length ];

      // GetBuffer returns the whole internal buffer, which can be longer than the data, so only
      // Length bytes are copied. The copy must happen before Close, because Length can no longer
      // be read after it.
      Array.Copy(msEM.GetBuffer(), output, msEM.Length);
      bw.Close();
      return output;
    }

    /// <summary>
    /// Each format writes a different subset of the same fields. Standard writes them all, in the
    /// order the other formats take their parts from.
    /// </summary>
    public byte[] GetDMBinary(DMBinaryFormat format, string serialNumber = null)
    {
      System.IO.MemoryStream msOwl = new System.IO.MemoryStream();
      System.IO.BinaryWriter bw = new System.IO.BinaryWriter(msOwl);

      // These values apply to the meter in general
      if (format == DMBinaryFormat.Standard)
        bw.Write("MAGICHEADER".GetASCIIString());

      // Standard and PICConfig both begin with the channel counts, CT types and LED codes. Only
      // Standard puts the header before them.
      if (format == DMBinaryFormat.Standard || format == DMBinaryFormat.PICConfig)
      {
        // Channel Configurations
        bw.Write((byte)(MainCount + AuxCount));
        bw.Write(MainCount);

        // For DM Power Units, it's 3 individual 12-bit bitfields.  Compress them into 1 field of length 12 bytes
        bw.Write(DMCTType, 0, 12, (byte)0);

        // Device LED Display Codes (only used for EM's)
        bw.Write(LEDDisplayCodes, 48, true);
      }

      // Owl-based Binary Information:

      if (format == DMBinaryFormat.OwlFactory)
      {
        // OwlFactory carries only this code (bytes 55 55) and the firmware name. Standard and
        // OwlData use 0x0001 (bytes 01 00), followed by the full configuration.
        bw.Write((ushort)0x5555);// Configuration Code for Factory Default
      }
      else if (format == DMBinaryFormat.Standard || format == DMBinaryFormat.OwlData)
      {
        // Valid Configuration
        bw.Write((ushort)0x0001);

        bw.Write(DMCTPrintOrder, 0, 48, (byte)0);

        bw.Write(DMChannelGroupNameIndex, 0, 48, (byte)0);

        bw.Write(GroupCount);

        bw.Write(GroupBreaks, 0, 16, (byte)0);

        bw.Write(GroupTitleColors, 16, true);

        bw.Write(GroupNames, 16, 26, true);

        bw.Write(DMDefDevFriendly.GetASCIIString(26, true));
      }

      // Owl_Data and Owl_Factory
      if (format == DMBinaryFormat.Standard || format == DMBinaryFormat.OwlData
        || format == DMBinaryFormat.OwlFactory)
        bw.Write(DMFirmwareName.GetASCIIString(26, true));

      if (format == DMBinaryFormat.Standard || format == DMBinaryFormat.OwlData)
      {
        bw.Write(DMXmlFieldName, 48, 26, true);

        bw.Write(DMChannelFriendlies, 48, 26, true);

        bw.Write(IndexPageNameTitle.GetASCIIString(26, true));

        bw.Write(DisplayPageMainsTitle.GetASCIIString(26, true));

        bw.Write(DMOutletWebNames, 48, 26, true);

        bw.Write(DMFlags);
      }
      // PIC Config
      if (format == DMBinaryFormat.PICConfig)
      {
        // PIC config is a fixed 256-byte block: anything longer throws, and anything shorter is
        // filled with 0xFF.
        if (bw.BaseStream.Length > 256)
          throw new InternalBufferOverflowException("DM Config string is longer than 256 bytes.");

        while (bw.BaseStream.Length < 256)
          bw.Write((byte)255);
      }
      else if (format == DMBinaryFormat.SerialData)
      {
        // SerialData writes only the firmware name, a 17-byte serial field and the CSV outlet
        // names. None of the blocks above apply to it.
        bw.Write(DMFirmwareName.GetASCIIString(26, true));

        // Without a serial number, sixteen '0' characters fill the field.
        if (serialNumber != null)
          bw.Write(serialNumber.GetASCIIString(17, true));
        else
          bw.Write("0000000000000000".GetASCIIString(17, true));

        bw.Write(DMCSVOutletWebNames, 48, 26, true);
      }

      byte[] output = new byte[msOwl.Length];

      Array.Copy(msOwl.GetBuffer(), output, msOwl.Length);

      bw.Close();
      return output;
    }
    
    // This is massive, but the goal of this was to basically compile as much code into the binary as possible to prevent it from being easy to change.
    private static MeterLayout GenerateDeviceLayout(EMLayout layout)
    {
      // Each layout has its own generator. An enum value without a case falls through to null.
      switch (layout)
      {
        case EMLayout.Layout_1: return GenerateLayout1();
        case EMLayout.Layout_1_120: return GenerateLayout1_120();
        case EMLayout.Layout_1R: return GenerateLayout1R();
        case EMLayout.Layout_2: return GenerateLayout2();
        case EMLayout.Layout_2_14: return GenerateLayout2_14();
        case EMLayout.Layout_2P: return GenerateLayout2P();
        case EMLayout.Layout_2R: return GenerateLayout2R();
        case EMLayout.Layout_3: return GenerateLayout3();
        case EMLayout.Layout_3_AB: return GenerateLayout3_AB();
        case EMLayout.Layout_3NE: return GenerateLayout3NE();
        case EMLayout.Layout_3P: return GenerateLayout3P();
        case EMLayout.Layout_3P_120: return GenerateLayout3P_120();
        case EMLayout.Layout_4: return GenerateLayout4();
        case EMLayout.Layout_4_120: return GenerateLayout4_120();
        case EMLayout.Layout_4P: return GenerateLayout4P();
        case EMLayout.Layout_4P_120: return GenerateLayout4P_120();
        case EMLayout.Layout_5: return GenerateLayout5();
        case EMLayout.Layout_5_AB: return GenerateLayout5_AB();
        case EMLayout.Layout_5_120: return GenerateLayout5_120();
        case EMLayout.Layout_5T: return GenerateLayout5T();
        case EMLayout.Layout_6: return GenerateLayout6();
        case EMLayout.Layout_6_2F: return GenerateLayout6_2F();
        case EMLayout.Layout_6_3CP: return GenerateLayout6_3CP();
        case EMLayout.Layout_7D: return GenerateLayout7D();
        case EMLayout.Layout_7_15: return GenerateLayout7_15();
        case EMLayout.Layout_7_3P4C: return GenerateLayout7_3P4C();
        case EMLayout.Layout_8D: return GenerateLayout8D();
        case EMLayout.Layout_8G: return GenerateLayout8G();
        case EMLayout.Layout_9: return GenerateLayout9();
        case EMLayout.Layout_9_120: return GenerateLayout9_120();
        case EMLayout.Layout_11: return GenerateLayout11();
        case EMLayout.Layout_11J: return GenerateLayout11J();
        case EMLayout.Layout_13D: return GenerateLayout13D();
        case EMLayout.Layout_15_80: return GenerateLayout15_80();
        case EMLayout.Layout_15_80W: return GenerateLayout15_80W();
        case EMLayout.Layout_15_120: return GenerateLayout15_120();
        case EMLayout.Layout_16: return GenerateLayout16();
        case EMLayout.Layout_17D: return GenerateLayout17D();
        case EMLayout.Layout_18D: return GenerateLayout18D();
        case EMLayout.Layout_18G: return GenerateLayout18G();
        case EMLayout.Layout_18_100: return GenerateLayout18_100();
        case EMLayout.Layout_19_32: return GenerateLayout19_32();
        case EMLayout.Layout_21D: return GenerateLayout21D();
        case EMLayout.Layout_21G: return GenerateLayout21G();
        case EMLayout.Layout_21_32: return GenerateLayout21_32();
        case EMLayout.Layout_22: return GenerateLayout22();
        case EMLayout.Layout_22T: return GenerateLayout22T();
        case EMLayout.Layout_22_30: return GenerateLayout22_30();
        case EMLayout.Layout_23_32: return GenerateLayout23_32();
        case EMLayout.Layout_23_80: return GenerateLayout23_80();
        case EMLayout.Layout_24: return GenerateLayout24();
        case EMLayout.Layout_24_60: return GenerateLayout24_60();
        case EMLayout.Layout_25D: return GenerateLayout25D();
        case EMLayout.Layout_27_32: return GenerateLayout27_32();
        case EMLayout.Layout_27_3C: return GenerateLayout27_3C();
        case EMLayout.Layout_27_3CP: return GenerateLayout27_3CP();
        case EMLayout.Layout_27_3P: return GenerateLayout27_3P();
        case EMLayout.Layout_27_3PY: return GenerateLayout27_3PY();
        case EMLayout.Layout_27_3P_80: return GenerateLayout27_3P_80();
        case EMLayout.Layout_27_6CM: return GenerateLayout27_6CM();
        case EMLayout.Layout_27_60: return GenerateLayout27_60();
        case EMLayout.Layout_28: return GenerateLayout28();
        case EMLayout.Layout_29_32: return GenerateLayout29_32();
        case EMLayout.Layout_30_3C: return GenerateLayout30_3C();
        case EMLayout.Layout_30_3P: return GenerateLayout30_3P();
        case EMLayout.Layout_30_3P_120: return GenerateLayout30_3P_120();
        case EMLayout.Layout_31: return GenerateLayout31();
        case EMLayout.Layout_31_32: return GenerateLayout31_32();
        case EMLayout.Layout_33: return GenerateLayout33();
        case EMLayout.Layout_33_3C: return GenerateLayout33_3C();
        case EMLayout.Layout_33_3C_2: return GenerateLayout33_3C_2();
        case EMLayout.Layout_33_3PY: return GenerateLayout33_3PY();
        case EMLayout.Layout_33_60S: return GenerateLayout33_60S();
        case EMLayout.Layout_36_3CP: return GenerateLayout36_3CP();
        case EMLayout.Layout_40: return GenerateLayout40();
        case EMLayout.Layout_48: return GenerateLayout48();
      }

      return null;
    }

    // This could be done with reflection on the layouts directory and the correct naming convention for layout files, but at the cost of a minor performance increase on the very first call
    //   which then pre-caches it for any additional calls, but this doesn't really fit in with the specification at this moment, nor does the transaction process create a sufficiently
    //   useful transactional record (in the event it's tampered with, it would be impossible to deal with any sort of error, and logging would also be spurious).

    // For the devices that each OEM can actually ship
    private static IDictionary<string, IDictionary<string, EMLayout>> GenerateEMDeviceMappings()
    {
      // Dictionary.Add throws on a repeated key, so FirmwareList.DmOem must not equal any other
      // OEM code here, including "DM".
      var oemMappings = new Dictionary<string, IDictionary<string, EMLayout>>();

      oemMappings.Add("GM", GenerateZalbezoEMDeviceMappings());
      oemMappings.Add(FenvaRex.Firmware.FirmwareList.DmOem, GenerateDMDeviceMappings());
      oemMappings.Add("CPI", GenerateSollenoEMDeviceMappings());
      oemMappings.Add("DM", GenerateDemoEMDeviceMappings());
      oemMappings.Add("GT", GenerateZalbezoTechEMDeviceMappings());
      oemMappings.Add("DPS", GenerateSolrotiaEMDeviceMappings());
      oemMappings.Add("HM", GenerateRaltatraEMDeviceMappings());
      oemMappings.Add("IT", GenerateCynezaEMDeviceMappings());
      oemMappings.Add("OD", GeneratePelleTroEMDeviceMappings());
      oemMappings.Add("PG", GenerateGarbezoEMDeviceMappings());
      oemMappings.Add("PM", GenerateJalsarixEMDeviceMappings());
      oemMappings.Add("SRA", GenerateElmeraEMDeviceMappings());
      oemMappings.Add("PVQ", GenerateDalnetoEMDeviceMappings());
      oemMappings.Add("RM", GenerateQuavavanEMDeviceMappings());
      oemMappings.Add("XM", GenerateFentavoEMDeviceMappings());
      oemMappings.Add("BSO", GenerateLegacyFentavoEMDeviceMappings());
      // Note:  ST's are monitored devices.  And I didn't write them this way, so don't blame me.
      oemMappings.Add("ST", GenerateSTEMDeviceMappings());

      return oemMappings;
    }
    #endregion

    #region Encoding Utilities

    /// <summary>
    /// Builds a fixed-length block: bytes 04 01, then each value ASN-encoded back to back, then
    /// zeros. Values that don't fit in maxLen are cut off, partway if need be, without an error.
    /// </summary>
    private static byte[] GetEncodedEnterpriseId(ushort[] bytes, int maxLen)
    {
      int index = 2;
      byte[] output = new byte[maxLen];
      output[0] = 0x04;
      output[1] = 0x01;

      for (int i = 0; i < bytes.Length && index < maxLen; i++)
      {
        byte[] convBytes = bytes[i].GetASNEncoded();

        for (int j = 0; j < convBytes.Length && index + j < maxLen; j++)
        {
          output[index + j] = convBytes[j];
        }
        index += convBytes.Length;
      }

      for (; index < maxLen; index++)
        output[index] = 0;

      return output;
    }

    /// <summary>
    /// Layout is bytes 4 and 1, then the encoded enterprise ID from index 2, the encoded family ID
    /// right after it, and zeros up to maxTotal. With a 2-byte enterprise ID, the family ID starts
    /// at index 4. maxTotal must be at least 2 + maxEin + maxFam for the copies to fit.
    /// </summary>
    private byte[] GetEncodedEnterpriseId(byte maxTotal, byte maxEin, byte maxFam)
    {

      int index = 2; // I need to write/iterate at the end, the output[] indexes below are a constant 5, 5 = 2 + 3

      // GetASNEncoded will throw an exception if the provided integer is larger than the max value of an n-byte length ASN field.  Nothing we can do about that here, we just need to mark the field
      //   as a constant so it's consistent for all programs that use custom builds of Zalbezo's firmware.

      byte[] output = new byte[maxTotal];

      // These never really change
      byte[] enterpriseId = CompanyInfo.EnterpriseId.GetASNEncoded();
      byte[] familyId = CompanyInfo.FamilyId.GetASNEncoded();

      output[0] = 4;
      output[1] = 1;

      // Each encoded byte carries 7 bits, so 3 bytes allow IDs up to 2^21 - 1 = 2097151. Both
      // checks run before anything is copied into output.
      if (enterpriseId.Length > maxEin)
        throw new OverflowException(string.Format("Enterprise ID: {0} is too large.  Max is :{1}.", CompanyInfo.EnterpriseId, Math.Pow(2, 7 * maxEin) - 1));

      if (familyId.Length > maxFam)
        throw new OverflowException(string.Format("Family ID: {0} is too large.  Max is :{1}.", CompanyInfo.FamilyId, Math.Pow(2, 7 * maxFam) - 1));

      for (int i = 0; i < enterpriseId.Length; i++)
        output[index + i] = enterpriseId[i];

      index += enterpriseId.Length;

      for (int i = 0; i < familyId.Length; i++)
        output[index + i] = familyId[i];

      index += output.Length;

      for (; index < output.Length; index++)
        output[index] = 0;

      return output;
    }

    #endregion
  }
}
