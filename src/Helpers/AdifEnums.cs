/*
 * Validates and normalizes ADIF field values against fixed code lists: ARRL sections and, per DXCC
 * entity number, the allowed subdivision codes. The comma-separated tables are split once, when
 * the type is initialized, into case-insensitive hash sets. Every lookup trims its input first.
 * Membership checks parse the DXCC text as an integer and look it up in the per-entity sets.
 * ExportSubdivision rewrites a legacy code to its spec code through a separate map keyed by the
 * trimmed DXCC text plus the code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShackAssistant.Helpers;

/// <summary>
/// The ADIF controlled enumerations: ARRL sections and the
/// DXCC-conditioned subdivision codes, plus the translation of
/// legacy subdivision codes to their spec codes.
/// </summary>
internal static class AdifEnums
{
    /// <summary>
    /// The ADIF spec revision the tables below transcribe.
    /// </summary>
    internal const string SpecVersion = "3.1.5";

    /// <summary>
    /// Tokens are separated by commas only, with no spaces. Split(',') does not trim, so a token
    /// written as " AK" would keep its space and could never equal the trimmed input that
    /// IsArrlSection looks up.
    /// </summary>
    private const string ArrlCsv = "AL,AK,AB,AR,AZ,BC,CO,CT,DE,EB,EMA,ENY,EPA,EWA,GA,GH,GTA,ID,IL,IN,IA,KS,KY,LAX,LA,ME,MB,MAR,MDC,MI,MN,MS,MO,MT,NE,NV,NB,NH,NM,NLI,NL,NC,ND,NTX,NFL,NNJ,NNY,NT,NWT,NS,OH,OK,ON,ONE,ONN,ONS,ORG,OR,PAC,PE,PR,QC,RI,SV,SDG,SF,SJV,SB,SCV,SK,SC,SD,STX,SFL,SNJ,TN,TER,VI,UT,VT,VA,WCF,WTX,WV,WMA,WNY,WPA,WWA,WI,WY";

    /// <summary>
    /// DXCC-conditioned SUBDIVISION enumerations, keyed by DXCC entity
    /// number. Membership is a closed set.
    /// </summary>
    private static readonly (int Dxcc, string Codes)[] SubdivisionCsv =
    {
        (1,  "NS,QC,ON,MB,SK,AB,BC,NT,NB,NL,YT,PE,NU"),
        (5,   "001,002,003,004,005,006,007,008,009,010,011,012,013,014,015,016,051"),
        (6,   "AK"),
        (11,  "AN"),
        (15,  "UO,AB,CB,SV,PM,KP,TO,HM,YN,TN,OM,NS,KN,OB,KE,BA,KO,AL,GA,KK,TM,HK,EA,SL,EV,MG,AM,CK,PK,BU,YA,IR,CT,HA,KY,TU,KT"),
        (21,  "IB"),
        (27,  "MI,BR,HR,VI,MA,HO,HM"),
        (29,  "GC,TF"),
        (32,  "CE,ML"),
        (50,  "COL,DF,CMX,EMX,MEX,GTO,GUA,HGO,HID,JAL,MIC,MOR,NAY,PUE,QRO,QUE,TLX,TLA,VER,AGS,AGU,BC,BCN,BCS,CHH,COA,DGO,DUR,NL,NLE,SLP,SIN,SON,TMS,TAM,ZAC,CAM,CHS,CHP,GRO,OAX,QTR,ROO,TAB,YUC"),
        (54,  "SP,LO,KL,AR,NO,VO,NV,PS,MU,MA,MO,OR,LP,TV,SM,YR,KS,TL,VR,TB,RA,NN,IV,VL,KU,KG,BR,BO,VG,SA,PE,SR,UL,KI,TA,MR,MD,UD,CU,KR,KC,ST,KM,SO,RO,CN,IN,AO,DA,KB,AD"),
        (61,  "AR,FJL"),
        (70,  "15,09,08,06,12,14,11,99,03,10,04,16,01,07,13,05"),
        (100, "C,B,S,H,P,X,N,E,T,W,M,G,A,J,D,K,F,Y,L,R,U,Z,V,Q"),
        (108, "ES,GO,SC,SE,AL,AM,TO,AP,PB,MA,RN,PI,DF,CE,AC,MS,RR,RO,RJ,SP,RS,MG,PR,BA,PE,PA,MT"),
        (110, "HI"),
        (112, "II,AN,III,AT,I,TA,XV,AP,IV,CO,V,VS,RM,VI,LI,VII,ML,VIII,BI,IX,AR,XIV,LR,X,LL,XI,AI,XII,MA,NB"),
        (118, "22"),
        (126, "KA"),
        (132, "16,19,15,13,01,1,14,02,2,ASU,11,03,3,09,9,06,6,05,5,04,4,08,8,12,10,07,7"),
        (137, "A,N,D,C,E,F,R,M,G,H,Q,K,L,B,P,S,T,IS"),
        (138, "KI"),
        (142, "LD"),
        (144, "MO,CA,SJ,CO,SO,RN,PA,SA,AR,FD,FS,DU,TA,RV,MA,LA,RO,TT,CL"),
        (147, "LH"),
        (148, "AM,AN,AP,AR,BA,BO,CA,CO,DA,DC,FA,GU,LA,ME,MI,MO,NE,PO,SU,TA,TR,VA,YA,ZU"),
        (149, "AC"),
        (150, "ACT,NSW,VIC,QLD,SA,WA,TAS,NT"),
        (151, "LO,MV"),
        (153, "MA"),
        (163, "NCD,CPM,CPK,EHG,EBR,ESW,EPW,GPK,MPM,MRL,MBA,MPL,NIK,NPP,NSA,NSB,SAN,SHM,WPD,WHM,WBR,WBK,HLA,JWK"),
        (170, "AUK,BOP,NTL,WKO,GIS,HKB,MWT,TKI,WGN,CAN,MBH,NSN,TAS,WTC,OTA,STL"),
        (177, "MT"),
        (192, "O"),
        (206, "WC,HA,JO,SC,SL,TA,ZE,AM,BL,BN,GD,GF,HL,HO,KO,KR,KS,LF,MD,ME,MI,NK,PC,PL,SB,SW,TU,WB,WN,WT,WU,WY,ZT,EC,EU,GS,JE,MA,ND,OP,OW,BR,EF,FR,GM,GR,KI,LC,LL,PE,RI,RO,SD,SE,SR,UU,VB,WE,WL,BA,BM,DL,FB,FF,GB,GC,GU,HB,HF,JU,KF,LB,LE,LI,LN,MT,MU,MZ,RA,SO,VO,WZ,IC,IL,IM,KB,KU,LA,LZ,RE,SZ,FE,HE,KC,KL,SP,SV,VI,VK,VL,WO,BC,BZ,DO,FK"),
        (209, "AN,BR,BW,HT,LB,LG,NM,LU,OV,VB,WV"),
        (212, "BU,SL,YA,SO,HA,KA,SZ,PA,PD,SM,BL,KD,PK,SF,GA,LV,PL,VT,MN,VD,VR,RZ,RS,SS,TA,DO,SN,VN"),
        (214, "2A,2B"),
        (221, "015,020,025,030,035,040,042,050,055,060,065,070,076,080,101,147"),
        (224, "100,102,103,104,105,106,107,108,109,110,111,112,115,116,117,119,120,122,123,124,126,128,129,130,131,132,133,134,135,136,137,138,139,140,141,142,143,144,145,147,148,149,150,151,152,154,156,157,158,159,160,161,162,163,164,165,167,168,169,170,171,172,173,174,175,176,178,179,180,181,182,183,184,185,186,187,188,189,190,191,192,193,194,195,196,198,199,201,202,204,205,206,207,208,209,210,211,212,213,214,215,216,217,218,220,221,222,223,224,225,226,227,228,229,231,233,234,235,236,238,241,242,243,301,303,304,305,306,307,308,309,310,311,312,313,314,315,316,318,319,320,321,322,323,324,325,326,327,328,329,330,331,332,333,334,335,336,337,340,341,342,344,345,346,347,348,349,350,351,352,353,354,355,356,357,358,402,403,404,405,407,408,409,410,411,412,413,414,415,417,418,419,420,421,422,423,424,425,426,427,428,502,503,504,505,506,507,509,510,511,513,514,515,516,518,519,520,521,522,523,525,526,527,528,530,531,532,601,602,603,604,605,606,607,608,609,610,611,612,613,614,615,616,617,619,620,621,622,623,624,625,626,627,628,629,630,632,633,634,635,636,637,638,639,640,641,642,643,644,645,646,647,648,649,650,651,652,653,654,655,656,657,658,659,660,661,662,663,664,665,666,668,669,670,671,672,673,675,676,677,678,679,680,681,682,683,684,685,686,687,688,689,690,692,701,702,703,704,705,706,707,708,709,710,711,712,713,714,715,716,717,718,719,720,721,722,723,724,725,726,727,728,729,730,731,732,733,734,735,736,737,738,739,740,741,742,743,801,802,803,804,805,806,807,808,810,811,812,813,814,815,816,817,818,819,820,821,822,823,824,825,826,827,828,829,830,831,832,833,834,835,836,837,838,839,840,841,842,843,844,846,847,848,849,850,851,852,853,901,902,903,904,905,907,908,909,910,911,912,913,914,915,916,917,918,919,920,921,922,923"),
        (225, "CA,CI,SU,MD,NU,OG,OR,OT,SS,VS"),
        (227, "01,02,03,04,05,06,07,08,09,10,11,12,13,14,15,16,17,18,19,21,22,23,24,25,26,27,28,29,30,31,32,33,34,35,36,37,38,39,40,41,42,43,44,45,46,47,48,49,50,51,52,53,54,55,56,57,58,59,60,61,62,63,64,65,66,67,68,69,70,71,72,73,74,75,76,77,78,79,80,81,82,83,84,85,86,87,88,89,90,91,92,93,94,95"),
        (230, "BB,BE,BW,BY,HB,HE,HH,MV,NI,NW,RP,SL,SH,SN,ST,TH"),
        (239, "GY,VA,ZA,KO,VE,BA,SO,TO,FE,BP,HE,NG,PE,SZ,BE,BN,CS,BO,HB,SA"),
        (245, "CW,CN,CE,C,CO,DL,D,G,KY,KE,KK,LS,LM,LK,LD,LH,MO,MH,MN,OY,RN,SO,TA,WD,WH,WX,WW"),
        (248, "GE,IM,SP,SV,AL,AT,BI,CN,NO,TO,VB,VC,AO,BG,BS,CO,CR,LC,LO,MB,MN,MI,PV,SO,VA,BL,PD,RO,TV,VE,VR,VI,BZ,TN,GO,PN,TS,UD,BO,FE,FO,FC,MO,PR,PC,RA,RE,RN,AR,FI,GR,LI,LU,MS,PT,PI,PO,SI,CH,AQ,PE,TE,AN,AP,FM,MC,PS,PU,MT,PZ,BA,BT,BR,FG,LE,TA,CZ,CS,KR,RC,VV,AV,BN,CE,NA,SA,IS,CB,FR,LT,RI,RM,VT,PG,TR,AG,CL,CT,EN,ME,PA,RG,SR,TP"),
        (256, "MD"),
        (259, "21"),
        (263, "DR,FR,GR,NB,OV,ZH,FL,GD,GE,LB,LI,NH,UT,ZL,ZE"),
        (266, "42,34,15,18,03,11,54,50,38,46,30"),
        (269, "Z,F,P,B,W,J,O,R,D,U,C,S,K,L,G,M"),
        (272, "AV,BJ,BR,BG,CB,CO,EV,FR,GD,LR,LX,PG,PT,SR,ST,VC,VR,VS"),
        (275, "AR,CS,HD,TM,BU,B,IF,BR,CT,GL,TL,VN,AB,BH,BN,CJ,MM,SJ,SM,BV,CV,HR,MS,SB,AG,DJ,GJ,MH,OT,VL,BC,BT,IS,NT,SV,VS,BZ,CL,DB,GR,IL,PH,TR"),
        (281, "AV,BU,C,LE,LO,LU,O,OU,OR,P,PO,S,SA,SG,SO,VA,ZA,BI,HU,NA,SS,TE,VI,Z,B,GI,L,T,BA,CC,CR,CU,GU,M,TO,A,AB,CS,MU,V,AL,CA,CO,GR,H,J,MA,SE"),
        (284, "AB,I,BD,AC,X,Z,Y,W,S,O,T,E,D,C,U,N,K,F,H,G,M"),
        (287, "AG,AR,AI,BL,BS,BE,FR,GE,GL,GR,JU,LU,NE,NW,OW,SH,SZ,SO,SG,TI,TG,UR,VD,VS,ZH,ZG"),
        (288, "SU,TE,CH,ZA,DN,OD,HE,PO,DO,RI,HA,LU,VI,VO,ZP,CR,IF,HM,KV,KO,KI,LV,ZH,CN,NI,KR,SL"),
        (291, "CT,ME,MA,NH,RI,VT,NJ,NY,DE,DC,MD,PA,AL,FL,GA,KY,NC,SC,TN,VA,AR,LA,MS,NM,OK,TX,CA,AZ,ID,MT,NV,OR,UT,WA,WY,MI,OH,WV,IL,IN,WI,CO,IA,KS,MN,MO,NE,ND,SD"),
        (318, "AH,BJ,CQ,FJ,GD,GS,GX,GZ,HA,HB,HE,HI,HL,HN,JL,JS,JX,LN,NM,NX,QH,SC,SD,SH,SN,SX,TJ,XJ,XZ,YN,ZJ"),
        (324, "AP,AR,AS,BR,CH,CG,DD,DL,DN,GA,GJ,HR,HP,JK,JH,KA,KL,LA,MP,MH,MN,ML,MZ,NL,OD,PY,PB,RJ,SK,TN,TG,TR,UP,UK,WB"),
        (339, "12,16,14,11,13,15,10,17,20,19,21,18,27,22,24,25,23,26,35,31,32,34,33,38,36,39,37,40,46,43,45,42,44,47,41,04,02,07,03,06,05,01,29,30,28,09,08"),
        (375, "AUR,BTG,CAV,LAG,MAD,MDC,MDR,PLW,QUE,RIZ,ROM,ILN,ILS,LUN,PAN,BTN,CAG,ISA,NUV,QUI,ABR,APA,BEN,IFU,KAL,MOU,BAN,BUL,NUE,PAM,TAR,ZMB,ALB,CAN,CAS,CAT,MAS,SOR,BIL,EAS,LEY,NSA,SLE,WSA,AKL,ANT,CAP,GUI,ILI,NEC,BOH,CEB,NER,SIG,ZAN,ZAS,ZSI,NCO,SUK,SAR,SCO,BAS,LAS,MAG,SLU,TAW,LAN,BUK,CAM,MSC,MSR,COM,DAV,DAS,DAO,AGN,AGS,SUN,SUR"),
        (386, "CHA,CYI,CYQ,HSZ,HSQ,HUA,KHH,KEE,KIN,LIE,MIA,NAN,NWT,PEN,PIF,TXG,TNN,TPE,TTT,TAO,ILA,YUN"),
        (497, "01,02,03,04,05,06,07,08,09,10,11,12,13,14,15,16,17,18,19,20,21"),
        (503, "APA,APB,APC,APD,APE,APF,APG,APH,API,APJ,BBN,BBE,BKD,BKO,BKH,BME,BMB,BNY,BPZ,BPV,BPB,BRA,CBU,CCK,CJH,CPE,CPI,CPR,CST,CTA,DDO,DCH,DKV,DKL,DPM,DPJ,DPS,DRO,DSO,DTA,ECL,EDE,ECH,EJA,ELI,ELT,ELO,EMO,ETE,EUL,FHB,FHK,FCR,FJI,FNA,FPA,FRK,FSE,FSV,FTR,FUO,GBL,GBM,GBV,GBR,GHO,GJI,GKR,GPR,GTR,GUH,GVY,GZL,GZN,GZS,HBR,HFM,HJE,HKA,HNJ,HOL,HOP,HOS,HPR,HSU,HVS"),
        (504, "BAA,BAB,BAC,BAD,BAE,MAL,PEZ,SEN,DST,GAL,HLO,PIE,SEA,SKA,TRN,BAN,ILA,MYJ,NMV,PAR,PBY,PRI,PUC,TNC,KOM,LVC,NIT,NZA,SAL,TOP,ZMO,BYT,CAD,DKU,KNM,LMI,MAR,NAM,RUZ,TTE,TVR,ZIL,BBY,BST,BRE,DET,KRU,LUC,POL,REV,RSO,VKR,ZAR,ZIH,ZVO,GEL,KEA,KEB,KEC,KED,KEO,MIC,ROZ,SOB,SNV,TRE,BAR,HUM,KEZ,LEV,MED,POP,PRE,SAB,SNI,SLU,STR,SVI,VRT"),
    };

    /// <summary>
    /// Maps "dxcc:legacyCode" to the spec code that replaces it; the comparer makes "50:ags" match
    /// "50:AGS". Both the legacy code and its replacement in every pair also appear in that
    /// entity's SubdivisionCsv list. So IsSubdivision accepts either form, and only
    /// ExportSubdivision chooses between them. The initializer uses indexer assignments, so a
    /// repeated key would silently overwrite the earlier entry rather than throw.
    /// </summary>
    private static readonly Dictionary<string, string> ImportOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        ["50:AGS"] = "AGU", ["50:BC"] = "BCN", ["50:CHS"] = "CHP", ["50:DF"] = "CMX",
        ["50:DGO"] = "DUR", ["50:GTO"] = "GUA", ["50:HGO"] = "HID", ["50:QTR"] = "ROO",
        ["50:TLX"] = "TLA", ["50:TMS"] = "TAM", ["112:I"] = "TA", ["112:II"] = "AN",
        ["112:III"] = "AT", ["112:IV"] = "CO", ["112:IX"] = "AR", ["112:V"] = "VS",
        ["112:VI"] = "LI", ["112:VII"] = "ML", ["112:X"] = "LL", ["112:XII"] = "MA",
        ["112:XIV"] = "LR", ["112:XV"] = "AP", ["132:01"] = "1", ["132:02"] = "2",
        ["132:03"] = "3", ["132:04"] = "4", ["132:05"] = "5", ["132:09"] = "9",
        ["163:WBR"] = "WBK", ["225:CI"] = "SU", ["245:C"] = "CO", ["248:PS"] = "PU",
        ["263:GD"] = "GE", ["263:LB"] = "LI", ["263:ZL"] = "ZE", ["281:OU"] = "OR",
    };

    /// <summary>
    /// Built from the const list during type initialization. Because it is a set, a code listed
    /// twice would count once in Counts.
    /// </summary>
    private static readonly HashSet<string> Arrl = new(
        ArrlCsv.Split(','), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static initializers run in textual order, so this must stay below SubdivisionCsv; placed
    /// above it, SubdivisionCsv would still be null when ToDictionary runs and type initialization
    /// would fail. ToDictionary throws on a repeated DXCC number, so each entity may appear only
    /// once in the table. Within an entity, repeated codes collapse into one set entry, so the
    /// SubTokens figure in Counts is the number of distinct codes.
    /// </summary>
    private static readonly Dictionary<int, HashSet<string>> Subs =
        SubdivisionCsv.ToDictionary(
            t => t.Dxcc,
            t => new HashSet<string>(t.Codes.Split(','), StringComparer.OrdinalIgnoreCase));

    /// <summary>Diagnostic: (arrl, subdivisionEntities, subdivisionTokens, importOnly).</summary>
    internal static (int Arrl, int SubEntities, int SubTokens, int ImportOnly) Counts =>
        (Arrl.Count, Subs.Count, Subs.Values.Sum(s => s.Count), ImportOnly.Count);

    /// <summary>ARRL section membership (closed set).</summary>
    internal static bool IsArrlSection(string value) =>
        !string.IsNullOrWhiteSpace(value) && Arrl.Contains(value.Trim());

    /// <summary>Does this DXCC condition a subdivision enumeration?</summary>
    internal static bool KnowsSubdivisions(string dxcc) =>
        int.TryParse((dxcc ?? "").Trim(), out int d) && Subs.ContainsKey(d);

    /// <summary>Closed-set subdivision membership; empty → false
    /// (absence is fine for an optional field, never an error).</summary>
    internal static bool IsSubdivision(string dxcc, string value)
    {
        // A missing value is reported as "not a member" before the DXCC is examined at all.
        // Callers treating an optional field as absent must check for emptiness themselves, since
        // false here also means "invalid".
        if (string.IsNullOrWhiteSpace(value)) return false;
        // A null DXCC becomes "" and fails to parse, so the result is false rather than an
        // exception; a number with no table entry is also false. int.TryParse accepts surrounding
        // whitespace and leading zeros, so "050" finds entity 50. Example: IsSubdivision(" 291",
        // "ca ") parses 291, trims to "ca", and matches "CA" case-insensitively, returning true;
        // IsSubdivision("291", "ZZ") returns false.
        return int.TryParse((dxcc ?? "").Trim(), out int d)
               && Subs.TryGetValue(d, out var codes)
               && codes.Contains(value.Trim());
    }

    /// <summary>Export-side translation: legacy subdivision codes map
    /// to the spec codes. Identity for every other (DXCC, value).</summary>
    internal static string ExportSubdivision(string dxcc, string value)
    {
        // Null and whitespace-only values both reduce to "" here, so the method never returns
        // null.
        string v = (value ?? "").Trim();
        // An empty value skips the map entirely and comes back as "", whatever the DXCC is.
        if (v.Length == 0) return "";
        // The key is built from the trimmed DXCC text, not from a parsed number. So " 50 " with
        // "ags" forms "50:ags", matches the "50:AGS" entry and returns "AGU". The same value with
        // DXCC "050" forms "050:ags", finds nothing, and returns "ags" unchanged. When no entry
        // matches, the trimmed value is returned with its original casing. Example: ("50", "AGU")
        // stays "AGU", and ("112", "xv") becomes "AP".
        return ImportOnly.TryGetValue($"{(dxcc ?? "").Trim()}:{v}", out var spec) ? spec : v;
    }
}
