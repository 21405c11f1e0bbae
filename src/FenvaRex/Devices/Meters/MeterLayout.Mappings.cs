/*
 * Builds fixed lookup tables that turn a two-part device code, a group such as DM16, DM48, EM8 or
 * EM40, then a slash and a model code, into an EMLayout value. Each builder creates a new
 * Dictionary, fills it with Add calls and returns it behind IDictionary. The builders share no
 * state and can be called in any order. Many keys may resolve to the same layout, so a table can
 * be searched from code to layout but not the other way round.
 */
using System.Collections;
using System.Collections.Generic;

namespace FenvaRex.Devices.Meters {
internal partial class MeterLayout {
    //
    // Wiring Configurations
    //
    private static IDictionary<string, EMLayout> GenerateDMDeviceMappings() {
    // The default string comparer is ordinal and case-sensitive, so a lookup must match the key
    // exactly, slash and suffix included. Add throws ArgumentException when a key is already
    // present, so a repeated key would make this whole build throw.
    var device = new Dictionary<string, EMLayout>();
        
        // DM16 keys carry model numbers 1 to 16, and DM48 keys carry 13 to 48 further down.
        device.Add("DM16/GDM1", EMLayout.Layout_1);
        device.Add("DM16/GDM1-120", EMLayout.Layout_1_120);
        device.Add("DM16/GDM1R", EMLayout.Layout_1R);
        device.Add("DM16/GDM2", EMLayout.Layout_2);
        device.Add("DM16/GDM2-14", EMLayout.Layout_2_14);
        device.Add("DM16/GDM2P", EMLayout.Layout_2P);
        device.Add("DM16/GDM2R", EMLayout.Layout_2R);
        device.Add("DM16/GDM3", EMLayout.Layout_3);
        device.Add("DM16/GDM3-AB", EMLayout.Layout_3_AB);
        device.Add("DM16/GDM3-NE", EMLayout.Layout_3NE);
        device.Add("DM16/GDM3P", EMLayout.Layout_3P);
        device.Add("DM16/GDM3P-120", EMLayout.Layout_3P_120);
        device.Add("DM16/GDM4", EMLayout.Layout_4);
        device.Add("DM16/GDM4P-120", EMLayout.Layout_4P_120);
        device.Add("DM16/GDM5", EMLayout.Layout_5);
        device.Add("DM16/GDM5-AB", EMLayout.Layout_5_AB);
        device.Add("DM16/GDM6", EMLayout.Layout_6);
        device.Add("DM16/GDM6-3CP", EMLayout.Layout_6_3CP);
        device.Add("DM16/GDM7-15", EMLayout.Layout_7_15);
        // A bare 8 resolves to the G variant, and so do bare 18 and 21, while the D codes at the
        // end of the table map to Layout_8D, Layout_18D and Layout_21D.
        device.Add("DM16/GDM8", EMLayout.Layout_8G); 
        device.Add("DM16/GDM9", EMLayout.Layout_9); 
        device.Add("DM16/GDM9-120", EMLayout.Layout_9_120); 
        device.Add("DM16/GDM11", EMLayout.Layout_11);
        device.Add("DM16/GDM11-J", EMLayout.Layout_11J);
        device.Add("DM16/GDM15-80", EMLayout.Layout_15_80);
        device.Add("DM16/GDM15-80W", EMLayout.Layout_15_80W);
        device.Add("DM16/GDM15-120", EMLayout.Layout_15_120);
        device.Add("DM16/GDM16", EMLayout.Layout_16);
        // The FACTORY code reuses the plain code's layout, so both "DM16/GDM16" and
        // "DM16/GDM16-FACTORY" return Layout_16.
        device.Add("DM16/GDM16-FACTORY", EMLayout.Layout_16);
        device.Add("DM48/GDM18", EMLayout.Layout_18G);
        device.Add("DM48/GDM18-100", EMLayout.Layout_18_100);
        device.Add("DM48/GDM21", EMLayout.Layout_21G);
        device.Add("DM48/GDM21-32", EMLayout.Layout_21_32);
        device.Add("DM48/GDM22", EMLayout.Layout_22);
        device.Add("DM48/GDM22-30", EMLayout.Layout_22_30);
        device.Add("DM48/GDM23-32", EMLayout.Layout_23_32);
        device.Add("DM48/GDM23-80", EMLayout.Layout_23_80);
        device.Add("DM48/GDM24", EMLayout.Layout_24);
        device.Add("DM48/GDM24-60", EMLayout.Layout_24_60);
        device.Add("DM48/GDM27-32", EMLayout.Layout_27_32);
        device.Add("DM48/GDM27-3C", EMLayout.Layout_27_3C);
        device.Add("DM48/GDM27-3CP", EMLayout.Layout_27_3CP);
        device.Add("DM48/GDM27-3P", EMLayout.Layout_27_3P);
        device.Add("DM48/GDM27-3PY", EMLayout.Layout_27_3PY);
        device.Add("DM48/GDM27-3P-80", EMLayout.Layout_27_3P_80);
        device.Add("DM48/GDM27-6CM", EMLayout.Layout_27_6CM);
        
        // The suffix changes the layout here: "-60" picks Layout_27_60, while "-3P-80" a few lines
        // up picks Layout_27_3P_80.
        device.Add("DM48/GDM27-60", EMLayout.Layout_27_60);
        device.Add("DM48/GDM28", EMLayout.Layout_28);
        device.Add("DM48/GDM29-32", EMLayout.Layout_29_32);
        device.Add("DM48/GDM30-3C", EMLayout.Layout_30_3C);
        device.Add("DM48/GDM30-3P", EMLayout.Layout_30_3P);
        // A code ending in "-80" resolves to the _120 layout here. The Zalbezo and ZalbezoTech
        // tables repeat this for their 30-3P-80 codes.
        device.Add("DM48/GDM30-3P-80", EMLayout.Layout_30_3P_120);
        device.Add("DM48/GDM31", EMLayout.Layout_31);
        device.Add("DM48/GDM33", EMLayout.Layout_33);
        device.Add("DM48/GDM33-3C", EMLayout.Layout_33_3C);
        device.Add("DM48/GDM33-3C-2", EMLayout.Layout_33_3C_2);
        device.Add("DM48/GDM33-3PY", EMLayout.Layout_33_3PY);
        device.Add("DM48/GDM33-60S", EMLayout.Layout_33_60S);
        device.Add("DM48/GDM36-3CP", EMLayout.Layout_36_3CP);
        device.Add("DM48/GDM48", EMLayout.Layout_48);
        device.Add("DM48/GDM48-FACTORY", EMLayout.Layout_48);
        
        // These DM16 and DM48 entries sit after the DM48 block, but position in the list has no
        // effect on a lookup by key.
        device.Add("DM16/GDM4-120", EMLayout.Layout_4_120);
        device.Add("DM16/GDM4P", EMLayout.Layout_4P);
        device.Add("DM16/GDM5-120", EMLayout.Layout_5_120);
        device.Add("DM16/GDM7D", EMLayout.Layout_7D);
        device.Add("DM16/GDM8D", EMLayout.Layout_8D);
        device.Add("DM48/GDM13D", EMLayout.Layout_13D);
        device.Add("DM48/GDM17D", EMLayout.Layout_17D);
        device.Add("DM48/GDM18D", EMLayout.Layout_18D);
        device.Add("DM48/GDM21D", EMLayout.Layout_21D);
        device.Add("DM48/GDM25D", EMLayout.Layout_25D);
        
        
        
        // A new instance is returned on every call, so changes a caller makes to one result never
        // reach a later call.
        return device;
    }
    
