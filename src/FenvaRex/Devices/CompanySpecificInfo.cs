/*
 * Builds a fixed table of per-OEM company details, such as contact text, default friendly names
 * for the four PDU models and numeric enterprise and family identifiers. The table is keyed by
 * short code strings. A static field fills it once, through a private factory, when the type is
 * first used. Each entry is an instance whose setters are private, so only this class assigns its
 * values; readers only look entries up.
 */
using System;
using System.Collections.Generic;
using FenvaRex.Firmware;

namespace FenvaRex.Devices
{
	/// <summary>
	/// One record of company contact text, default product names and identifier numbers, assigned
	/// only from inside this class.
	/// </summary>
	internal class CompanySpecificInfo
	{
		/// <summary>
		/// Gives every field a usable starting value, so a table entry only has to set what differs
		/// from these defaults.
		/// </summary>
		public CompanySpecificInfo()
		{
			// initialize the strings, so that we will have ""'s if no values are specified.
			CompanyName = "";
			CompanyEmail = "";
			CompanyPhone = "";
			CompanyUrl = "";
			DefaultFriendlyEM8 = "EM8 PDU";
			DefaultFriendlyEM40 = "EM40 PDU";
			DefaultFriendlyDM16 = "DM16 PDU";
			DefaultFriendlyDM48 = "DM48 PDU";
			// The two identifiers start at zero and ExtendedEnterpriseId stays null here; every
			// entry built in GenerateEMCompanyInfo assigns all three, so only an instance made by
			// hand keeps these values.
			EnterpriseId = 0;
			FamilyId = 0;
		}

		public String CompanyName { get; private set; }
		public String CompanyEmail { get; private set; }
		public String CompanyPhone { get; private set; }
		public String CompanyUrl { get; private set; }
		public String DefaultFriendlyEM8 { get; private set; }
		public String DefaultFriendlyEM40 { get; private set; }
		public String DefaultFriendlyDM16 { get; private set; }
		public String DefaultFriendlyDM48 { get; private set; }
		public UInt16 EnterpriseId { get; private set; }
		public UInt16 FamilyId { get; private set; }
        /// <summary>
        /// Holds EnterpriseId followed by FamilyId in every entry below; the "PVQ" entry appends
        /// three more values, giving five elements, so readers must not assume a length of two.
        /// </summary>
        public UInt16[] ExtendedEnterpriseId { get; private set; }

		/// <summary>
		/// Static readonly and built by a field initializer, so the dictionary is created once,
		/// before first use of the type; a key not in it makes the indexer throw
		/// KeyNotFoundException, which TryGetValue avoids.
		/// </summary>
		public static readonly Dictionary<String, CompanySpecificInfo> Companies = GenerateEMCompanyInfo();


