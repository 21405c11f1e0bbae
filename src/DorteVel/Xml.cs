using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace DorteVel
{
	internal static class Xml {
		/// <summary>
		/// Every reader shares one settings object. Its handler throws on the first validation
		/// error or warning, which stops the read at that point.
		/// </summary>
		private static readonly XmlReaderSettings ValidatorSettings = ConfigureXmlValidatorSettings();

		/// <summary>
		/// Handler for Validation Errors
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		private static void ValidationError(object sender, ValidationEventArgs arguments) {
			// Line and position are copied from the schema exception so callers can report where
			// the file failed.
			throw new XmlException(string.Format("Validation error at:"), arguments.Exception, arguments.Exception.LineNumber, arguments.Exception.LinePosition);
		}

		/// <summary>
		/// Configure the XmlValidatorSettings to be used for validating all XML.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		private static XmlReaderSettings ConfigureXmlValidatorSettings() {
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ValidationType = ValidationType.Schema;
			// Closing the reader also closes the file it opened.
			settings.CloseInput = true;
			settings.IgnoreWhitespace = true;
			settings.IgnoreComments = true;
			settings.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema | XmlSchemaValidationFlags.ProcessSchemaLocation | XmlSchemaValidationFlags.ReportValidationWarnings;
			settings.ValidationEventHandler += new ValidationEventHandler(ValidationError);

			return settings;
		}

		/// <summary>
		/// Deserialize an object from the specified XML file.
		/// </summary>
		/// <typeparam name="T">Type of object to deserialize to.</typeparam>
		/// <param name="fileName">Full or relative name of the file</param>
		/// <param name="directory">Directory in which filename resides</param>
		/// <returns>Object of the requested type representing the supplied XML file.</returns>
		[System.Diagnostics.DebuggerStepThrough()]
		public static T DeserializeXmlFile<T>(String fileName, String directory) {
			XmlReader reader = null;
			String currentDir = Environment.CurrentDirectory;

			if (fileName == null) {
				throw new ArgumentNullException("fileName", "Null fileName passed to DeserializeXMLFile.");
			}
			if (directory == null) {
				directory = "";
			}
			// Environment.CurrentDirectory is process-wide. It changes only for a non-empty
			// directory that exists, and the finally block restores it even when reading throws.
			// The directory is made absolute first, so the combined path below still names the file.
			if ((directory != "") && Directory.Exists(directory)) {
				directory = Path.GetFullPath(directory);
				Environment.CurrentDirectory = directory;
			}
			try {
				reader = CreateXmlValidatingReader(Path.Combine(directory, fileName));
				XmlSerializer serializer = new XmlSerializer(typeof(T));
				return (T)serializer.Deserialize(reader);
			} catch (Exception e) {
				// The default exception doesn't tell us what file was invalid; we'll fix that and rethrow
				// by default this seems to occur in an Inner exception
				if (e.InnerException != null && e.InnerException.GetType() == typeof(XmlException)) {
					XmlException orig = (XmlException)e.InnerException;
					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					sb.AppendFormat("Validation error in {0} at line {1}, position {2}: ", fileName, orig.LineNumber, orig.LinePosition);
					if (orig.InnerException != null) {
						sb.Append(orig.InnerException.Message);
					} else {
						sb.Append(orig.Message);
					}
					throw new XmlException(sb.ToString(), orig);
				} else {
					throw;
				}
			} finally {
				// The reader is still null if creating it threw.
				if (reader != null) {
					reader.Close();
				}
				Environment.CurrentDirectory = currentDir;
			}
		}

		/// <summary>
		/// Create a new schema-validating XmlReader for the specified file.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public static XmlReader CreateXmlValidatingReader(String fileName) {
			// The base URI is left to the reader, which takes it from fileName; a second one here
			// that differs as a string makes Create throw.
			XmlParserContext context = new XmlParserContext(null, null, "", "", "", "", "", "", System.Xml.XmlSpace.Default);
			try {
				return XmlReader.Create(fileName, ValidatorSettings, context);
			} catch (FileNotFoundException e) {
				// Rethrown with the file or directory name in the message, keeping the original as
				// the inner exception.
				throw new FileNotFoundException(string.Format("File '{0}' does not exist.", e.FileName), e.FileName, e);
			} catch (DirectoryNotFoundException e) {
				throw new DirectoryNotFoundException(string.Format("Directory '{0}' does not exist.", Path.GetDirectoryName(fileName)), e);
			}
		}

		/// <summary>
		/// Simple extension to process a simple textOnly Element read by an XmlReader.  Returns
		/// the text value of the current element, then advances the reader to the next element.
		/// </summary>
		public static string HandleTextOnlyElement(this XmlReader reader) {
			string retval;

			// Expects the reader on the element's start tag. An empty element has no text node and
			// throws. After the text, the reader is left on the next node, normally the element's
			// end tag.
			if (reader.Read() && (reader.NodeType == XmlNodeType.Text)) {
				retval = reader.Value;
				if (retval.Length < 1) {
					throw new FormatException("textOnly element text value too short");
				}
				reader.Read();
			} else {
				throw new FormatException("textOnly element contains no text");
			}
			return retval;
		}
	}
}
