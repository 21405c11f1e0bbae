/*
 * Builds the EM meter layouts. CreateLayout fills every per-slot and per-group array of a
 * MeterLayout from three numbers: the count of mains, the count of aux channels and the mains'
 * current. Each GenerateLayout method is a one-line call to it with one model's numbers. Mains
 * take slots from 0, aux channels take slots from 8, and a slot below 8 but at or above the mains
 * count stays blank in every array. Groups are Mains alone, or Mains and Outlets once aux channels
 * exist, and the CT type arrays are filled only for mains whose current is 80A or more.
 */
#region Namespaces

using System;
using System.Drawing;

#endregion

namespace FenvaRex.Devices.Meters
{
    internal partial class MeterLayout
    {
        #region Layout Data

        private MeterType MeterTypes { get; set; }
        /// <summary>
        /// MainCount and AuxCount are the counts CreateLayout was called with; every slot and
        /// print-order decision below is derived from them.
        /// </summary>
        public byte MainCount { get; private set; }
        public byte AuxCount { get; private set; }
        public string FirmwareName { get; private set; }
        public string FirmwareType { get; private set; }
        private string DefDevFriendly { get; set; }
        private CompanySpecificInfo CompanyInfo { get; set; }
        private EMFlags1 Flags1 { get; set; }
        private EMFlags2 Flags2 { get; set; }

        // Channel arrays use the EM slot order: mains in slots 0 to 7, aux channels from slot 8.
        private byte[] CTPrintOrder { get; set; }
        /// <summary>
        /// CreateLayout maps each used slot to itself, so slot 10 maps to channel 10; blank slots
        /// keep 0.
        /// </summary>
        private byte[] CTtoChannelMap { get; set; }
        /// <summary>
        /// 0 names the Mains group and 1 the Outlets group; blank slots also read 0, so this array
        /// alone cannot tell a blank slot from a main.
        /// </summary>
        private byte[] ChannelGroupNameIndex { get; set; }
        /// <summary>
        /// One bit per channel slot (40 slots in 5 bytes), set for a channel with an 80/120A CT.
        /// </summary>
        public byte[] CTType { get; private set; }
        /// <summary>
        /// Always 40 entries, even when the slot arrays grow to 48; only mains slots, which are
        /// below 8, are ever set here.
        /// </summary>
        private CTTypeEnum[] NewCTType { get; set; }
        /// <summary>
        /// Equals the length of GroupBreaks, GroupBgColors, GroupTitleColors and GroupNames, which
        /// all come from the same count.
        /// </summary>
        private byte GroupCount { get; set; }
        private byte[] GroupBreaks { get; set; }
        private Color[] GroupBgColors { get; set; }
        private Color[] GroupTitleColors { get; set; }
        private Color[] ChannelBgColors { get; set; }
        private string[] GroupNames { get; set; }
        private string[] MainChannelNames { get; set; }
        private string[] XmlFieldName { get; set; }
        private string[] ChannelFriendlies { get; set; }
        private string[] OutletWebNames { get; set; }
        private byte[] XmlMaxAmps { get; set; }
        private LEDDisplayCode[] LEDDisplayCodes { get; set; }
        private string IndexPageNameTitle { get; set; }
        private string DisplayPageMainsTitle { get; set; }

        // Built on first use by the DM* properties.
        private byte[] _dmCTType;
        private byte[] _dmCTPrintOrder;
        private byte[] _dmChannelGroupNameIndex;
        private string[] _dmXmlFieldName;
        private string[] _dmChannelFriendlies;
        private string[] _dmCSVOutletWebNames;
        private string[] _dmOutletWebNames;

        #endregion

        #region Layout Generation

