using System;
using System.Collections.Generic;
using System.Linq;
using DorteVel;

namespace FenvaRex.Devices.Xml
{
    /// <summary>
    /// Holds one sensor's attributes, multi-valued fields, outlets and relays. The four collections
    /// are created once in the constructor, and after that only their contents change.
    /// </summary>
    internal class Sensor : IIndexable<int>
    {
        public struct DeviceValue
        {
            //these are defined by the sensor xml
            public string NiceName { get;set; }
            public string KeyValue { get;set; }
            public double Max { get; set; }
            public double Min { get; set; }
            public double Value { get; set; }

            //Indication of which units we expect this value to be in
            public int Type { get; set; }
            public int Index { get; set; }
        }

        public struct AttributeValue
        {
            //these are defined by the sensor xml
            public string NiceName { get; set; }
            public string KeyValue { get; set; }
            public string Value { get; set; }

            public override string ToString() { return string.Format("K:{0} N:{1} V:{2}", KeyValue, NiceName, Value); }
        }


        /// <summary>
        /// Available starts true and Type starts empty, so a sensor built with no further setup
        /// counts as present.
        /// </summary>
        public Sensor(string name= "", string id="",int index=0)
        {
            Fields = new Dictionary<string, List<DeviceValue>>();
            Attributes = new Dictionary<string, AttributeValue>();
            Outlets = new IndexedList<int, Outlet>();
            Relays = new IndexedList<int, Relay>();
            Name = name;
            Id = id;
            Type = "";
            Index = index;
            Available = true;
        }

        public string Name { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
        public int Index { get; set; }

        public bool Available { get; set; }

        public Dictionary<string, List<DeviceValue>> Fields { get; private set; }
        public Dictionary<string, AttributeValue> Attributes { get; private set; }
        public IndexedList<int, Outlet> Outlets { get; private set; }
        public IndexedList<int, Relay> Relays { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}) A:{2} F:{3} O:{4} R:{5}", this.Name, this.Type, Attributes.Count, Fields.Count, Outlets.Count, Relays.Count);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a repeated key, so each attribute key may be
        /// added only once per sensor. The display name falls back to the key itself when no nice
        /// name is known.
        /// </summary>
        public void AddAttribute(string key, string value)
        {
            var attribute = new AttributeValue
            {
                KeyValue = key,
                Value = value,
                NiceName = GDevice.Factory.NiceNamesDictionary.ContainsKey(key) ? GDevice.Factory.NiceNamesDictionary[key] : key
            };
            Attributes.Add(key, attribute); //These shouldn't be dupes
        }

        /// <summary>
        /// Index is set from Fields.Count, which is the number of distinct keys so far, not the
        /// number of values. With keys "a", "a", "b" added in turn, the values get indexes 0, 1 and
        /// 1.
        /// </summary>
        public void AddField(string key, double min, double max, double value)
        {
            var attr = new DeviceValue
            {
                KeyValue = key,
                NiceName = GDevice.Factory.NiceNamesDictionary.ContainsKey(key) ? GDevice.Factory.NiceNamesDictionary[key] : key,
                Min = min,
                Max = max,
                Value = value,
                Index = Fields.Count
            };
            // An empty key is dropped silently. A null key passes this test and then makes
            // ContainsKey throw ArgumentNullException.
            if (attr.KeyValue != string.Empty)
            {
                if (!Fields.ContainsKey(attr.KeyValue))
                            Fields.Add(attr.KeyValue, new List<DeviceValue>()); //This key value hasn't been added yet
                // Values under one key keep the order they were added in.
                Fields[attr.KeyValue].Add(attr); 
            }
        }
        public void AddField(string key, string name,double min, double max, double value, int index)
        {
            var attr = new DeviceValue
            {
                KeyValue = key,
                NiceName = name,
                Min = min,
                Max = max,
                Value = value,
                Index = index
            };
            if (attr.KeyValue != string.Empty)
            {
                if (!Fields.ContainsKey(attr.KeyValue))
                    Fields.Add(attr.KeyValue, new List<DeviceValue>()); //This key value hasn't been added yet

                Fields[attr.KeyValue].Add(attr); 
            }
        }

        /// <summary>
        /// Populates the Attributes list with all of the known/required values - no need to duplicate this code everywhere! PC-122
        /// </summary>
        public void AddStandardAttributes(string serNbr, string name, string type, bool available, int index, string version = null, string oem = null, string numMainCts = null, string numAuxCts = null)
        {
            // Adds id, name, type, available and index on every call. Calling this twice, or after
            // adding any of those keys by hand, throws on the duplicate key.
            AddAttribute("id", serNbr);                         //Use "id" to match the XML format
            AddAttribute("name", name);                           
            AddAttribute("type", type);
            if (version != null)  //we can't get the version info from the "digi" sensors
                AddAttribute("version", version);
            if (oem != null) //we can't get the oem name from the "digi" sensors
                AddAttribute("oem", oem);
            if (numMainCts != null) //we can't get the main current channel count from the "digi" sensors
                AddAttribute("num-main-cts", numMainCts);
            if (numAuxCts != null) //we can't get the aux current channel count from the "digi" sensors
                AddAttribute("num-aux-cts", numAuxCts);

            // The value is written as "1" or "0", never as "True" or "False".
            AddAttribute("available", Convert.ToInt16(available, CultureSettings.Culture).ToString()); //1, 0
            AddAttribute("index", index.ToString());
        }

        public void AddOutlet(int number, string name, Outlet.OutletState status, Outlet.OutletState feedback, Outlet.OutletState pending, int poaDelay)
        {
            var outlet = new Outlet
            {
                Num = number,
                Name = name,
                Status = status,
                Feedback = feedback,
                Pending = pending,
                RebootDelay = 0, //"not implemented in xml"
                RebootDuration = 0, //"not implemented in xml"
                PoaState = Outlet.POAState.Last, //"not implemented in xml"
                PoaDelay = poaDelay
            };
            if (!Outlets.Contains(outlet))
                Outlets.Add(outlet);
        }

        public void AddRelay(int number, string name, Relay.RelayState status)
        {
            var relay = new Relay
            {
                Num = number,
                Name = name,
                Status = status
            };
            if (!Relays.Contains(relay))
                Relays.Add(relay);
        }
    }
}
