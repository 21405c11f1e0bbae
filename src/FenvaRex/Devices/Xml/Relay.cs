using System;
using System.Collections.Generic;
using DorteVel;

namespace FenvaRex.Devices.Xml
{
	/// <summary>
	/// An object which contains information about a relay
	/// </summary>
	internal class Relay : IIndexable<int>
	{
		/// <summary>
		/// An enumeration representing the state of the relay, either energized or de-energized.
		/// </summary>
		public enum RelayState
		{
			/// <summary>
			/// The relay is energized
			/// </summary>
			Energized,
			/// <summary>
			/// The relay is de-energized
			/// </summary>
			Deenergized
		}

		public enum RelayMode
		{
			Control,
			Latching
		}

		public enum RelayHold
		{
			Released,
			Forced
		}

		/// <summary>
		/// Creates a new instance of a relay
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		public Relay()
		{
			// These defaults remain for any attribute missing from the XML.
			Num = 0;
			Name = "";
			Status = RelayState.Deenergized;
			Mode = RelayMode.Control;
			Hold = RelayHold.Released;
			EnergizedName = "Energized";
			DeenergizedName = "De-energized";
		}
		/// <summary>
		/// Chooses the label prefix used in GetComparableValues.
		/// </summary>
		public bool UseFriendlyForComparable { get; set; }
		/// <summary>
		/// Gets or sets the index of the relay
		/// </summary>
		public int Num { get; set; }
		/// <summary>
		/// Gets or sets the name of the relay
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Gets or sets the relay's status
		/// </summary>
		public RelayState Status { get; set; }
		/// <summary>
		/// Gets or sets the relay's mode or operation
		/// </summary>
		public RelayMode Mode { get; set; }
		/// <summary>
		/// Gets or sets the relay's hold setting
		/// </summary>
		public RelayHold Hold { get; set; }
		/// <summary>
		/// Gets or sets the name shown when the relay is energized
		/// </summary>
		public string EnergizedName { get; set; }
		/// <summary>
		/// Gets or sets the name shown when the relay is de-energized
		/// </summary>
		public string DeenergizedName { get; set; }

		/// <summary>
		/// Returns a dictionary of values representing the relay
		/// </summary>
		/// <returns>Dictionary representing the relay.</returns>
		[System.Diagnostics.DebuggerStepThrough]
		public Dictionary<string, Sensor.AttributeValue> GetComparableValues()
		{
			var returnValue = new Dictionary<string, Sensor.AttributeValue>();
			// With UseFriendlyForComparable and Name "Door", labels read "Door Status". Without
			// it, Num 2 gives "Relay 2 Status".
			string preText = UseFriendlyForComparable ? Name : string.Format("Relay {0}", Num);
			Sensor.AttributeValue temporaryValue;

			temporaryValue = new Sensor.AttributeValue();
			temporaryValue.KeyValue = "num";
			// The number entry keeps a fixed label either way.
			temporaryValue.NiceName = "Relay Number";
			temporaryValue.Value = Convert.ToString(Num, CultureSettings.Culture);
			returnValue.Add(temporaryValue.KeyValue, temporaryValue);

			temporaryValue = new Sensor.AttributeValue();
			temporaryValue.KeyValue = "name";
			temporaryValue.NiceName = string.Format("{0} Name", preText);
			temporaryValue.Value = Name;
			returnValue.Add(temporaryValue.KeyValue, temporaryValue);

			temporaryValue = new Sensor.AttributeValue();
			temporaryValue.KeyValue = "status";
			temporaryValue.NiceName = string.Format("{0} Status", preText);
			// Status is stored as the enum name, for example "Deenergized", not the
			// DeenergizedName text.
			temporaryValue.Value = Status.ToString();
			returnValue.Add(temporaryValue.KeyValue, temporaryValue);

			temporaryValue = new Sensor.AttributeValue();
			temporaryValue.KeyValue = "mode";
			temporaryValue.NiceName = string.Format("{0} Mode", preText);
			temporaryValue.Value = Mode.ToString();
			returnValue.Add(temporaryValue.KeyValue, temporaryValue);

			temporaryValue = new Sensor.AttributeValue();
			temporaryValue.KeyValue = "hold";
			temporaryValue.NiceName = string.Format("{0} Hold", preText);
			temporaryValue.Value = Hold.ToString();
			returnValue.Add(temporaryValue.KeyValue, temporaryValue);

			temporaryValue = new Sensor.AttributeValue();
			temporaryValue.KeyValue = "energized-name";
			temporaryValue.NiceName = string.Format("{0} Energized Name", preText);
			temporaryValue.Value = EnergizedName;
			returnValue.Add(temporaryValue.KeyValue, temporaryValue);

			temporaryValue = new Sensor.AttributeValue();
			temporaryValue.KeyValue = "deenergized-name";
			temporaryValue.NiceName = string.Format("{0} De-energized Name", preText);
			temporaryValue.Value = DeenergizedName;
			returnValue.Add(temporaryValue.KeyValue, temporaryValue);

			return returnValue;
		}

		/// <summary>
		/// Gets index of a relay
		/// </summary>
		public int Index
		{
			// The index is the num read from the XML, so it matches the key used when relays are
			// sorted and inserted.
			get { return Num; }
		}
	}
}