        /// <summary>
        /// Builds an EM layout of <paramref name="mains"/> main channels (at most 8) and
        /// <paramref name="aux"/> aux channels. The byte arrays GetEMBinary writes are 40 slots
        /// long (8 mains + 32 aux) and grow only when 8 + aux is more. mainAmps is the mains'
        /// maximum current; 20 is the value GetEMBinary pads XmlMaxAmps with. Mains of 80A and up
        /// get the 80/120A CT type.
        /// </summary>
        private static MeterLayout CreateLayout(byte mains, byte aux, byte mainAmps = 20)
        {
            // The arrays stay at 40 slots for up to 32 aux channels. GenerateLayout48 passes 40
            // aux channels, so its slots reach 8 + 40 = 48.
            int slots = Math.Max(40, 8 + aux);
            // One group when there are no aux channels, so the Outlets group never exists empty.
            int groups = aux > 0 ? 2 : 1;
            // The threshold is inclusive: 80 and 120 get the 80/120A bit, while 60 and 14 do not.
            bool bigCTs = mainAmps >= 80;

            // Every array is created here at its final length, so the loops below only fill
            // entries and never resize.
            var layout = new MeterLayout
            {
                MeterTypes = MeterType.EM,
                MainCount = mains,
                AuxCount = aux,
                // Layouts with aux channels are outlet switched, so their outlet names are used.
                Flags1 = aux > 0 ? EMFlags1.ShowName : 0,
                Flags2 = 0,
                CTPrintOrder = new byte[slots],
                CTtoChannelMap = new byte[slots],
                ChannelGroupNameIndex = new byte[slots],
                CTType = new byte[5],
                NewCTType = new CTTypeEnum[40],
                GroupCount = (byte)groups,
                GroupBreaks = new byte[groups],
                GroupBgColors = new Color[groups],
                GroupTitleColors = new Color[groups],
                ChannelBgColors = new Color[slots],
                GroupNames = new string[groups],
                MainChannelNames = new string[8],
                XmlFieldName = new string[slots],
                ChannelFriendlies = new string[slots],
                OutletWebNames = new string[Math.Max(32, (int)aux)],
                XmlMaxAmps = new byte[slots],
                LEDDisplayCodes = new LEDDisplayCode[slots],
                IndexPageNameTitle = "Name",
                DisplayPageMainsTitle = "Mains"
            };

            // With 3 mains and aux channels, GroupBreaks becomes { 0, 3 }, GroupNames { "Mains",
            // "Outlets" }.
            for (int g = 0; g < groups; g++)
            {
                // Each break is the print position where the group starts.
                layout.GroupBreaks[g] = (byte)(g == 0 ? 0 : mains);
                layout.GroupNames[g] = g == 0 ? "Mains" : "Outlets";
                layout.GroupBgColors[g] = Color.White;
                layout.GroupTitleColors[g] = Color.Black;
            }

            // Fixed at 8 entries; with 3 mains the list reads "Main1", "Main2", "Main3" and then
            // five empty strings.
            for (int i = 0; i < layout.MainChannelNames.Length; i++)
                layout.MainChannelNames[i] = i < mains ? "Main" + (i + 1) : "";

            // Holds at least 32 names; entries past the aux count are empty strings, so an EM8
            // layout has 32 empty outlet names.
            for (int i = 0; i < layout.OutletWebNames.Length; i++)
                layout.OutletWebNames[i] = i < aux ? "Outlet" + (i + 1) : "";

            // Example, CreateLayout(3, 8): slots 0 to 2 are mains "main1" to "main3"; slots 3 to 7
            // are blank; slots 8 to 15 are "aux1" to "aux8", friendly "Outlet 1" to "Outlet 8",
            // LED codes "4" to "11"; slots 16 to 39 are blank.
            for (int slot = 0; slot < slots; slot++)
            {
                // This test relies on mains being at most 8, which keeps mains slots and aux slots
                // apart.
                bool isMain = slot < mains;
                bool isAux = slot >= 8 && slot - 8 < aux;
                // For an aux slot the number counts from 1 at slot 8, so slot 12 gives 5; it is
                // used only when the slot is a main or aux channel.
                int number = isMain ? slot + 1 : slot - 8 + 1;

                // Blank and aux slots both get 20; only mains take mainAmps, so CreateLayout(2,
                // 16, 100) gives { 100, 100, 20, 20, ... }.
                layout.XmlMaxAmps[slot] = isMain ? mainAmps : (byte)20;
                layout.ChannelBgColors[slot] = Color.White;
                layout.XmlFieldName[slot] = isMain ? "main" + number : isAux ? "aux" + number : "";
                layout.ChannelFriendlies[slot] = isMain ? "Main " + number : isAux ? "Outlet " + number : "";
                // The LED shows the channel's number counting mains first, then aux channels.
                layout.LEDDisplayCodes[slot] = isMain || isAux
                    ? new LEDDisplayCode((isMain ? number : mains + number).ToString())
                    : new LEDDisplayCode();

                // Blank slots are skipped here, so their channel map and group index stay at the
                // array default of 0.
                if (isMain || isAux)
                {
                    layout.CTtoChannelMap[slot] = (byte)slot;
                    layout.ChannelGroupNameIndex[slot] = (byte)(isMain ? 0 : 1);
                }

                if (isMain && bigCTs)
                {
                    // Each slot sets bit slot % 8 of byte slot / 8. Since mains sit in slots 0 to
                    // 7, only CTType[0] ever changes; for example, 7 mains at 80A give 0x7F.
                    layout.CTType[slot / 8] |= (byte)(1 << (slot % 8));
                    layout.NewCTType[slot] = CTTypeEnum.CT_2500;
                }
            }

            // Print order lists the mains first, then the aux channels, which count from slot 8.
            for (int i = 0; i < mains; i++)
                layout.CTPrintOrder[i] = (byte)i;

            // With 3 mains and 8 aux, the print order is 0, 1, 2, 8, 9, ... 15. Entries after
            // position mains + aux stay 0.
            for (int i = 0; i < aux; i++)
                layout.CTPrintOrder[mains + i] = (byte)(8 + i);

            // The layout is returned as built; properties that CreateLayout leaves unset keep
            // their defaults.
            return layout;
        }

