using System.Collections.Generic;

namespace FenvaRex.Devices.Xml
{
	/// <summary>
	/// Extensions which pertain directly to attributes used in XML parsing of sensor data.
	/// </summary>
	internal static class XmlExtensions
	{
		#region Dictionary Wrappers
		/// <summary>
		/// Tacks on a dictionary enhancement, which safely stores XML data as it is being assembled.
		/// </summary>
		/// <param name="dict">The collection to write to (or edit if the key already exists).</param>
		/// <param name="key">The key to modify or insert.</param>
		/// <param name="newValue">The value to mutate (or set to)</param>
		[System.Diagnostics.DebuggerStepThrough]
		public static void AddOrSetValue(
			this IDictionary<string, Sensor.AttributeValue> dict,
			string key,
			string newValue)
		{
			// An existing entry keeps its nice name and only its value changes. A new entry takes
			// the factory nice name, or the key if there is none.
			if (dict.ContainsKey(key))
			{
				//Setter method, requires key to be present.
				dict.SetValue(key, newValue);
			}
			else
			{
				var attribute = new Sensor.AttributeValue
				                {
				                	KeyValue = key,
				                	NiceName = (GDevice.Factory.NiceNamesDictionary.ContainsKey(key)) 
												? GDevice.Factory.NiceNamesDictionary[key] 
												: key,
									Value = newValue
				                };
				dict.Add(key, attribute);
			}
		}

		/// <summary>
		/// Sets the parameter's value.
		/// </summary>
		/// <param name="dict">Dictionary.</param>
		/// <param name="key">Key.</param>
		/// <param name="newValue">New value.</param>
		[System.Diagnostics.DebuggerStepThrough]
		public static void SetValue(
			this IDictionary<string, Sensor.AttributeValue> dict, 
			string key, 
			string newValue)
		{
			// A missing key throws KeyNotFoundException. AddOrSetValue checks for the key before
			// calling this.
			if (dict.ContainsKey(key))
			{
				var att = dict[key];
				att.Value = newValue;
				// Writing the entry back keeps the change even when AttributeValue is a value
				// type.
				dict[key] = att;
			}
			else throw new KeyNotFoundException(string.Format("Unknown key: '{0}'.", key));
		}
		#endregion Dictionary Wrappers
	}
}
