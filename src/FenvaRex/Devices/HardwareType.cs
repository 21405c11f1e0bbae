/*
 * Keeps a fixed set of device hardware types, each built once in the static constructor with a
 * display name and the console ID strings that identify it. The constructor registers every new
 * instance in two shared static collections, a list of types and a dictionary from console ID to
 * type. GetHardwareTypeFromConsoleId then resolves a console ID through that dictionary, falling
 * back to Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvaRex.Devices
{
    class HardwareType  //the hardware type of a device.
    {
        public const string OwlName    = "Owl";
        public const string DigiName   = "Digi";
        public const string EMName     = "EM";
        public const string BlackBirdName = "BlackBird";
        public const string QuetzalName = "Quetzal";
        public const string UnknownName = "Unknown";

        /// <summary>
        /// Used only to reject a second type with the same name.
        /// </summary>
        private static readonly List<HardwareType> HwTypes;
        /// <summary>
        /// Each console ID maps to exactly one type, because the constructor refuses duplicates.
        /// </summary>
        protected static readonly Dictionary<string, HardwareType> ConsoleIdMappings;

        public string HwType { get; private set; }

        public static readonly HardwareType Unknown;
        public static readonly HardwareType Owl;
        public static readonly HardwareType Digi;
        public static readonly HardwareType EM;
        public static readonly HardwareType BlackBird;
        public static readonly HardwareType Quetzal;

        public override string ToString()
        {
            return HwType;
        }

        /// <summary>
        /// An unregistered ID such as "xyz" yields Unknown rather than throwing, but a null ID
        /// throws from the dictionary lookup.
        /// </summary>
        public static HardwareType GetHardwareTypeFromConsoleId(string consoleId)
        {
            if (!ConsoleIdMappings.ContainsKey(consoleId))
            {
                return Unknown;
            }

            return ConsoleIdMappings[consoleId];
        }

        /// <summary>
        /// Registers itself while being built, and throws FenvaRexException on a repeated name or
        /// console ID.
        /// </summary>
        protected HardwareType(string hwType, string[] consoleIDs)
        {
            var existingHwType = HwTypes.FirstOrDefault(a => a.HwType == hwType);
            if (existingHwType != null)
            {
                throw new FenvaRexException(String.Format("Hardware Type {0} is already registered", existingHwType.HwType));
            }

            HwType = hwType;
            HwTypes.Add(this);

            foreach (var consoleId in consoleIDs)
            {
                if (ConsoleIdMappings.ContainsKey(consoleId))
                {
                    throw new FenvaRexException(String.Format("Console ID {0} already registered to hardware type {1}",
                        consoleId, ConsoleIdMappings[consoleId]));
                }

                ConsoleIdMappings.Add(consoleId, this);
            }
        }

        static HardwareType()
        {
            // Both collections must exist before the first instance below, since the constructor
            // writes to them.
            HwTypes = new List<HardwareType>();
            ConsoleIdMappings = new Dictionary<string, HardwareType>();

            Unknown    = new HardwareType(UnknownName, new string[] { "unk" });
            Owl        = new HardwareType(OwlName,     new string[] { "chh" });
            Digi       = new HardwareType(DigiName,    new string[] { "wxg" });
            EM         = new HardwareType(EMName,      new string[] { "emx", "em2" });
            BlackBird  = new HardwareType(BlackBirdName,    new string[] { "bb1", "bb015", "bb100" });
            Quetzal    = new HardwareType(QuetzalName, new string[] { "qtz" });
        }
    }
}