    /// <summary>
    /// Builds the Zalbezo table, whose models use the "GM" prefix under the EM8 and EM40 groups.
    /// Across these tables, EM8 keys resolve to layouts numbered 8 or lower and EM40 keys to 9 or
    /// higher.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateZalbezoEMDeviceMappings() {
        // Besides the codes the DM table also has, this table adds GM3P-80, GM3P-80-5 and
        // GM7-3P4C.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/GM1", EMLayout.Layout_1);
        device.Add("EM8/GM1-120", EMLayout.Layout_1_120);
        device.Add("EM8/GM1R", EMLayout.Layout_1R);
        device.Add("EM8/GM2", EMLayout.Layout_2);
        device.Add("EM8/GM2-14", EMLayout.Layout_2_14);
        device.Add("EM8/GM2P", EMLayout.Layout_2P);
        device.Add("EM8/GM2R", EMLayout.Layout_2R);
        device.Add("EM8/GM3", EMLayout.Layout_3);
        device.Add("EM8/GM3-AB", EMLayout.Layout_3_AB);
        device.Add("EM8/GM3-NE", EMLayout.Layout_3NE);
        device.Add("EM8/GM3P", EMLayout.Layout_3P);
        // Three codes, "-80", "-80-5" and "-120", share one layout, so Layout_3P_120 appears here
        // three times as a value.
        device.Add("EM8/GM3P-80", EMLayout.Layout_3P_120);
        device.Add("EM8/GM3P-80-5", EMLayout.Layout_3P_120);
        device.Add("EM8/GM3P-120", EMLayout.Layout_3P_120);
        device.Add("EM8/GM4", EMLayout.Layout_4);
        device.Add("EM8/GM4-120", EMLayout.Layout_4_120);
        device.Add("EM8/GM4P", EMLayout.Layout_4P);
        device.Add("EM8/GM4P-120", EMLayout.Layout_4P_120);
        device.Add("EM8/GM5", EMLayout.Layout_5);
        device.Add("EM8/GM5-120", EMLayout.Layout_5_120);
        device.Add("EM8/GM5-AB", EMLayout.Layout_5_AB);
        device.Add("EM8/GM6", EMLayout.Layout_6);
        device.Add("EM8/GM6-3CP", EMLayout.Layout_6_3CP);
        device.Add("EM8/GM7D", EMLayout.Layout_7D);
        device.Add("EM8/GM7-15", EMLayout.Layout_7_15);
        // Among these tables, only this one and the ZalbezoTech table use Layout_7_3P4C.
        device.Add("EM8/GM7-3P4C", EMLayout.Layout_7_3P4C);
        device.Add("EM8/GM8", EMLayout.Layout_8G);
        device.Add("EM8/GM8D", EMLayout.Layout_8D);
        // The EM40 group starts at model 9. Layout_9 is the same value the DM16 table gives
        // "DM16/GDM9".
        device.Add("EM40/GM9", EMLayout.Layout_9);
        device.Add("EM40/GM9-120", EMLayout.Layout_9_120);
        device.Add("EM40/GM11", EMLayout.Layout_11);
        device.Add("EM40/GM11-J", EMLayout.Layout_11J);
        device.Add("EM40/GM13D", EMLayout.Layout_13D);
        device.Add("EM40/GM15-80", EMLayout.Layout_15_80);
        device.Add("EM40/GM15-80W", EMLayout.Layout_15_80W);
        device.Add("EM40/GM15-120", EMLayout.Layout_15_120);
        device.Add("EM40/GM17D", EMLayout.Layout_17D);
        device.Add("EM40/GM18", EMLayout.Layout_18G);
        device.Add("EM40/GM18-100", EMLayout.Layout_18_100);
        device.Add("EM40/GM18D", EMLayout.Layout_18D);
        device.Add("EM40/GM21", EMLayout.Layout_21G);
        device.Add("EM40/GM21D", EMLayout.Layout_21D);
        device.Add("EM40/GM21-32", EMLayout.Layout_21_32);
        device.Add("EM40/GM22", EMLayout.Layout_22);
        device.Add("EM40/GM22-30", EMLayout.Layout_22_30);
        device.Add("EM40/GM23-80", EMLayout.Layout_23_80);
        device.Add("EM40/GM24", EMLayout.Layout_24);
        device.Add("EM40/GM24-60", EMLayout.Layout_24_60);
        device.Add("EM40/GM25D", EMLayout.Layout_25D);
        device.Add("EM40/GM27-32", EMLayout.Layout_27_32);
        device.Add("EM40/GM27-3C", EMLayout.Layout_27_3C);
        device.Add("EM40/GM27-3CP", EMLayout.Layout_27_3CP);
        device.Add("EM40/GM27-3P", EMLayout.Layout_27_3P);
        device.Add("EM40/GM27-3PY", EMLayout.Layout_27_3PY);
        device.Add("EM40/GM27-6CM", EMLayout.Layout_27_6CM);
        // Unlike the 3P-80 codes in the EM8 group, this "-80" code keeps its own Layout_27_3P_80.
        device.Add("EM40/GM27-3P-80", EMLayout.Layout_27_3P_80);
        device.Add("EM40/GM27-60", EMLayout.Layout_27_60);
        device.Add("EM40/GM28", EMLayout.Layout_28);
        device.Add("EM40/GM29-32", EMLayout.Layout_29_32);
        device.Add("EM40/GM30-3C", EMLayout.Layout_30_3C);
        device.Add("EM40/GM30-3P", EMLayout.Layout_30_3P);
        device.Add("EM40/GM30-3P-80", EMLayout.Layout_30_3P_120);
        device.Add("EM40/GM31", EMLayout.Layout_31);
        device.Add("EM40/GM33", EMLayout.Layout_33);
        device.Add("EM40/GM33-3C", EMLayout.Layout_33_3C);
        device.Add("EM40/GM33-3C-2", EMLayout.Layout_33_3C_2);
        device.Add("EM40/GM33-3PY", EMLayout.Layout_33_3PY);
        device.Add("EM40/GM33-60S", EMLayout.Layout_33_60S);
        device.Add("EM40/GM36-3CP", EMLayout.Layout_36_3CP);
        // The highest EM40 code resolves to Layout_40, where the DM48 table ends with Layout_48.
        device.Add("EM40/GM40", EMLayout.Layout_40);
        
        
        return device;
    }
    