        // Read from the layout names: the number is the channel count, taken as the mains plus
        // aux channels in banks of 8 (EM8 layouts, 8 or lower, have no aux channels); a number
        // after an underscore is the mains' current in amps. The other suffixes change nothing
        // this data holds.
        private static MeterLayout GenerateLayout1() { return CreateLayout(1, 0); }
        /// <summary>
        /// 120A is at or above the 80A threshold, so this main gets the CT bit and CT_2500 while
        /// GenerateLayout1 does not.
        /// </summary>
        private static MeterLayout GenerateLayout1_120() { return CreateLayout(1, 0, 120); }
        private static MeterLayout GenerateLayout1R() { return CreateLayout(1, 0); }
        private static MeterLayout GenerateLayout2() { return CreateLayout(2, 0); }
        /// <summary>
        /// At 14A the mains only change XmlMaxAmps; no CT bits are set.
        /// </summary>
        private static MeterLayout GenerateLayout2_14() { return CreateLayout(2, 0, 14); }
        private static MeterLayout GenerateLayout2P() { return CreateLayout(2, 0); }
        private static MeterLayout GenerateLayout2R() { return CreateLayout(2, 0); }
        private static MeterLayout GenerateLayout3() { return CreateLayout(3, 0); }
        private static MeterLayout GenerateLayout3_AB() { return CreateLayout(3, 0); }
        private static MeterLayout GenerateLayout3NE() { return CreateLayout(3, 0); }
        private static MeterLayout GenerateLayout3P() { return CreateLayout(3, 0); }
        private static MeterLayout GenerateLayout3P_120() { return CreateLayout(3, 0, 120); }
        private static MeterLayout GenerateLayout4() { return CreateLayout(4, 0); }
        private static MeterLayout GenerateLayout4_120() { return CreateLayout(4, 0, 120); }
        private static MeterLayout GenerateLayout4P() { return CreateLayout(4, 0); }
        private static MeterLayout GenerateLayout4P_120() { return CreateLayout(4, 0, 120); }
        private static MeterLayout GenerateLayout5() { return CreateLayout(5, 0); }
        private static MeterLayout GenerateLayout5_AB() { return CreateLayout(5, 0); }
        private static MeterLayout GenerateLayout5_120() { return CreateLayout(5, 0, 120); }
        private static MeterLayout GenerateLayout5T() { return CreateLayout(5, 0); }
        private static MeterLayout GenerateLayout6() { return CreateLayout(6, 0); }
        private static MeterLayout GenerateLayout6_2F() { return CreateLayout(6, 0); }
        private static MeterLayout GenerateLayout6_3CP() { return CreateLayout(6, 0); }
        private static MeterLayout GenerateLayout7D() { return CreateLayout(7, 0); }
        private static MeterLayout GenerateLayout7_15() { return CreateLayout(7, 0, 15); }
        private static MeterLayout GenerateLayout7_3P4C() { return CreateLayout(7, 0); }
        private static MeterLayout GenerateLayout8D() { return CreateLayout(8, 0); }
        private static MeterLayout GenerateLayout8G() { return CreateLayout(8, 0); }
        /// <summary>
        /// The first layout with aux channels: 1 main in slot 0, aux channels in slots 8 to 15, and
        /// Flags1 set to ShowName.
        /// </summary>
        private static MeterLayout GenerateLayout9() { return CreateLayout(1, 8); }
        private static MeterLayout GenerateLayout9_120() { return CreateLayout(1, 8, 120); }
        private static MeterLayout GenerateLayout11() { return CreateLayout(3, 8); }
        private static MeterLayout GenerateLayout11J() { return CreateLayout(3, 8); }
        private static MeterLayout GenerateLayout13D() { return CreateLayout(5, 8); }
        /// <summary>
        /// 80 is exactly the threshold, so all 7 mains get the big CT type.
        /// </summary>
        private static MeterLayout GenerateLayout15_80() { return CreateLayout(7, 8, 80); }
        private static MeterLayout GenerateLayout15_80W() { return CreateLayout(7, 8, 80); }
        private static MeterLayout GenerateLayout15_120() { return CreateLayout(7, 8, 120); }
        private static MeterLayout GenerateLayout16() { return CreateLayout(8, 8); }
        private static MeterLayout GenerateLayout17D() { return CreateLayout(1, 16); }
        private static MeterLayout GenerateLayout18D() { return CreateLayout(2, 16); }
        private static MeterLayout GenerateLayout18G() { return CreateLayout(2, 16); }
        /// <summary>
        /// 100A is above the threshold, so both mains get CT bits, giving CTType[0] = 0x03.
        /// </summary>
        private static MeterLayout GenerateLayout18_100() { return CreateLayout(2, 16, 100); }
        /// <summary>
        /// 32A is below the threshold: XmlMaxAmps is 32 for the three mains and no CT type is set.
        /// </summary>
        private static MeterLayout GenerateLayout19_32() { return CreateLayout(3, 16, 32); }
        private static MeterLayout GenerateLayout21D() { return CreateLayout(5, 16); }
        private static MeterLayout GenerateLayout21G() { return CreateLayout(5, 16); }
        private static MeterLayout GenerateLayout21_32() { return CreateLayout(5, 16, 32); }
        private static MeterLayout GenerateLayout22() { return CreateLayout(6, 16); }
        private static MeterLayout GenerateLayout22T() { return CreateLayout(6, 16); }
        private static MeterLayout GenerateLayout22_30() { return CreateLayout(6, 16, 30); }
        private static MeterLayout GenerateLayout23_32() { return CreateLayout(7, 16, 32); }
        private static MeterLayout GenerateLayout23_80() { return CreateLayout(7, 16, 80); }
        private static MeterLayout GenerateLayout24() { return CreateLayout(8, 16); }
        /// <summary>
        /// 60A stays below 80, so only XmlMaxAmps of the 8 mains changes.
        /// </summary>
        private static MeterLayout GenerateLayout24_60() { return CreateLayout(8, 16, 60); }
        private static MeterLayout GenerateLayout25D() { return CreateLayout(1, 24); }
        private static MeterLayout GenerateLayout27_32() { return CreateLayout(3, 24, 32); }
        private static MeterLayout GenerateLayout27_3C() { return CreateLayout(3, 24); }
        private static MeterLayout GenerateLayout27_3CP() { return CreateLayout(3, 24); }
        private static MeterLayout GenerateLayout27_3P() { return CreateLayout(3, 24); }
        private static MeterLayout GenerateLayout27_3PY() { return CreateLayout(3, 24); }
        private static MeterLayout GenerateLayout27_3P_80() { return CreateLayout(3, 24, 80); }
        private static MeterLayout GenerateLayout27_6CM() { return CreateLayout(3, 24); }
        private static MeterLayout GenerateLayout27_60() { return CreateLayout(3, 24, 60); }
        private static MeterLayout GenerateLayout28() { return CreateLayout(4, 24); }
        private static MeterLayout GenerateLayout29_32() { return CreateLayout(5, 24, 32); }
        private static MeterLayout GenerateLayout30_3C() { return CreateLayout(6, 24); }
        private static MeterLayout GenerateLayout30_3P() { return CreateLayout(6, 24); }
        private static MeterLayout GenerateLayout30_3P_120() { return CreateLayout(6, 24, 120); }
        private static MeterLayout GenerateLayout31() { return CreateLayout(7, 24); }
        private static MeterLayout GenerateLayout31_32() { return CreateLayout(7, 24, 32); }
        private static MeterLayout GenerateLayout33() { return CreateLayout(1, 32); }
        private static MeterLayout GenerateLayout33_3C() { return CreateLayout(1, 32); }
        private static MeterLayout GenerateLayout33_3C_2() { return CreateLayout(1, 32); }
        private static MeterLayout GenerateLayout33_3PY() { return CreateLayout(1, 32); }
        private static MeterLayout GenerateLayout33_60S() { return CreateLayout(1, 32, 60); }
        private static MeterLayout GenerateLayout36_3CP() { return CreateLayout(4, 32); }
        /// <summary>
        /// 8 + 32 fills the 40 default slots exactly, the largest layout whose arrays do not grow.
        /// </summary>
        private static MeterLayout GenerateLayout40() { return CreateLayout(8, 32); }
        // 48 is the most mains + aux channels the DM arrays hold; only the DM table uses it.
        private static MeterLayout GenerateLayout48() { return CreateLayout(8, 40); }

        #endregion
    }
}
