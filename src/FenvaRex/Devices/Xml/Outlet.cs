/*
 * Holds one outlet's readings (current, energy, power, status), its switching delays, its power-on
 * action and its calibration gains, and flattens them into display-ready attribute records. The
 * constructor gives every property a default, and readers then overwrite what they know, as
 * Sensor.AddOutlet does with number, name, states and POA delay. GetComparableValues turns the
 * current values into a fresh dictionary of Sensor.AttributeValue keyed by short key strings. Each
 * display name is prefixed by either the outlet's Name or its number. Index exposes Num so the
 * outlet can sit in an IndexedList keyed by int.
 */
using System;
using System.Collections.Generic;
using DorteVel;

namespace FenvaRex.Devices.Xml
{
    [Serializable]
    internal class Outlet : IIndexable<int>
    {
        /// <summary>
        /// Status, Feedback and Pending all use this enum, and GetComparableValues writes them with
        /// ToString(), so the attribute value is the member name, such as "Delay".
        /// </summary>
        public enum OutletState { On, Off, Delay }

        /// <summary>
        /// Members carry explicit values, so casting an int to POAState gives a named member only
        /// for 52, 50 or 49; any other number gives an unnamed value that the switch in
        /// GetComparableValues does not match.
        /// </summary>
        public enum POAState { Last = 52, On = 50, Off = 49 }