		/// <summary>
		/// Creates one instance per company, sets its fields, and adds it under one or more keys;
		/// Dictionary.Add throws on a repeated key, so adding a key that is already present makes
		/// the type fail to initialize.
		/// </summary>
		private static Dictionary<String, CompanySpecificInfo> GenerateEMCompanyInfo()
		{
			Dictionary<String, CompanySpecificInfo> emInfo = new Dictionary<String, CompanySpecificInfo>();

			CompanySpecificInfo zalbezo = new CompanySpecificInfo();
			zalbezo.CompanyName = "Contoso Power";
			zalbezo.CompanyEmail = "support@contoso-power.example";
			zalbezo.CompanyPhone = "800.555.0100";
			zalbezo.CompanyUrl = "http://www.contoso-power.example";
			zalbezo.EnterpriseId = 21239;
			zalbezo.FamilyId = 0x0003;
            zalbezo.ExtendedEnterpriseId = new UInt16[] { 21239, 0x0003 };

			// The same instance goes in under two keys, "GM" and FirmwareList.DmOem, so both
			// lookups return one shared object; FirmwareList.DmOem must not equal any other key
			// added here.
			emInfo.Add( "GM", zalbezo );
			emInfo.Add( FirmwareList.DmOem, zalbezo );
			
			// Same name, URL and identifiers as the entry above, but with empty email and phone;
			// the explicit empty strings match the constructor defaults.
			CompanySpecificInfo zalbezoTelco = new CompanySpecificInfo();
			zalbezoTelco.CompanyName = "Contoso Power";
			zalbezoTelco.CompanyEmail = "";
			zalbezoTelco.CompanyPhone = "";
			zalbezoTelco.CompanyUrl = "http://www.contoso-power.example";
			zalbezoTelco.EnterpriseId = 21239;
			zalbezoTelco.FamilyId = 0x0003;
            zalbezoTelco.ExtendedEnterpriseId = new UInt16[] { 21239, 0x0003 };

			emInfo.Add( "GT", zalbezoTelco );

			CompanySpecificInfo cpi = new CompanySpecificInfo();
			cpi.CompanyName = "Fabrikam Enclosure Corp.";
			cpi.CompanyEmail = "techsupport@fabrikam.example";
			cpi.CompanyPhone = "800-555-0101";
			cpi.CompanyUrl = "http://www.fabrikam.example";
			// All four friendly names are overridden with one shared string; entries that skip
			// these lines keep the model names set in the constructor.
			cpi.DefaultFriendlyEM8 = "CPI IP PDU";
			cpi.DefaultFriendlyEM40 = "CPI IP PDU";
			cpi.DefaultFriendlyDM16 = "CPI IP PDU";
			cpi.DefaultFriendlyDM48 = "CPI IP PDU";
			cpi.EnterpriseId = 21360;
			cpi.FamilyId = 0x0003;
            cpi.ExtendedEnterpriseId = new UInt16[] { 21360, 0x0003 };

			emInfo.Add( "CPI", cpi );

			CompanySpecificInfo demo = new CompanySpecificInfo();
			demo.CompanyName = "Demo Company";
			demo.CompanyEmail = "support@democompany.com";
			demo.CompanyPhone = "800-555-1212";
			demo.CompanyUrl = "www.democompany.com";
			demo.EnterpriseId = 12345;
			demo.FamilyId = 0x0001;
            demo.ExtendedEnterpriseId = new UInt16[] { 12345, 0x0001 };

			emInfo.Add( "DM", demo );

			CompanySpecificInfo dps = new CompanySpecificInfo();
			// The name holds a numeric character reference as literal text; it is stored
			// undecoded, so any consumer that does not treat it as markup shows the reference
			// itself.
			dps.CompanyName = "Tailspin &#38; Cabling";
			dps.CompanyEmail = "support@tailspin.example";
			dps.CompanyPhone = "+44 (0) 1632 960100";
			dps.CompanyUrl = "http://www.tailspin.example";
			dps.EnterpriseId = 21239;
			dps.FamilyId = 0x0003;
            dps.ExtendedEnterpriseId = new UInt16[] { 21239, 0x0003 };

			emInfo.Add( "DPS", dps );

			CompanySpecificInfo raltatra = new CompanySpecificInfo();
			raltatra.CompanyName = "Woodgrove Cabinets";
			raltatra.CompanyEmail = "dataservice@woodgrove.example";
			raltatra.CompanyPhone = "555.555.0102";
			raltatra.CompanyUrl = "http://www.woodgrove.example";
			raltatra.EnterpriseId = 21239;
			raltatra.FamilyId = 0x0003;
            raltatra.ExtendedEnterpriseId = new UInt16[] { 21239, 0x0003 };

			emInfo.Add( "HM", raltatra );

			CompanySpecificInfo itw = new CompanySpecificInfo();
			itw.CompanyName = "Litware Sentinels";
			itw.CompanyEmail = "support@litware.example";
			itw.CompanyPhone = "555.555.0103";
			itw.CompanyUrl = "http://www.litware.example";
			itw.EnterpriseId = 17323;
			itw.FamilyId = 0x0003;
            itw.ExtendedEnterpriseId = new UInt16[] { 17323, 0x0003 };

			emInfo.Add( "IT", itw );

			CompanySpecificInfo ogds = new CompanySpecificInfo();
			ogds.CompanyName = "Proseware Labs";
			ogds.CompanyEmail = "support@proseware.example";
			ogds.CompanyPhone = "555-555-0104";
			ogds.CompanyUrl = "http://www.proseware.example";
			ogds.DefaultFriendlyEM8 = "SiteX EP";
			ogds.DefaultFriendlyEM40 = "SiteX EP";
			ogds.DefaultFriendlyDM16 = "SiteX EP";
			ogds.DefaultFriendlyDM48 = "SiteX EP";
			ogds.EnterpriseId = 29414;
			ogds.FamilyId = 0x0003;
            ogds.ExtendedEnterpriseId = new UInt16[] { 29414, 0x0003 };

			emInfo.Add( "OD", ogds );

			CompanySpecificInfo garbezo = new CompanySpecificInfo();
			garbezo.CompanyName = "Lucerne&#174;";
			garbezo.CompanyEmail = "support@lucerne.example";
			garbezo.CompanyPhone = "+33.1.00.00.01.05";
			garbezo.CompanyUrl = "http://www.lucerne.example";
			garbezo.EnterpriseId = 21239;
			garbezo.FamilyId = 0x0003;
            garbezo.ExtendedEnterpriseId = new UInt16[] { 21239, 0x0003 };

			emInfo.Add( "PG", garbezo );

			CompanySpecificInfo jalsarix = new CompanySpecificInfo();
			jalsarix.CompanyName = "Adatum Corp.";
			jalsarix.CompanyEmail = "tech@adatum.example";
			jalsarix.CompanyPhone = "1 800 555-0106/+1 555 555 0106";
			jalsarix.CompanyUrl = "http://www.adatum.example";
			jalsarix.DefaultFriendlyEM8 = "PM PDU";
			jalsarix.DefaultFriendlyEM40 = "PM PDU";
			jalsarix.DefaultFriendlyDM16 = "PM PDU";
			jalsarix.DefaultFriendlyDM48 = "PM PDU";
			jalsarix.EnterpriseId = 13742;
			jalsarix.FamilyId = 0x0003;
            jalsarix.ExtendedEnterpriseId = new UInt16[] { 13742, 0x0003 };

			emInfo.Add( "PM", jalsarix );

			CompanySpecificInfo sra = new CompanySpecificInfo();
			sra.CompanyName = "Wingtip Cabinetry";
			sra.CompanyEmail = "support@wingtip.example";
			sra.CompanyPhone = "+61 2 5550 0107";
			sra.CompanyUrl = "www.wingtip.example";
			sra.DefaultFriendlyEM8 = "Current Monitor";
			sra.DefaultFriendlyEM40 = "Current Monitor";
			sra.DefaultFriendlyDM16 = "Current Monitor";
			sra.DefaultFriendlyDM48 = "Current Monitor";
			sra.EnterpriseId = 32938;
			// This entry's family value differs from the 0x0003 used by most entries, and its
			// extended array repeats the same number.
			sra.FamilyId = 0x000D;
            sra.ExtendedEnterpriseId = new UInt16[] { 32938, 0x000D };

			emInfo.Add( "SRA", sra );

			CompanySpecificInfo dalneto = new CompanySpecificInfo();
			dalneto.CompanyName = "Trey Research";
			dalneto.CompanyEmail = "cs@treyresearch.example";
			dalneto.CompanyPhone = "800 555 0108";
			dalneto.CompanyUrl = "http://www.treyresearch.example";
			// Unlike most entries, the four friendly names here are not all the same: EM8 and EM40
			// get different names, and the two DM models share one.
			dalneto.DefaultFriendlyEM8 = "ValdeNix Networked POU";
			dalneto.DefaultFriendlyEM40 = "ValdeNix Networked POU POM";
			dalneto.DefaultFriendlyDM16 = "ValdeNix POU";
			dalneto.DefaultFriendlyDM48 = "ValdeNix POU";
			dalneto.EnterpriseId = 19536;
			dalneto.FamilyId = 0x0009;
            // The first two elements match EnterpriseId and FamilyId, and three more values
            // follow, giving five in total.
            dalneto.ExtendedEnterpriseId = new UInt16[] { 19536, 0x0009, 0x0004, 0x0002, 0x0003 };

			emInfo.Add( "PVQ", dalneto );

			CompanySpecificInfo quavavan = new CompanySpecificInfo();
			quavavan.CompanyName = "Humongous Wiring";
			quavavan.CompanyEmail = "";
			quavavan.CompanyPhone = "(800) 555-0109";
			quavavan.CompanyUrl = "http://www.humongous.example";
			quavavan.DefaultFriendlyEM8 = "RMON PDU";
			quavavan.DefaultFriendlyEM40 = "RMON PDU";
			// The EM models and the DM models get different names here, so a reader has to pick
			// the name by model.
			quavavan.DefaultFriendlyDM16 = "RMON POU";
			quavavan.DefaultFriendlyDM48 = "RMON POU";
			quavavan.EnterpriseId = 26450;
			quavavan.FamilyId = 0x0003;
            quavavan.ExtendedEnterpriseId = new UInt16[] { 26450, 0x0003 };

			emInfo.Add( "RM", quavavan );

			CompanySpecificInfo fentavo = new CompanySpecificInfo();
			fentavo.CompanyName = "Blue Yonder Cabling";
			fentavo.CompanyEmail = "ts@blueyonder.example";
			fentavo.CompanyPhone = "1-800-555-0110";
			fentavo.CompanyUrl = "http://www.blueyonder.example";
			fentavo.DefaultFriendlyEM8 = "XM Series";
			fentavo.DefaultFriendlyEM40 = "XM Series";
			fentavo.DefaultFriendlyDM16 = "XM Series";
			fentavo.DefaultFriendlyDM48 = "XM Series";
			fentavo.EnterpriseId = 21239;
			fentavo.FamilyId = 0x0003;
            fentavo.ExtendedEnterpriseId = new UInt16[] { 21239, 0x0003 };

			// One instance is added under both "XM" and "BSO", so the two keys share the same
			// object.
			emInfo.Add( "XM", fentavo );
			emInfo.Add( "BSO", fentavo );

			CompanySpecificInfo ste = new CompanySpecificInfo();
			ste.CompanyName = "Southridge Monitors LTD";
			ste.CompanyEmail = "sales@southridge.example"; 
			ste.CompanyPhone = "555-0111";
			ste.CompanyUrl = "http://www.southridge.example"; 
			ste.DefaultFriendlyEM8 = "ST Monitor PDU";
			ste.DefaultFriendlyEM40 = "ST Monitor PDU";
			ste.DefaultFriendlyDM16 = "ST Monitor PDU";
			ste.DefaultFriendlyDM48 = "ST Monitor PDU";
			ste.EnterpriseId = 39281;
			ste.FamilyId = 0x0003;
            ste.ExtendedEnterpriseId = new UInt16[] { 39281, 0x0003 };

			emInfo.Add( "ST", ste );


			// The finished table is returned once, to become the value of the Companies field.
			return emInfo;
		}
	}
}
