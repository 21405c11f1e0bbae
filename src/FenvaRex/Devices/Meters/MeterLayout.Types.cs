/*
 * Declares the nested types and static tables that describe a meter's LED display and layout.
 * These are enums for LED character bytes, segment bits, meter types, option flag bytes, binary
 * formats and layout ids, plus a small class that turns text of up to four characters into four
 * LED codes. LEDDisplayCode maps each character through a fixed switch and pads short text with
 * blanks. Two builders each return a fresh dictionary from model strings to layout ids for one
 * family of devices. EMDeviceMappings is filled once, when the type is initialized, by
 * GenerateEMDeviceMappings, while EMLayouts starts empty.
 */
#region Namespaces

using System;
using System.Collections.Generic;

#endregion

namespace FenvaRex.Devices.Meters
{
    /// <summary>
    /// Class used to describe the physical layout of the LEDs on a Fentavo energy meter.
    /// </summary>
    internal partial class MeterLayout
    {
        #region Variables

        /// <summary>
        /// Static, so one dictionary lives for the process and is shared by every MeterLayout;
        /// nothing in this file adds entries to it.
        /// </summary>
        private static readonly IDictionary<string, MeterLayout> EMLayouts = new Dictionary<string, MeterLayout>();
        /// <summary>
        /// Built once during type initialization; if GenerateEMDeviceMappings throws, the first use
        /// of MeterLayout fails with a TypeInitializationException. The inner dictionaries map a
        /// model string to an EMLayout.
        /// </summary>
        private static readonly IDictionary<string, IDictionary<string, EMLayout>> EMDeviceMappings = GenerateEMDeviceMappings();

        #endregion

        #region Enums

        /// <summary>
        /// Each member is the raw byte for one LED digit, and GetLEDCharFromChar is the only
        /// text-to-code mapping here. ONE_DIG and I_DIG share the same value, so they compare equal
        /// and Enum.ToString may give either name.
        /// </summary>
        internal enum LEDChars : byte
        {
            /// <summary>
            /// The code produced by a space and by the parameterless LEDDisplayCode constructor.
            /// </summary>
            NO_DIG = 0xFF,
            ZERO_DIG = 0xA0,
            ONE_DIG = 0xBB,
            TWO_DIG = 0x68,
            THREE_DIG = 0x2A,
            FOUR_DIG = 0x33,
            FIVE_DIG = 0x26,
            SIX_DIG = 0x24,
            SEVEN_DIG = 0xBA,
            EIGHT_DIG = 0x20,
            NINE_DIG = 0x32,
            A_DIG = 0x30,
            B_DIG = 0x25,
            C_DIG = 0xE4,
            LC_DIG = 0x6D,
            D_DIG = 0x29,
            E_DIG = 0x64,
            F_DIG = 0x74,
            H_DIG = 0x31,
            I_DIG = 0xBB,
            L_DIG = 0xE5,
            N_DIG = 0x3D,
            P_DIG = 0x70,
            R_DIG = 0x7D,
            T_DIG = 0x65,
            U_DIG = 0xA1,
            O_DIG = 0x2D,
            DASH_DIG = 0x7F,
            UNDERSCORE_DIG = 0xEF
        }

        /// <summary>
        /// A_SEG through G_SEG each hold one distinct bit, so they can be OR-ed together to
        /// describe several segments at once.
        /// </summary>
        [Flags]
        private enum LEDSegments : byte
        {
            A_SEG = 0x01,
            B_SEG = 0x04,
            C_SEG = 0x40,
            D_SEG = 0x10,
            E_SEG = 0x02,
            F_SEG = 0x08,
            G_SEG = 0x80,
            DP_SEG = 0xDF
        }

        /// <summary>
        /// EM and DM occupy separate bits, so EM | DM, value 3, can describe a device that has
        /// both.
        /// </summary>
        [Flags]
        public enum MeterType
        {
            EM = 0x1,
            DM = 0x2
        }

        public enum CTTypeEnum
        {
            CT_1000 = 0x0,
            CT_2500 = 0x1,
            GFCI_1000 = 0x2
        }