        /// <summary>
        /// Chooses the prefix of every display name built by GetComparableValues: false uses
        /// "Outlet {Num}", true uses Name.
        /// </summary>
        public bool UseFriendlyForComparable { get; set; }
        public int Num { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public double Amps { get; set; }
        public double KWh { get; set; }
        public int Watts { get; set; }
        public OutletState Status { get; set; }
        public OutletState Feedback { get; set; }
        public OutletState Pending { get; set; }
        public int PowerOnDelay { get; set; }
        public int PowerDownDelay { get; set; }
        public int RebootDelay { get; set; }
        public int RebootDuration { get; set; }
        public string Group { get; set; }
        public POAState PoaState { get; set; }
        public int PoaDelay { get; set; }
        /// <summary>
        /// All six gain properties default to -1 in the constructor and are written with the F4
        /// format, so a gain left at its default shows as "-1.0000".
        /// </summary>
        public double VoltsRmsGain { get; set; }
        public double VoltsInstGain { get; set; }
        public double Amps60HzGain { get; set; }
        public double Amps50HzGain { get; set; }
        public double Power60HzGain { get; set; }
        public double Power50HzGain { get; set; }


        /// <summary>
        /// Strings start empty rather than null, so the name, url and group attributes carry null
        /// only if a caller assigns it.
        /// </summary>
        public Outlet()
        {
            UseFriendlyForComparable = false;
            Num = 0;
            Name = "";
            Url = "";
            Amps = 0;
            KWh = 0;
            Watts = 0;
            Status = OutletState.Off;
            Feedback = OutletState.Off;
            Pending = OutletState.Off;
            PowerOnDelay = 0;
            PowerDownDelay = 0;
            RebootDelay = 0;
            RebootDuration = 0;
            Group = "";
            // Last is the default power-on action; Sensor.AddOutlet also sets it explicitly.
            PoaState = POAState.Last;
            PoaDelay = 0;
            VoltsRmsGain = -1;
            VoltsInstGain = -1;
            Amps60HzGain = -1;
            Amps50HzGain = -1;
            Power60HzGain = -1;
            Power50HzGain = -1;
        }

        /// <summary>
        /// Builds a new dictionary on each call, and AttributeValue is a struct, so callers may
        /// change the result without touching the outlet. Every key is a distinct literal, so all
        /// 22 Add calls succeed and the result always has 22 entries; a new attribute that reused
        /// an existing key would make Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, Sensor.AttributeValue> GetComparableValues()
        {
            var retVal = new Dictionary<string, Sensor.AttributeValue>();

            // Example: with the flag false and Num 3, the prefix is "Outlet 3", giving names like
            // "Outlet 3 Amps"; with the flag true and Name "Pump", it gives "Pump Amps". If the
            // flag is true and Name is empty, every name starts with a space, as in " Amps".
            var outletName = UseFriendlyForComparable ? Name : String.Format("Outlet {0}", Num);

            var numAttr = new Sensor.AttributeValue
                              {
                                  KeyValue = "num",
                                  NiceName = "Outlet Number",
                                  Value = Convert.ToString(Num, CultureSettings.Culture)
                              };
            retVal.Add(numAttr.KeyValue, numAttr);

            var nameAttr = new Sensor.AttributeValue
                               {
                                   KeyValue = "name",
                                   NiceName = String.Format("{0} Name", outletName),
                                   Value = Name
                               };
            retVal.Add(nameAttr.KeyValue, nameAttr);
      
            var urlAttr = new Sensor.AttributeValue
                              {
                                  KeyValue = "url",
                                  NiceName = String.Format("{0} Url", outletName),
                                  Value = Url
                              };
            retVal.Add(urlAttr.KeyValue, urlAttr);

            var ampsAttr = new Sensor.AttributeValue
                              {
                                  KeyValue = "amps",
                                  NiceName = String.Format("{0} Amps", outletName),
                                  Value = Convert.ToString(Amps, CultureSettings.Culture)
                              };
            retVal.Add(ampsAttr.KeyValue, ampsAttr);

            // A lookup by key needs "kwatthrs", not the kWh shown in the display name.
            var kwhAttr = new Sensor.AttributeValue
                              {
                                  KeyValue = "kwatthrs",
                                  NiceName = String.Format("{0} kWh", outletName),
                                  Value = Convert.ToString(KWh, CultureSettings.Culture)
                              };
            retVal.Add(kwhAttr.KeyValue, kwhAttr);

            var wattsAttr = new Sensor.AttributeValue
                              {
                                  KeyValue = "watts",
                                  NiceName = String.Format("{0} Watts", outletName),
                                  Value = Convert.ToString(Watts, CultureSettings.Culture)
                              };
            retVal.Add(wattsAttr.KeyValue, wattsAttr);
        
            var status = new Sensor.AttributeValue
                              {
                                  KeyValue = "status",
                                  NiceName = String.Format("{0} Status", outletName),
                                  Value = Status.ToString()
                              };
            retVal.Add(status.KeyValue, status);

            var feedback = new Sensor.AttributeValue
            {
                KeyValue = "feedback",
                NiceName = String.Format("{0} Feedback", outletName),
                Value = Feedback.ToString()
            };
            retVal.Add(feedback.KeyValue, feedback);

            var pending = new Sensor.AttributeValue
            {
                KeyValue = "pending",
                NiceName = String.Format("{0} Pending", outletName),
                Value = Pending.ToString()
            };
            retVal.Add(pending.KeyValue, pending);

            // PowerOnDelay is stored under the key "power-up-delay" and shown as "Power-On Delay",
            // so the key and the property names differ.
            var powerOnDelay = new Sensor.AttributeValue
                                  {
                                      KeyValue = "power-up-delay",
                                      NiceName = String.Format("{0} Power-On Delay", outletName),
                                      Value = Convert.ToString(PowerOnDelay, CultureSettings.Culture)
                                  };
            retVal.Add(powerOnDelay.KeyValue, powerOnDelay);

            var powerOffDelay = new Sensor.AttributeValue
            {
                KeyValue = "power-down-delay",
                NiceName = String.Format("{0} Power-Off Delay", outletName),
                Value = Convert.ToString(PowerDownDelay)
            };
            retVal.Add(powerOffDelay.KeyValue, powerOffDelay);

            var rebootDelay = new Sensor.AttributeValue
                                  {
                                      KeyValue = "reboot-delay",
                                      NiceName = String.Format("{0} Reboot Delay", outletName),
                                      Value = Convert.ToString(RebootDelay, CultureSettings.Culture)
                                  };
            retVal.Add(rebootDelay.KeyValue, rebootDelay);

            var rebootDuration = new Sensor.AttributeValue
                                  {
                                      KeyValue = "reboot-duration",
                                      NiceName = String.Format("{0} Reboot Duration", outletName),
                                      Value = Convert.ToString(RebootDuration, CultureSettings.Culture)
                                  };
            retVal.Add(rebootDuration.KeyValue, rebootDuration);

            var group = new Sensor.AttributeValue
                            {
                                KeyValue = "group",
                                NiceName = String.Format("{0} Group", outletName),
                                Value = Group
                            };
            retVal.Add(group.KeyValue, group);

            // Built step by step because its value comes from the switch below rather than from a
            // single expression.
            var poaAction = new Sensor.AttributeValue();
            poaAction.KeyValue = "poa-action";
            poaAction.NiceName = String.Format("{0} Power-On Action", outletName);
            // Maps each named POAState to its member name by hand. A value outside the three
            // members matches no case, so Value stays null and the entry is still added.
            switch (PoaState)
            {
                case POAState.Last:
                    poaAction.Value = "Last";
                    break;
                case POAState.Off:
                    poaAction.Value = "Off";
                    break;
                case POAState.On:
                    poaAction.Value = "On";
                    break;
            }
            retVal.Add(poaAction.KeyValue, poaAction);

            var poaDelay = new Sensor.AttributeValue
                               {
                                   KeyValue = "poa-delay",
                                   NiceName = String.Format("{0} Power-On Action Delay", outletName),
                                   Value = Convert.ToString(PoaDelay, CultureSettings.Culture)
                               };
            retVal.Add(poaDelay.KeyValue, poaDelay);

            // F4 fixes four decimal places, so a gain of 1.2 is written as "1.2000" and 1.23456 as
            // "1.2346". These keys are mixed case, and the dictionary uses the default
            // case-sensitive comparer, so lookups must match the case exactly.
            var gainVoltsRms = new Sensor.AttributeValue
                                   {
                                       KeyValue = "Volts-RMS-Gain",
                                       NiceName = String.Format("{0} Volts RMS Gain", outletName),
                                       Value = VoltsRmsGain.ToString("F4")
                                   };
            retVal.Add(gainVoltsRms.KeyValue, gainVoltsRms);

            var gainVoltsInst = new Sensor.AttributeValue
                                    {
                                        KeyValue = "Volts-Inst-Gain",
                                        NiceName = String.Format("{0} Volts Instantaneous Gain", outletName),
                                        Value = VoltsInstGain.ToString("F4")
                                    };
            retVal.Add(gainVoltsInst.KeyValue, gainVoltsInst);

            var gainAmps60Hz = new Sensor.AttributeValue
                                   {
                                       KeyValue = "Amps-60Hz-Gain",
                                       NiceName = String.Format("{0} Amps 60Hz Gain", outletName),
                                       Value = Amps60HzGain.ToString("F4")
                                   };
            retVal.Add(gainAmps60Hz.KeyValue, gainAmps60Hz);

            var gainAmps50Hz = new Sensor.AttributeValue
                                   {
                                       KeyValue = "Amps-50Hz-Gain",
                                       NiceName = String.Format("{0} Amps 50Hz Gain", outletName),
                                       Value = Amps50HzGain.ToString("F4")
                                   };
            retVal.Add(gainAmps50Hz.KeyValue, gainAmps50Hz);

            var gainPower60Hz = new Sensor.AttributeValue
                                    {
                                        KeyValue = "Pwr-60Hz-Gain",
                                        NiceName = String.Format("{0} Power 60Hz Gain", outletName),
                                        Value = Power60HzGain.ToString("F4")
                                    };
            retVal.Add(gainPower60Hz.KeyValue, gainPower60Hz);

            var gainPower50Hz = new Sensor.AttributeValue
                                    {
                                        KeyValue = "Pwr-50Hz-Gain",
                                        NiceName = String.Format("{0} Power 50Hz Gain", outletName),
                                        Value = Power50HzGain.ToString("F4")
                                    };
            retVal.Add(gainPower50Hz.KeyValue, gainPower50Hz);


            return retVal;
        }

        /// <summary>
        /// Returns Num as the index that IIndexable&lt;int&gt; requires; changing Num after the
        /// outlet is stored changes the index it reports.
        /// </summary>
        public int Index
        {
            get { return Num; }
        }
    }
}
