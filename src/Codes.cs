/*
 * Turns OBD-II trouble codes and J1939 SPN/FMI pairs into readable text, and reports which table
 * each text came from. The first lookup loads, under one lock, the generic rows of the embedded
 * CSV code list, the embedded obd.txt and spn.txt lists, the hand-picked Lookup.Spn names and a
 * set of generated cylinder codes. Later lookups only recheck the user's text file, which is
 * reread whenever its last-write time changes. Obd and Spn return the text, and ObdSource and
 * SpnSource return the source label, each by running the same search again. EnsureCustomFile
 * creates the user's file with a commented template when it is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanraTec
{
    /// <summary>Fault-code descriptions. Nothing here needs the internet.
    /// The user's own file wins, then the embedded Tellerix code list, then the built-in text.</summary>
    public static class Codes
    {
        /// <summary>
        /// Load compares this file's last-write time on every lookup, so saved edits take effect on
        /// the next lookup without a restart.
        /// </summary>
        public static string CustomFile { get { return Path.Combine(Session.DataDir, "My code descriptions.txt"); } }

        /// <summary>
        /// Used both as the source label and as the start of the returned text when no table has
        /// the code, so a source equal to this constant marks a miss.
        /// </summary>
        public const string NotAvailable = "Definition not available for this application";

        const string SrcMine = "My code descriptions";
        const string SrcTellerix = "Tellerix code list (generic description)";
        const string SrcBuiltIn = "Built-in generic description";

        /// <summary>
        /// Filled once by Load, and obdBuiltIn also serves as the loaded flag; the two SPN tables
        /// are keyed by the SPN number written as text.
        /// </summary>
        static Dictionary<string, string> obdTellerix;
        static Dictionary<string, string> obdBuiltIn;
        static Dictionary<string, string> spnTellerix;
        static Dictionary<string, string> spnBuiltIn;
        /// <summary>
        /// The parsed user file and the last-write time it was read at; DateTime.MinValue here
        /// means no file was found.
        /// </summary>
        static Dictionary<string, string> custom;
        static DateTime customStamp;
        /// <summary>
        /// Serialises Load, so a second thread arriving during the first load waits and then sees
        /// obdBuiltIn already set.
        /// </summary>
        static readonly object gate = new object();

        //reads an embedded file from codes/ passed to the compiler as a resource
        static IEnumerable<string> Resource(string name)
        {
            // The body runs only when the lines are enumerated, and the stream is closed when the
            // loop ends or the caller stops early; a missing resource yields no lines, which
            // leaves the table built from it empty instead of throwing.
            var asm = typeof(Codes).Assembly;
            var s = asm.GetManifestResourceStream("LanraTec.codes." + name);
            if (s == null) yield break;
            using (var sr = new StreamReader(s, Encoding.UTF8, true))
            {
                string line;
                while ((line = sr.ReadLine()) != null) yield return line;
            }
        }

        /// <summary>
        /// Reads CODE|description lines into a case-insensitive table; keys are trimmed, uppercased
        /// and stripped of spaces, so "SPN 520372 FMI 7|..." is stored as SPN520372FMI7, the exact
        /// key SpnFind builds. Blank and # lines, lines with no | or nothing before it, and empty
        /// descriptions are skipped, and a repeated key keeps its last line.
        /// </summary>
        static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines)
            {
                string l = raw.Trim();
                if (l == "" || l.StartsWith("#")) continue;
                int i = l.IndexOf('|');
                if (i <= 0) continue;
                string key = l.Substring(0, i).Trim().ToUpperInvariant().Replace(" ", "");
                string val = l.Substring(i + 1).Trim();
                if (val == "") continue;
                d[key] = val;
            }
            return d;
        }

        //splits one CSV line, handling quotes and "" inside quotes
        static List<string> CsvRow(string line)
        {
            // Example: the line a,"b,""c""",d splits into three fields: a, then b,"c", then d. A
            // quote outside quotes only switches quoting on, even in mid-field, and a trailing
            // comma adds an empty last field.
            var f = new List<string>();
            var sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else q = false;
                    }
                    else sb.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',') { f.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field has no comma after it, so it is added here once the loop ends.
            f.Add(sb.ToString());
            return f;
        }

        //fills obdTellerix / spnTellerix / the FMIs from the generic rows of the tellerix codes.csv
        static void LoadTellerix()
        {
            // The first non-blank row is the header and columns are found by name, so their order
            // in the file doesn't matter; a missing column or a short row reads as empty. Only
            // rows with no make, engine or model are kept, and a later generic row for the same
            // code replaces an earlier one.
            obdTellerix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            spnTellerix = new Dictionary<string, string>();
            List<string> head = null;
            foreach (string raw in Resource("tellerix-codes.csv"))
            {
                if (raw.Trim() == "") continue;
                var row = CsvRow(raw);
                if (head == null) { head = row; continue; }
                Func<string, string> Col = name =>
                {
                    int i = head.IndexOf(name);
                    return (i >= 0 && i < row.Count) ? row[i].Trim() : "";
                };
                string rt = Col("record_type");
                string desc = Col("description");
                bool generic = Col("make") == "" && Col("engine") == "" && Col("model") == "";
                if (desc == "" || !generic) continue;
                int n;
                if (rt == "OBD_DTC")
                {
                    string code = Col("code");
                    if (code != "") obdTellerix[code.ToUpperInvariant()] = desc;
                }
                else if (rt == "SPN_PARAMETER")
                {
                    // Parsing the SPN and keying by n.ToString() turns a padded value such as 0110
                    // into 110, the same key SpnFind builds.
                    if (int.TryParse(Col("spn"), out n)) spnTellerix[n.ToString()] = desc;
                }
                else if (rt == "FMI_MEANING")
                {
                    // This writes into the shared Lookup.Fmi array, so Tellerix meanings replace
                    // the built-in ones for every later lookup. FMIs outside the array are
                    // skipped.
                    if (int.TryParse(Col("fmi"), out n) && n >= 0 && n < Lookup.Fmi.Length) Lookup.Fmi[n] = desc;
                }
            }
        }

        static void Load()
        {
            lock (gate)
            {
                // obdBuiltIn is set only after LoadTellerix returns, so it marks the built-in
                // tables as loaded. If loading throws, the next call starts over.
                if (obdBuiltIn == null)
                {
                    // LoadTellerix must run first, because it creates obdTellerix and spnTellerix
                    // and rewrites Lookup.Fmi before any lookup reads them.
                    LoadTellerix();
                    obdBuiltIn = Parse(Resource("obd.txt"));
                    spnBuiltIn = new Dictionary<string, string>();
                    // The hand-picked Lookup.Spn names go in first, and spn.txt only fills in SPNs
                    // they lack.
                    foreach (var kv in Lookup.Spn) spnBuiltIn[kv.Key.ToString()] = kv.Value;
                    foreach (var kv in Parse(Resource("spn.txt")))
                        if (!spnBuiltIn.ContainsKey(kv.Key)) spnBuiltIn[kv.Key] = kv.Value;
                    // Adds generated texts for cylinders 1 to 12 through Add, so an obd.txt line
                    // for the same code wins; n = 12 gives P0312, P0212 and P0682.
                    for (int n = 1; n <= 12; n++)
                    {
                        Add("P03" + n.ToString("00"), "Cylinder " + n + " misfire detected");
                        Add("P02" + n.ToString("00"), "Injector circuit / open - cylinder " + n);
                        Add("P06" + (70 + n).ToString("00"), "Cylinder " + n + " glow plug circuit");
                    }
                }
                // If reading fails, the previous table and stamp are kept and the next lookup
                // tries again; on a very first failure the catch leaves an empty table.
                try
                {
                    // A missing file gives DateTime.MinValue and an empty table, while a first
                    // call or a changed write time reparses the file.
                    DateTime stamp = File.Exists(CustomFile) ? File.GetLastWriteTimeUtc(CustomFile) : DateTime.MinValue;
                    if (custom == null || stamp != customStamp)
                    {
                        custom = stamp == DateTime.MinValue ? new Dictionary<string, string>() : Parse(File.ReadAllLines(CustomFile));
                        customStamp = stamp;
                    }
                }
                catch { if (custom == null) custom = new Dictionary<string, string>(); }
            }
        }

        /// <summary>
        /// Adds the text only when the code is not already listed, so text loaded from obd.txt wins
        /// over generated text.
        /// </summary>
        static void Add(string code, string text) { if (!obdBuiltIn.ContainsKey(code)) obdBuiltIn[code] = text; }

        /// <summary>
        /// Searches the user's file first, then the generic code-list rows, then obd.txt and the
        /// generated texts, and the first hit sets both the text and the source label. A null code
        /// is treated as empty, and every code is trimmed and uppercased. On a miss the result is
        /// NotAvailable followed by the range text from Group; an unlisted P0420, for example, gets
        /// the emission controls group.
        /// </summary>
        static string ObdFind(string code, out string source)
        {
            Load();
            code = (code ?? "").Trim().ToUpperInvariant();
            string t;
            if (custom.TryGetValue(code, out t)) { source = SrcMine; return t; }
            if (obdTellerix.TryGetValue(code, out t)) { source = SrcTellerix; return t; }
            if (obdBuiltIn.TryGetValue(code, out t)) { source = SrcBuiltIn; return t; }
            source = NotAvailable;
            return NotAvailable + Group(code);
        }

        /// <summary>
        /// Each wrapper runs the whole search, so asking for both the text and the source searches
        /// twice.
        /// </summary>
        public static string Obd(string code) { string s; return ObdFind(code, out s); }
        public static string ObdSource(string code) { string s; ObdFind(code, out s); return s; }

        //The SAE J2012 number ranges, used only when there is no code-set entry, so an unlisted
        //P0xxx reads as one of the generic groups rather than a bare "code found".
        static string Group(string code)
        {
            // Only five-character codes get a range text. P, C and B set the family, and any other
            // first letter reads as network. A second character of 1 or 3 marks a P code as
            // maker-specific; for the other families it is 1 or 2. Example: B1234 reads as a
            // maker-specific body code, P0A12 falls in the hybrid group, and P0D00 matches no case
            // and reads as a plain generic powertrain code.
            if (code.Length != 5) return "";
            char first = code[0], second = code[1];
            string fam = first == 'P' ? "powertrain" : first == 'C' ? "chassis" : first == 'B' ? "body" : "network";
            bool mfr = first == 'P' ? (second == '1' || second == '3') : (second == '1' || second == '2');
            if (mfr) return " (maker-specific " + fam + " code: use the maker's service info)";
            if (first == 'P' && second == '0')
                switch (code[2])
                {
                    case '0': case '1': case '2': return " (generic powertrain code, fuel and air metering group)";
                    case '3': return " (generic powertrain code, ignition / misfire group)";
                    case '4': return " (generic powertrain code, emission controls group)";
                    case '5': return " (generic powertrain code, speed / idle / inputs group)";
                    case '6': return " (generic powertrain code, computer / output circuits group)";
                    case '7': case '8': case '9': return " (generic powertrain code, transmission group)";
                    case 'A': case 'B': case 'C': return " (generic powertrain code, hybrid / propulsion group)";
                }
            return " (generic " + fam + " code)";
        }

        /// <summary>
        /// Searches for an exact SPN+FMI user line, which is returned as written, then an SPN-only
        /// user line, then the code-list name, then the built-in name; the last three get ": " and
        /// the failure-mode text appended. An FMI outside Lookup.Fmi, or on an empty slot, reads as
        /// "FMI 25 (failure mode not listed)". Example: SPN 110 FMI 0 with no user or code-list
        /// entry gives "Engine coolant temperature: Data above normal range", unless the code list
        /// replaced the text for FMI 0.
        /// </summary>
        static string SpnFind(int spn, int fmi, out string source)
        {
            Load();
            string t;
            if (custom.TryGetValue("SPN" + spn + "FMI" + fmi, out t)) { source = SrcMine; return t; }
            string fmtxt = (fmi >= 0 && fmi < Lookup.Fmi.Length && Lookup.Fmi[fmi] != "") ? Lookup.Fmi[fmi] : ("FMI " + fmi + " (failure mode not listed)");
            string k = spn.ToString();
            // A user entry keyed on the SPN alone still gets the failure-mode text appended, and
            // it wins over the Tellerix and built-in names.
            if (custom.TryGetValue("SPN" + spn, out t)) { source = SrcMine; return t + ": " + fmtxt; }
            if (spnTellerix.TryGetValue(k, out t))
            {
                source = "Tellerix code list - generic J1939 interpretation (parameter + failure mode), not an OEM definition";
                return t + ": " + fmtxt;
            }
            if (spnBuiltIn.TryGetValue(k, out t))
            {
                source = "Built-in - generic J1939 interpretation (parameter + failure mode), not an OEM definition";
                return t + ": " + fmtxt;
            }
            source = NotAvailable;
            // SPNs at or above 0x7F000 (520192) are labelled maker-specific; the 520372 used in
            // the template is one of them.
            string extra = spn >= 0x7F000 ? " (maker-specific SPN " + spn + ")" : " (SPN " + spn + ")";
            return NotAvailable + extra + ". Failure mode: " + fmtxt;
        }

        public static string Spn(int spn, int fmi) { string s; return SpnFind(spn, fmi, out s); }
        public static string SpnSource(int spn, int fmi) { string s; SpnFind(spn, fmi, out s); return s; }

        /// <summary>
        /// Writes the template only when the file is absent, so an existing file is never
        /// overwritten. Every template line starts with #, so the template adds no entries until
        /// the user removes a #. The path is returned either way.
        /// </summary>
        public static string EnsureCustomFile()
        {
            Directory.CreateDirectory(Session.DataDir);
            if (!File.Exists(CustomFile))
                File.WriteAllText(CustomFile,
                    "# My code descriptions for LanraTec\r\n" +
                    "# One code per line: CODE|description. Lines starting with # are ignored.\r\n" +
                    "# Your lines win over the built-in descriptions. Save this file, then scan again.\r\n" +
                    "#\r\n" +
                    "# Examples (remove the # to use them):\r\n" +
                    "# P1234|Maker-specific example description\r\n" +
                    "# SPN 520372|Name for a maker-specific SPN (the fault type is added for you)\r\n" +
                    "# SPN 520372 FMI 7|Full description for one exact SPN + FMI\r\n",
                    Encoding.UTF8);
            return CustomFile;
        }
    }
}