        /// <summary>
        /// One bit per member lets a set of options pack into a single byte, for example
        /// ShowFriendly | ShowName gives 0x0A.
        /// </summary>
        [Flags]
        private enum EMFlags1 : byte
        {
            LegacySNMP = 0x01,
            ShowFriendly = 0x02,
            ShowOutletNum = 0x04,
            ShowName = 0x08,
            Unused1 = 0x10,
            Unused2 = 0x20,
            Unused3 = 0x40,
            Unused4 = 0x80
        }

        [Flags]
        private enum EMFlags2 : byte
        {
            Unused1 = 0x01,
            Unused2 = 0x02,
            Unused3 = 0x04,
            Unused4 = 0x08,
            Unused5 = 0x10,
            Unused6 = 0x20,
            Unused7 = 0x40,
            Unused8 = 0x80
        }

        /// <summary>
        /// No member has the value 0, so a default-initialized EMBinaryFormat matches none of V1 to
        /// V3.
        /// </summary>
        public enum EMBinaryFormat
        {
            V1 = 0x01,
            V2 = 0x02,
            V3 = 0x03
        }

        public enum DMBinaryFormat
        {
            Web = 0,
            /// <summary>
            /// Same value as Web: GetDMBinary tests for Standard, DeviceUtils asks for Web.
            /// </summary>
            Standard = Web,
            OwlData = 1,
            OwlFactory = 2,
            PICConfig = 3,
            SerialData = 4
        }

        #endregion

        /// <summary>
        /// Four LED codes, one per display position; the string constructor writes the first
        /// character of its text into Digit1.
        /// </summary>
        internal class LEDDisplayCode
        {
            public LEDDisplayCode(MeterLayout.LEDChars d1, MeterLayout.LEDChars d2, MeterLayout.LEDChars d3, MeterLayout.LEDChars d4)
            {
                Digit1 = d1;
                Digit2 = d2;
                Digit3 = d3;
                Digit4 = d4;
            }

            /// <summary>
            /// For example, "Err" gives E_DIG, R_DIG, R_DIG, and then NO_DIG for the fourth
            /// position. An empty string gives four NO_DIG, and a null string throws
            /// NullReferenceException at code.Length.
            /// </summary>
            public LEDDisplayCode(string code)
            {
                // Five or more characters are rejected before any digit is written.
                if (code.Length > 4)
                    throw new FormatException(string.Format("LED Display code {0} contains more than 4 characters.", code));
                // Declared outside the first loop so the padding loop resumes at the first
                // position left unwritten.
                int i;

                for (i = 0; i < code.Length; ++i)
                    WriteToDigit(i, GetLEDCharFromChar(code[i]));

                // Remaining positions are padded as spaces, which map to NO_DIG, so every digit is
                // set even for short text.
                for (; i < 4; ++i)
                    WriteToDigit(i, GetLEDCharFromChar(' '));
            }

            /// <summary>
            /// Leaves all four positions blank.
            /// </summary>
            public LEDDisplayCode()
            {
                Digit1 = LEDChars.NO_DIG;
                Digit2 = LEDChars.NO_DIG;
                Digit3 = LEDChars.NO_DIG;
                Digit4 = LEDChars.NO_DIG;
            }

            public MeterLayout.LEDChars Digit1 { get; set; }

            public MeterLayout.LEDChars Digit2 { get; set; }

            public MeterLayout.LEDChars Digit3 { get; set; }

            public MeterLayout.LEDChars Digit4 { get; set; }

