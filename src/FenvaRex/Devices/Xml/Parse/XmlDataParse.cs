using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using FenvaRex.Devices.Xml;
using DorteVel;

namespace FenvaRex.Devices.Xml.Parse
{
	/// <summary>
	/// Module used to perform parsing on XML data
	/// </summary>
	internal static class XmlDataParse
	{
		/// <summary>
		/// Parses the raw XML data and loads it into a device library
		/// </summary>
		/// <param name="xmlData">The XML data</param>
		/// <returns>An indexed list of GDevices parsed</returns>
		public static IndexedList<int, Sensor> Parse(Stream xmlData)
		{
			// Only top-level "server" elements are read; anything else is skipped with its
			// contents. The reader is closed, but the stream stays with the caller, since
			// CloseInput defaults to false.
			IndexedList<int, Sensor> sensors = new IndexedList<int, Sensor>();

			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;
			XmlReader reader = XmlReader.Create(xmlData, settings);
			try
			{
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.Name)
						{
							case "server":
								HandleServer(reader, sensors);
								break;
							default:
								reader.ReadToEndElement(reader.Name);
								break;
						}
					}
				}
			}
			catch (XmlException ex)
			{
				// Only XmlException gets the data.xml prefix. The FormatException for a second
				// server block and list insert errors pass through unwrapped.
				throw new XmlException(string.Format("Error in data.xml: {0}", ex.Message), ex);
			}
			finally
			{
				reader.Close();
			}

			return sensors;
		}

		/// <summary>
		/// Handles the server element
		/// </summary>
		/// <param name="reader">The XmlReader object</param>
		/// <param name="sensors">The device library to fill with devices.</param>
		private static void HandleServer(XmlReader reader, IndexedList<int, Sensor> sensors)
		{
			// Server sets these properties directly
			Sensor device = new Sensor("Server Information", "-1", -1);

			// Handle the attributes
			while (reader.MoveToNextAttribute())
			{
				// When an attribute repeats on the server element, the first value is kept. The
				// nice name falls back to the raw attribute name.
				if (!device.Attributes.ContainsKey(reader.Name))
				{
					Sensor.AttributeValue value = new Sensor.AttributeValue
					                              	{
					                              		KeyValue = reader.Name, 
					                              		Value = reader.Value, 
					                              		NiceName = GDevice.Factory.NiceNamesDictionary.ContainsKey(reader.Name)
					                              		           	? GDevice.Factory.NiceNamesDictionary[reader.Name]
					                              		           	: reader.Name
					                              	};
					device.Attributes.Add(reader.Name, value);
				}
			}

			// Check to make sure we haven't already added the server block
			if (sensors.Contains(-1))
			{
				// The server entry is kept under index -1, and sensors[-1] below relies on there
				// being exactly one.
				throw new FormatException("Multiple server blocks in XML");
			}
			else
			{
				sensors.Add(device);
			}

			// Handle child nodes
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					switch (reader.Name)
					{
						case "devices":
							HandleDevices(reader, sensors);
							break;
						case "outlets":
							// Outlets and relays directly under server belong to the server entry,
							// not to any device.
							HandleOutlets(reader, sensors[-1].Outlets);
							break;
						case "relays":
							HandleRelays(reader, sensors[-1].Relays);
							break;
						default:
							reader.ReadToEndElement(reader.Name);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Handles the devices element
		/// </summary>
		/// <param name="reader">The XmlReader object</param>
		/// <param name="sensors">A collection of normally connected devices</param>
		private static void HandleDevices(XmlReader reader, IList<Sensor> sensors)
		{
			// Stops at the first node that is not an element start, such as the closing devices
			// tag.
			while (reader.Read() && reader.NodeType == XmlNodeType.Element)
			{
				switch (reader.Name)
				{
					case "device":
						HandleDevice(reader, sensors);
						break;
					default:
						reader.ReadToEndElement(reader.Name);
						break;
				}
			}
		}

		/// <summary>
		/// Handles a series of outlets
		/// </summary>
		/// <param name="reader">The XmlReader object must be on an outlets element</param>
		/// <param name="outlets">The list containing outlets</param>
		/// <exception cref="XmlException"> can be thrown if an index is not specified on an outlet</exception>
		private static void HandleOutlets(XmlReader reader, IList<Outlet> outlets)
		{
			// Outlets are sorted by num and then inserted at num - 1, so on an empty list the
			// numbers must run from 1 with no gap. For example, 1,2,3 land at 0,1,2, but 1,3 makes
			// Insert at index 2 on a list of one throw ArgumentOutOfRangeException. A repeated num
			// throws ArgumentException from the dictionary.
			SortedDictionary<int, Outlet> tempOutlets = new SortedDictionary<int, Outlet>();
			tempOutlets.Clear();
			while (reader.Read() && reader.NodeType == XmlNodeType.Element && reader.Name == "outlet")
			{
				// -1 marks num as unset. An outlet without num stops the whole parse and reports
				// its line.
				Outlet currentOutlet = new Outlet { Num = -1 };
				HandleOutletAttributes(reader, currentOutlet);
				if (currentOutlet.Num == -1)
				{
					int lineNumber = ((IXmlLineInfo)reader).LineNumber;
					throw new XmlException(string.Format("Missing outlet index at line {0}", lineNumber));
				}

				tempOutlets.Add(currentOutlet.Num, currentOutlet);
			}
			foreach (KeyValuePair<int, Outlet> pair in tempOutlets)
			{
				outlets.Insert(pair.Key - 1, pair.Value);
			}
		}

		/// <summary>
		/// Handles a series of relays
		/// </summary>
		/// <param name="reader">The XmlReader object must already be on a relays element</param>
		/// <param name="relays">The list containing inputs</param>
		/// <exception cref="XmlException"> can be thrown if an index is not specified on a relay</exception>
		private static void HandleRelays(XmlReader reader, IList<Relay> relays)
		{
			// Relays follow the same num ordering and numbering rules as outlets.
			SortedDictionary<int, Relay> tempRelays = new SortedDictionary<int, Relay>();
			tempRelays.Clear();
			while (reader.Read() && reader.NodeType == XmlNodeType.Element && reader.Name == "relay")
			{
				Relay currentRelay = new Relay { Num = -1 };
				HandleRelayAttributes(reader, currentRelay);
				if (currentRelay.Num == -1)
				{
					int lineNumber = ((IXmlLineInfo)reader).LineNumber;
					throw new XmlException(string.Format("Missing relay index at line {0}", lineNumber));
				}

				tempRelays.Add(currentRelay.Num, currentRelay);
			}
			foreach (KeyValuePair<int, Relay> pair in tempRelays)
			{
				relays.Insert(pair.Key - 1, pair.Value);
			}
		}

		/// <summary>
		/// Handles a device and determines whether or not it's available
		/// </summary>
		/// <param name="reader">The XmlReader object must be on a device element</param>
		/// <param name="sensors">The list containing devices, the device will be added to the list if it is available</param>
		private static void HandleDevice(XmlReader reader, IList<Sensor> sensors)
		{
			// An unavailable device is skipped whole, including its fields, outlets and relays.
			Sensor device = new Sensor(string.Empty, string.Empty, 0);
			HandleDeviceAttributes(reader, device);
			if (device.Available)
			{
				while (reader.Read() && reader.NodeType == XmlNodeType.Element)
				{
					switch (reader.Name)
					{
						case "field":
							HandleField(reader, device);
							break;
						case "outlets":
							HandleOutlets(reader, device.Outlets);
							break;
						case "relays":
							HandleRelays(reader, device.Relays);
							break;
						default:
							reader.ReadToEndElement(reader.Name);
							break;
					}
				}
				sensors.Add(device);
			}
			else reader.ReadToEndElement(reader.Name);
		}

		/// <summary>
		/// Handles the attributes of a device
		/// </summary>
		/// <param name="reader">The XmlReader object must currently be on a device element</param>
		/// <param name="device">The Sensor object to update</param>
		/// <exception cref="XmlException">Could be thrown if an attribute was malformed</exception>
		private static void HandleDeviceAttributes(XmlReader reader, Sensor device)
		{
			while (reader.MoveToNextAttribute())
			{
				Sensor.AttributeValue currentAttribute = new Sensor.AttributeValue { KeyValue = reader.Name, Value = reader.Value };
				if (GDevice.Factory.NiceNamesDictionary.ContainsKey(reader.Name))
				{
					currentAttribute.NiceName = GDevice.Factory.NiceNamesDictionary[reader.Name];
				}

				#region Check and if necessary fix the assignment of the attribute name and value.

				// If the value is "not present" then we need to set the attribute value to a zero string so it matches future comparisons
				if (reader.Value == "not present" || reader.Value == string.Empty)
				{
					// Only the stored attribute gets "00". The Sensor properties below still
					// receive the raw text, so "not present" in "index" or "available" fails
					// conversion and becomes an XmlException.
					currentAttribute.Value = "00";
				}
				else
				{
					currentAttribute.Value = reader.Value;
				}

				// Wrap the code which assigns/converts the property value since these sometimes fail with bad data (when coming from a weak or ill-defined server)
				try
				{
					switch (reader.Name)
					{
						case "name":
							device.Name = reader.Value;
							break;
						case "id":
							device.Id = reader.Value;
							break;
						case "type":
							device.Type = reader.Value;
							break;
						case "index":
							device.Index = Convert.ToInt32(reader.Value);
							break;
						case "available":
							// "0" gives false and any other integer gives true. Non-numeric text
							// throws.
							device.Available = Convert.ToBoolean(Convert.ToInt32(reader.Value));
							break;
						case "PicVerA":
						case "PicVerB":
							// The value is never empty here because empty text became "00", so
							// index 0 exists. For example, "V1.2" is stored as "1.2".
							if (currentAttribute.Value[0] == 'V')
							{
								currentAttribute.Value = currentAttribute.Value.Substring(1, currentAttribute.Value.Length - 1);
							}
							break;
					}
				}
					#endregion Check and if necessary fix the assignment of the attribute name and value.

				catch (FormatException ex)
				{
					int iLine = ((IXmlLineInfo)reader).LineNumber;
					int iPos = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, iLine, iPos), ex);
				}
				catch (OverflowException ex)
				{
					int iLine = ((IXmlLineInfo)reader).LineNumber;
					int iPos = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, iLine, iPos), ex);
				}
				// A repeated attribute on a device is an error, whereas on the server element the
				// first one wins.
				if (!device.Attributes.ContainsKey(currentAttribute.KeyValue))
				{
					device.Attributes.Add(currentAttribute.KeyValue, currentAttribute);
				}
				else
				{
					int iLine = ((IXmlLineInfo)reader).LineNumber;
					int iPos = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(
						string.Format("Error at line {0} position {1}:\nDuplicate entries for attribute '{2}'.", iLine, iPos, currentAttribute.KeyValue));
				}
			}
			// Returns the reader to the element, so the next Read moves into its children.
			reader.MoveToElement();
		}

		/// <summary>
		/// Handles the attributes of an outlet
		/// </summary>
		/// <param name="reader">The XmlReader object</param>
		/// <param name="outlet">The Outlet object to update</param>
		private static void HandleOutletAttributes(XmlReader reader, Outlet outlet)
		{
			while (reader.MoveToNextAttribute())
			{
				// Wrap the code which assigns/converts the property value since these sometimes fail with bad data (when coming from a weak or ill-defined server)
				try
				{
					switch (reader.Name)
					{
						case "num":
							// Numbers are parsed with CultureSettings.Culture, so the decimal
							// separator follows that culture, not the machine's.
							outlet.Num = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "name":
							outlet.Name = reader.Value;
							break;
                        case "url":
                            outlet.Url = reader.Value;
                            break;
						case "amps":
							outlet.Amps = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						case "kwatthrs":
							outlet.KWh = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						case "watts":
							outlet.Watts = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "status":
							// Only an exact "On" gives On. Anything else, including "on", is Off.
							outlet.Status = (reader.Value == "On") ? Outlet.OutletState.On : Outlet.OutletState.Off;
							break;
						case "feedback":
							outlet.Feedback = (reader.Value == "On") ? Outlet.OutletState.On : Outlet.OutletState.Off;
							break;
						case "pending":
							outlet.Pending = (reader.Value == "On") ? Outlet.OutletState.On : Outlet.OutletState.Off;
							break;
						case "power-up-delay":
							outlet.PowerOnDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "power-down-delay":
							outlet.PowerDownDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "reboot-delay":
							outlet.RebootDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "reboot-duration":
							outlet.RebootDuration = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "group":
							// Group names are stored upper case, so "a" and "A" count as the same
							// group.
							outlet.Group = reader.Value.ToUpper();
							break;
						case "poa-action":
							switch (reader.Value)
							{
								case "Last":
									outlet.PoaState = Outlet.POAState.Last;
									break;
								case "On":
									outlet.PoaState = Outlet.POAState.On;
									break;
								case "Off":
									outlet.PoaState = Outlet.POAState.Off;
									break;
								default:
									// An unknown poa-action falls back to Last.
									outlet.PoaState = Outlet.POAState.Last;
									break;
							}
							break;
						case "poa-delay":
							outlet.PoaDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "Volts-RMS-Gain":
							outlet.VoltsRmsGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						case "Volts-Inst-Gain":
							outlet.VoltsInstGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						case "Amps-60Hz-Gain":
							outlet.Amps60HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						case "Amps-50Hz-Gain":
							outlet.Amps50HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						case "Pwr-60Hz-Gain":
							outlet.Power60HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						case "Pwr-50Hz-Gain":
							outlet.Power50HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
					}
				}

				#region Error handling
				catch (FormatException ex)
				{
					int iLine = ((IXmlLineInfo)reader).LineNumber;
					int iPos = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, iLine, iPos), ex);
				}
				catch (OverflowException ex)
				{
					int iLine = ((IXmlLineInfo)reader).LineNumber;
					int iPos = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, iLine, iPos), ex);
				}
				#endregion
			}
		}

		/// <summary>
		/// Handles the attributes of a relay
		/// </summary>
		/// <param name="reader">The XmlReader object</param>
		/// <param name="relay">The Relay object to update</param>
		private static void HandleRelayAttributes(XmlReader reader, Relay relay)
		{
			while (reader.MoveToNextAttribute())
			{
				// Wrap the code which assigns/converts the property value since these sometimes fail with bad data (when coming from a weak or ill-defined server)
				try
				{
					switch (reader.Name)
					{
						case "num":
							relay.Num = Convert.ToInt32(reader.Value, CultureSettings.Culture);
							break;
						case "name":
							relay.Name = reader.Value;
							break;
						case "status":
							// Only "1" is energized; any other text is de-energized.
							relay.Status = (reader.Value == "1") ? Relay.RelayState.Energized : Relay.RelayState.Deenergized;
							break;
						case "mode":
							switch (reader.Value)
							{
								case "Control":
									relay.Mode = Relay.RelayMode.Control;
									break;
								case "Latching":
									relay.Mode = Relay.RelayMode.Latching;
									break;
								default:
									// Unknown mode text falls back to Control, and unknown hold
									// text below falls back to Released.
									relay.Mode = Relay.RelayMode.Control;
									break;
							}
							break;
						case "hold":
							switch (reader.Value)
							{
								case "Released":
									relay.Hold = Relay.RelayHold.Released;
									break;
								case "Forced":
									relay.Hold = Relay.RelayHold.Forced;
									break;
								default:
									relay.Hold = Relay.RelayHold.Released;
									break;
							}
							break;
						case "energized-name":
							relay.EnergizedName = reader.Value;
							break;
						case "deenergized-name":
							relay.DeenergizedName = reader.Value;
							break;
					}
				}

				#region Error handling
				catch (FormatException ex)
				{
					int iLine = ((IXmlLineInfo)reader).LineNumber;
					int iPos = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, iLine, iPos), ex);
				}
				catch (OverflowException ex)
				{
					int iLine = ((IXmlLineInfo)reader).LineNumber;
					int iPos = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, iLine, iPos), ex);
				}
				#endregion
			}
		}

		/// <summary>
		/// Handles a field element on a device
		/// </summary>
		/// <param name="reader">The XmlReader which is currently on a "field" element</param>
		/// <param name="device">The Sensor which encompasses the current device</param>
		private static void HandleField(XmlReader reader, Sensor device)
		{
			// A field whose number cannot be parsed stores 0 for it instead of failing the parse.
			Sensor.DeviceValue value;
			value = new Sensor.DeviceValue();
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "key":
						value.KeyValue = reader.Value;
						break;
					case "value":
						try
						{
							value.Value = Convert.ToDouble(reader.Value, CultureSettings.Culture);
						}
						catch (FormatException)
						{
							value.Value = 0;
						}
						break;
					case "min":
						try
						{
							value.Min = Convert.ToDouble(reader.Value, CultureSettings.Culture);
						}
						catch (FormatException)
						{
							value.Min = 0;
						}
						break;
					case "max":
						try
						{
							value.Max = Convert.ToDouble(reader.Value, CultureSettings.Culture);
						}
						catch (FormatException)
						{
							value.Max = 0;
						}
						break;
					case "niceName":
						value.NiceName = reader.Value;
						value.NiceName = value.NiceName.Trim();
						break;
					case "type":
						try
						{
							value.Type = Convert.ToInt32(reader.Value, CultureSettings.Culture);
						}
						catch (FormatException)
						{
							value.Type = 0;
						}
						break;
				}
			}
			// Fields without a key are dropped. Fields sharing a key collect in one list in
			// document order.
			if (!string.IsNullOrEmpty(value.KeyValue))
			{
				if (!device.Fields.ContainsKey(value.KeyValue))
				{
					device.Fields.Add(value.KeyValue, new List<Sensor.DeviceValue>());
				}
				device.Fields[value.KeyValue].Add(value);
			}
		}
	}
}