    /// <summary>
    /// Builds the Solleno table. It is a small subset using the same layout values as the Zalbezo
    /// entries with matching numbers.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateSollenoEMDeviceMappings() {
        // Each key uses the "CPI" model prefix, so none of its keys occurs in the Zalbezo table.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/CPI1", EMLayout.Layout_1);
        device.Add("EM8/CPI2", EMLayout.Layout_2);
        device.Add("EM8/CPI3", EMLayout.Layout_3);
        device.Add("EM8/CPI6", EMLayout.Layout_6);
        // As in the other tables, the bare 8 code resolves to Layout_8G.
        device.Add("EM8/CPI8", EMLayout.Layout_8G);
        device.Add("EM40/CPI15-80", EMLayout.Layout_15_80);
        device.Add("EM40/CPI15-120", EMLayout.Layout_15_120);
        device.Add("EM40/CPI22", EMLayout.Layout_22);
        
        return device;
    }
    
    /// <summary>
    /// Holds one key per group, each resolving to the highest layout of that group: Layout_8G for
    /// EM8 and Layout_40 for EM40.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateDemoEMDeviceMappings() {
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/DM8", EMLayout.Layout_8G);
        device.Add("EM40/DM40", EMLayout.Layout_40);
        
        return device;
    }
    
    /// <summary>
    /// Builds the ZalbezoTech table. It follows the Zalbezo table entry for entry, with "GT" in
    /// place of "GM". Each table is a separate Dictionary, so a key that also appears in another
    /// table does not clash.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateZalbezoTechEMDeviceMappings() {
        // Its EM8 part ends with GT8 and GT8D, and its EM40 part starts at GT9.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/GT1", EMLayout.Layout_1);
        device.Add("EM8/GT1-120", EMLayout.Layout_1_120);
        device.Add("EM8/GT1R", EMLayout.Layout_1R);
        device.Add("EM8/GT2", EMLayout.Layout_2);
        device.Add("EM8/GT2-14", EMLayout.Layout_2_14);
        device.Add("EM8/GT2R", EMLayout.Layout_2R);
        device.Add("EM8/GT3", EMLayout.Layout_3);
        device.Add("EM8/GT3-AB", EMLayout.Layout_3_AB);
        device.Add("EM8/GT3-NE", EMLayout.Layout_3NE);
        device.Add("EM8/GT3P", EMLayout.Layout_3P);
        // As in the Zalbezo table, "-80", "-80-5" and "-120" all resolve to Layout_3P_120.
        device.Add("EM8/GT3P-80", EMLayout.Layout_3P_120);
        device.Add("EM8/GT3P-80-5", EMLayout.Layout_3P_120);
        device.Add("EM8/GT3P-120", EMLayout.Layout_3P_120);
        device.Add("EM8/GT4", EMLayout.Layout_4);
        device.Add("EM8/GT4-120", EMLayout.Layout_4_120);
        device.Add("EM8/GT4P", EMLayout.Layout_4P);
        device.Add("EM8/GT4P-120", EMLayout.Layout_4P_120);
        device.Add("EM8/GT5", EMLayout.Layout_5);
        device.Add("EM8/GT5-120", EMLayout.Layout_5_120);
        device.Add("EM8/GT5-AB", EMLayout.Layout_5_AB);
        device.Add("EM8/GT6", EMLayout.Layout_6);
        device.Add("EM8/GT6-3CP", EMLayout.Layout_6_3CP);
        device.Add("EM8/GT7D", EMLayout.Layout_7D);
        // GT7D resolves to Layout_7D and GT7-15 to Layout_7_15, so the suffix alone picks the
        // layout.
        device.Add("EM8/GT7-15", EMLayout.Layout_7_15);
        device.Add("EM8/GT7-3P4C", EMLayout.Layout_7_3P4C);
        device.Add("EM8/GT8", EMLayout.Layout_8G);
        device.Add("EM8/GT8D", EMLayout.Layout_8D);
        // The EM40 codes run from GT9 up to GT40, the last entry.
        device.Add("EM40/GT9", EMLayout.Layout_9);
        device.Add("EM40/GT9-120", EMLayout.Layout_9_120);
        device.Add("EM40/GT11", EMLayout.Layout_11);
        device.Add("EM40/GT11-J", EMLayout.Layout_11J);
        device.Add("EM40/GT13D", EMLayout.Layout_13D);
        device.Add("EM40/GT15-80", EMLayout.Layout_15_80);
        device.Add("EM40/GT15-80W", EMLayout.Layout_15_80W);
        device.Add("EM40/GT15-120", EMLayout.Layout_15_120);
        device.Add("EM40/GT17D", EMLayout.Layout_17D);
        device.Add("EM40/GT18", EMLayout.Layout_18G);
        device.Add("EM40/GT18-100", EMLayout.Layout_18_100);
        device.Add("EM40/GT18D", EMLayout.Layout_18D);
        device.Add("EM40/GT21", EMLayout.Layout_21G);
        device.Add("EM40/GT21D", EMLayout.Layout_21D);
        device.Add("EM40/GT21-32", EMLayout.Layout_21_32);
        device.Add("EM40/GT22", EMLayout.Layout_22);
        device.Add("EM40/GT22-30", EMLayout.Layout_22_30);
        device.Add("EM40/GT23-80", EMLayout.Layout_23_80);
        device.Add("EM40/GT24", EMLayout.Layout_24);
        device.Add("EM40/GT24-60", EMLayout.Layout_24_60);
        device.Add("EM40/GT25D", EMLayout.Layout_25D);
        device.Add("EM40/GT27-32", EMLayout.Layout_27_32);
        device.Add("EM40/GT27-3C", EMLayout.Layout_27_3C);
        device.Add("EM40/GT27-3CP", EMLayout.Layout_27_3CP);
        device.Add("EM40/GT27-3P", EMLayout.Layout_27_3P);
        device.Add("EM40/GT27-3PY", EMLayout.Layout_27_3PY);
        device.Add("EM40/GT27-3P-80", EMLayout.Layout_27_3P_80);
        device.Add("EM40/GT27-60", EMLayout.Layout_27_60);
        device.Add("EM40/GT28", EMLayout.Layout_28);
        device.Add("EM40/GT29-32", EMLayout.Layout_29_32);
        device.Add("EM40/GT30-3C", EMLayout.Layout_30_3C);
        device.Add("EM40/GT30-3P", EMLayout.Layout_30_3P);
        // The "-80" code resolves to Layout_30_3P_120, the same value as the Zalbezo and DM48
        // 30-3P-80 keys.
        device.Add("EM40/GT30-3P-80", EMLayout.Layout_30_3P_120);
        device.Add("EM40/GT31", EMLayout.Layout_31);
        device.Add("EM40/GT33", EMLayout.Layout_33);
        device.Add("EM40/GT33-3C", EMLayout.Layout_33_3C);
        device.Add("EM40/GT33-3C-2", EMLayout.Layout_33_3C_2);
        device.Add("EM40/GT33-3PY", EMLayout.Layout_33_3PY);
        device.Add("EM40/GT33-60S", EMLayout.Layout_33_60S);
        device.Add("EM40/GT36-3CP", EMLayout.Layout_36_3CP);
        device.Add("EM40/GT40", EMLayout.Layout_40);
        
        return device;
    }
    
    /// <summary>
    /// Uses a "-63" suffix that maps to the _120 layouts. For example, "EM8/DPS4-63" resolves to
    /// Layout_4_120 and "EM8/DPS5-63" to Layout_5_120.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateSolrotiaEMDeviceMappings() {
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/DPS1", EMLayout.Layout_1);
        device.Add("EM8/DPS1-63", EMLayout.Layout_1_120);
        // The bare code DPS2 resolves to Layout_2_14 and not to Layout_2. The Elmera table does
        // the same for SRA2.
        device.Add("EM8/DPS2", EMLayout.Layout_2_14);
        device.Add("EM8/DPS3", EMLayout.Layout_3);
        device.Add("EM8/DPS4", EMLayout.Layout_4);
        device.Add("EM8/DPS4-63", EMLayout.Layout_4_120);       
        device.Add("EM8/DPS4P", EMLayout.Layout_4P);            
        device.Add("EM8/DPS5", EMLayout.Layout_5);
        device.Add("EM8/DPS5-63", EMLayout.Layout_5_120);
        device.Add("EM8/DPS6", EMLayout.Layout_6);
        // The bare 7 and 8 codes resolve to the D layouts here. Most other tables send a bare 8 to
        // Layout_8G.
        device.Add("EM8/DPS7", EMLayout.Layout_7D);
        device.Add("EM8/DPS8", EMLayout.Layout_8D);
        // Every EM40 code in this table resolves to a D layout: 13D, 17D, 18D, 21D and 25D. These
        // are the same layouts the D codes of the DM48 table use.
        device.Add("EM40/DPS13", EMLayout.Layout_13D);
        device.Add("EM40/DPS17", EMLayout.Layout_17D);
        device.Add("EM40/DPS18", EMLayout.Layout_18D);
        device.Add("EM40/DPS21", EMLayout.Layout_21D);
        device.Add("EM40/DPS25", EMLayout.Layout_25D);
        
        return device;
    }
    
    /// <summary>
    /// Builds the Raltatra table. It has EM8 codes only.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateRaltatraEMDeviceMappings() {
        // Only models 2, 3 and 6 are present, so any other HM code misses in this table.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/HM2", EMLayout.Layout_2);
        device.Add("EM8/HM3", EMLayout.Layout_3);
        device.Add("EM8/HM6", EMLayout.Layout_6);
        
        return device;
    }

    /// <summary>
    /// Holds a single key. A lookup of any other code in this table misses.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateCynezaEMDeviceMappings() {
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/IT8", EMLayout.Layout_8G);
        
        return device;
    }
    
    /// <summary>
    /// Builds the PelleTro table.
    /// </summary>
    private static IDictionary<string, EMLayout> GeneratePelleTroEMDeviceMappings() {
        // Three EM8 codes resolve to Layout_2, Layout_3 and Layout_6. One EM40 code resolves to
        // Layout_15_80.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/OD2", EMLayout.Layout_2);
        device.Add("EM8/OD3", EMLayout.Layout_3);
        device.Add("EM8/OD6", EMLayout.Layout_6);
        device.Add("EM40/OD15-80", EMLayout.Layout_15_80);
        
        return device;
    }
    
    /// <summary>
    /// Builds the Garbezo table. It is the only shown table that uses Layout_5T, Layout_6_2F,
    /// Layout_19_32, Layout_22T and Layout_31_32.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateGarbezoEMDeviceMappings() {
        // Mixes bare codes with suffixed ones such as "-14", "-2F" and "-32". Each suffix picks
        // its own layout value.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/PG1", EMLayout.Layout_1);
        device.Add("EM8/PG2", EMLayout.Layout_2);
        device.Add("EM8/PG2-14", EMLayout.Layout_2_14);
        device.Add("EM8/PG3", EMLayout.Layout_3);
        device.Add("EM8/PG3P", EMLayout.Layout_3P);
        device.Add("EM8/PG4", EMLayout.Layout_4);
        // The "T" suffix resolves to Layout_5T, not Layout_5.
        device.Add("EM8/PG5T", EMLayout.Layout_5T);
        device.Add("EM8/PG6", EMLayout.Layout_6);
        device.Add("EM8/PG6-2F", EMLayout.Layout_6_2F);
        device.Add("EM8/PG8", EMLayout.Layout_8G);
        device.Add("EM40/PG9", EMLayout.Layout_9);
        device.Add("EM40/PG11", EMLayout.Layout_11);
        // Four EM40 codes use the "-32" suffix, and each resolves to the _32 layout with the same
        // number.
        device.Add("EM40/PG19-32", EMLayout.Layout_19_32);
        device.Add("EM40/PG22T", EMLayout.Layout_22T);
        device.Add("EM40/PG23-32", EMLayout.Layout_23_32);
        device.Add("EM40/PG27-32", EMLayout.Layout_27_32);
        device.Add("EM40/PG31-32", EMLayout.Layout_31_32);
        
        return device;
    }
    
    /// <summary>
    /// Builds the Jalsarix table.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateJalsarixEMDeviceMappings() {
        // Resolves to the same layouts as the Solleno table except Layout_8G, since no PM8 key is
        // added.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/PM1", EMLayout.Layout_1);
        device.Add("EM8/PM2", EMLayout.Layout_2);
        device.Add("EM8/PM3", EMLayout.Layout_3);
        device.Add("EM8/PM6", EMLayout.Layout_6);
        device.Add("EM40/PM15-80", EMLayout.Layout_15_80);
        device.Add("EM40/PM15-120", EMLayout.Layout_15_120);
        device.Add("EM40/PM22", EMLayout.Layout_22);
        
        return device;
    }
    
    /// <summary>
    /// SRA2 resolves to Layout_2_14, like DPS2 in the Solrotia table, and SRA4 to Layout_4.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateElmeraEMDeviceMappings() {
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/SRA2", EMLayout.Layout_2_14);
        device.Add("EM8/SRA4", EMLayout.Layout_4);
        
        return device;
    }
    
    
    /// <summary>
    /// Builds the Dalneto table.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateDalnetoEMDeviceMappings() {
        // Its EM8 codes include two "-AB" variants, which resolve to Layout_3_AB and Layout_5_AB.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/PVQ1", EMLayout.Layout_1);
        device.Add("EM8/PVQ2", EMLayout.Layout_2);
        device.Add("EM8/PVQ3", EMLayout.Layout_3);
        device.Add("EM8/PVQ3-AB", EMLayout.Layout_3_AB);
        device.Add("EM8/PVQ3P", EMLayout.Layout_3P);
        device.Add("EM8/PVQ5", EMLayout.Layout_5);
        device.Add("EM8/PVQ5-AB", EMLayout.Layout_5_AB);
        device.Add("EM8/PVQ6", EMLayout.Layout_6);
        device.Add("EM40/PVQ9", EMLayout.Layout_9);
        device.Add("EM40/PVQ11", EMLayout.Layout_11);
        device.Add("EM40/PVQ15-80", EMLayout.Layout_15_80);
        device.Add("EM40/PVQ22", EMLayout.Layout_22);
        // PVQ28 is the highest code here. It resolves to Layout_28, the same value as
        // "DM48/GDM28".
        device.Add("EM40/PVQ28", EMLayout.Layout_28);

        return device;
    }
    
    /// <summary>
    /// Builds the Quavavan table.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateQuavavanEMDeviceMappings() {
        // Shares the model numbers 1, 2, 3, 6 and 22 with the Jalsarix table, and also adds RM28
        // for Layout_28.
        var device = new Dictionary<string, EMLayout>();
        
        device.Add("EM8/RM1", EMLayout.Layout_1);
        device.Add("EM8/RM2", EMLayout.Layout_2);
        device.Add("EM8/RM3", EMLayout.Layout_3);
        device.Add("EM8/RM6", EMLayout.Layout_6);
        device.Add("EM40/RM22", EMLayout.Layout_22);
        device.Add("EM40/RM28", EMLayout.Layout_28);
        
        return device;
    }
    
    /// <summary>
    /// Builds the LegacyFentavo table. It has two EM8 and two EM40 codes, reusing the layouts 3,
    /// 6, 33 and 33_3PY.
    /// </summary>
    private static IDictionary<string, EMLayout> GenerateLegacyFentavoEMDeviceMappings() {
        var device = new Dictionary<string, EMLayout>();
        
        // Keys use the "BSO" model prefix after the group and slash, so a bare "BSO3" would not be
        // found.
        device.Add("EM8/BSO3", EMLayout.Layout_3);
        device.Add("EM8/BSO6", EMLayout.Layout_6);
        device.Add("EM40/BSO33", EMLayout.Layout_33);
        device.Add("EM40/BSO33-3PY", EMLayout.Layout_33_3PY);
        
        // As in every builder here, the caller gets a new Dictionary that no other call shares.
        return device;    
    }
    
    
}

}