            /// <summary>
            /// Matching is case-sensitive and each letter is accepted in only the cases listed.
            /// 'b', 'd', 'n', 'r', 't' and 'u' must be lowercase; 'A', 'E', 'F', 'H', 'L' and 'P'
            /// must be uppercase. 'C' and 'c' give different codes, as do 'O' and 'o'. 'O', 'I' and
            /// 'S' reuse the codes for 0, 1 and 5.
            /// </summary>
            private static MeterLayout.LEDChars GetLEDCharFromChar(char c)
            {
                switch (c)
                {
                    case ' ':
                        return MeterLayout.LEDChars.NO_DIG;

                    case '0':
                    case 'O':
                        return MeterLayout.LEDChars.ZERO_DIG;

                    case '1':
                    case 'I':
                        return MeterLayout.LEDChars.ONE_DIG;

                    case '2':
                        return MeterLayout.LEDChars.TWO_DIG;

                    case '3':
                        return MeterLayout.LEDChars.THREE_DIG;

                    case '4':
                        return MeterLayout.LEDChars.FOUR_DIG;

                    case '5':
                    case 'S':
                        return MeterLayout.LEDChars.FIVE_DIG;

                    case '6':
                        return MeterLayout.LEDChars.SIX_DIG;

                    case '7':
                        return MeterLayout.LEDChars.SEVEN_DIG;

                    case '8':
                        return MeterLayout.LEDChars.EIGHT_DIG;

                    case '9':
                        return MeterLayout.LEDChars.NINE_DIG;

                    case 'A':
                        return MeterLayout.LEDChars.A_DIG;

                    case 'b':
                        return MeterLayout.LEDChars.B_DIG;

                    case 'C':
                        return MeterLayout.LEDChars.C_DIG;

                    case 'c':
                        return MeterLayout.LEDChars.LC_DIG;

                    case 'd':
                        return MeterLayout.LEDChars.D_DIG;

                    case 'E':
                        return MeterLayout.LEDChars.E_DIG;

                    case 'F':
                        return MeterLayout.LEDChars.F_DIG;

                    case 'H':
                        return MeterLayout.LEDChars.H_DIG;

                    case 'L':
                        return MeterLayout.LEDChars.L_DIG;

                    case 'n':
                        return MeterLayout.LEDChars.N_DIG;

                    case 'P':
                        return MeterLayout.LEDChars.P_DIG;

                    case 'r':
                        return MeterLayout.LEDChars.R_DIG;

                    case 't':
                        return MeterLayout.LEDChars.T_DIG;

                    case 'u':
                        return MeterLayout.LEDChars.U_DIG;

                    case 'o':
                        return MeterLayout.LEDChars.O_DIG;

                    case '-':
                        return MeterLayout.LEDChars.DASH_DIG;

                    case '_':
                        return MeterLayout.LEDChars.UNDERSCORE_DIG;

                    // Any other character, such as lowercase 'e' or uppercase 'B', throws here, so
                    // the string constructor fails and no LEDDisplayCode is returned.
                    default:
                        throw new FormatException(string.Format("Cannot display character '{0}' on LED.", c));
                }
            }

            /// <summary>
            /// Maps a zero-based position to a property. Indices outside 0 to 3 match no case and
            /// are ignored; the string constructor passes only 0 to 3.
            /// </summary>
            private void WriteToDigit(int digit, MeterLayout.LEDChars code)
            {
                switch (digit)
                {
                    case 0:
                        Digit1 = code;
                        break;
                    case 1:
                        Digit2 = code;
                        break;
                    case 2:
                        Digit3 = code;
                        break;
                    case 3:
                        Digit4 = code;
                        break;
                }
            }
        }

        /// <summary>
        /// Every member has an explicit value, running 0 to 77 in declaration order; the mapping
        /// dictionaries below use these as their values.
        /// </summary>
        private enum EMLayout
        {
            Layout_1 = 0,
            Layout_1_120 = 1,
            Layout_1R = 2, 
            Layout_2 = 3, 
            Layout_2_14 = 4,
            Layout_2P = 5,
            Layout_2R = 6,
            Layout_3 = 7, 
            Layout_3_AB = 8, 
            Layout_3NE = 9, 
            Layout_3P = 10,
            Layout_3P_120 = 11,
            Layout_3PN_120 = 12,
            Layout_4 = 13, 
            Layout_4_120 = 14, 
            Layout_4P = 15, 
            Layout_4P_120 = 16,
            Layout_5 = 17, 
            Layout_5_120 = 18, 
            Layout_5_AB = 19, 
            Layout_5T = 20, 
            Layout_6 = 21, 
            Layout_6_2F = 22, 
            Layout_6_3CP = 23,
            Layout_7D = 24, 
            Layout_7_15 = 25, 
            Layout_7_3P4C = 26, 
            Layout_8D = 27, 
            Layout_8G = 28, 
            Layout_9 = 29, 
            Layout_9_120 = 30,
            Layout_11 = 31, 
            Layout_11J = 32, 
            Layout_13D = 33, 
            Layout_15_80 = 34, 
            Layout_15_80W = 35, 
            Layout_15_120 = 36,
            Layout_16 = 37, 
            Layout_17D = 38, 
            Layout_18D = 39, 
            Layout_18G = 40, 
            Layout_18_100 = 41, 
            Layout_19_32 = 42,
            Layout_21D = 43, 
            Layout_21G = 44, 
            Layout_21_32 = 45, 
            Layout_22 = 46, 
            Layout_22T = 47, 
            Layout_22_30 = 48,
            Layout_23_32 = 49, 
            Layout_23_80 = 50, 
            Layout_24 = 51, 
            Layout_24_60 = 52, 
            Layout_25D = 53, 
            Layout_27_32 = 54,
            Layout_27_3C = 55, 
            Layout_27_3CP = 56, 
            Layout_27_3P = 57, 
            Layout_27_3PY = 58, 
            Layout_27_3P_80 = 59, 
            Layout_27_6CM = 60,
            Layout_27_60 = 61, 
            Layout_28 = 62, 
            Layout_29_32 = 63, 
            Layout_30_3C = 64, 
            Layout_30_3P = 65, 
            Layout_30_3P_120 = 66,
            Layout_31 = 67, 
            Layout_31_32 = 68, 
            Layout_33 = 69, 
            Layout_33_3C = 70, 
            Layout_33_3C_2 = 71, 
            Layout_33_3PY = 72,
            Layout_33_60S = 73, 
            Layout_36_3CP = 74,
            Layout_40 = 75,
            Layout_48 = 76,
            Layout_48_120 = 77
        }

        #region Private Functions

        /// <summary>
        /// Each call builds a new dictionary from model string to layout. Dictionary.Add throws
        /// ArgumentException on a duplicate key, so each model string may appear only once. Keys
        /// use the default comparer, which is ordinal and case-sensitive, so a lookup must match
        /// the exact spelling.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateFentavoEMDeviceMappings()
        {
            IDictionary<string, EMLayout> mappings = new Dictionary<string, EMLayout>();

            // EM8 devices
            mappings.Add("EM8/XM1", EMLayout.Layout_1);
            mappings.Add("EM8/XM2", EMLayout.Layout_2);
            mappings.Add("EM8/XM2-14", EMLayout.Layout_2_14);
            mappings.Add("EM8/XM3", EMLayout.Layout_3);
            mappings.Add("EM8/XM3P", EMLayout.Layout_3P);
            mappings.Add("EM8/XM6", EMLayout.Layout_6);
            mappings.Add("EM40/XM33", EMLayout.Layout_33);
            mappings.Add("EM40/XM33-3PY", EMLayout.Layout_33_3PY);

            return mappings;
        }

        /// <summary>
        /// Each entry uses the same layout as its counterpart in GenerateFentavoEMDeviceMappings;
        /// for example, "EM8/ST1" and "EM8/XM1" both give Layout_1. There are no entries matching
        /// the XM2-14, XM3P or EM40 models, so those lookups fail against this dictionary.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateSTEMDeviceMappings()
        {
            IDictionary<string, EMLayout> mappings = new Dictionary<string, EMLayout>();

            // EM8 devices
            mappings.Add("EM8/ST1", EMLayout.Layout_1);
            mappings.Add("EM8/ST2", EMLayout.Layout_2);
            mappings.Add("EM8/ST3", EMLayout.Layout_3);
            mappings.Add("EM8/ST6", EMLayout.Layout_6);

            return mappings;
        }

        #endregion
    }
}
