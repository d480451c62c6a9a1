/*
 * Static tables and matching rules used across the program: recognising and ordering J2534 adapter
 * listings, naming modules by J1939 source address or OBD-II response ID, SPN and FMI wording, and
 * an offline VIN decode. Adapter names and driver file names are compared only after Squash
 * removes case, spaces and punctuation, so different spellings of one model match. SpnText sends
 * all SPN wording through Codes, which reads the Spn names and the Fmi array here and may rewrite
 * Fmi entries on its first load.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;

namespace LanraTec
{
    public static class Lookup
    {
        //the NEXIQ USB-Link model, told apart by the registry text and then
        //by the driver file name (NULN2..., NULN3...)
        public static string NexiqModel(string name, string dll)
        {
            // The name and the driver file name, without folder or extension, are squashed
            // separately so each test can check either. Example: with a driver file starting
            // NULN2, a name of "USB Link 2" squashes to USBLINK2 and returns USB-Link 2.
            string all = Squash(name), file = Squash(Path.GetFileNameWithoutExtension(dll ?? ""));
            bool nexiq = all.Contains("NEXIQ") || file.StartsWith("NULN") || file.StartsWith("NX");
            if (!nexiq) return null;
            // Link 3 is tested before Link 2; a device that passes the first check but matches
            // neither returns null, the same as an unrecognised one.
            if (all.Contains("USBLINK3") || all.Contains("LINK3") || file.StartsWith("NULN3")) return "USB-Link 3";
            if (all.Contains("USBLINK2") || all.Contains("LINK2") || file.StartsWith("NULN2")) return "USB-Link 2";
            return null;
        }

        //the GODIAG adapter models recognised by name
        static readonly string[] godiagModels = { "M2143", "GT101", "GD101", "GT108", "GT109" };

        public static string GodiagModel(string name, string dll)
        {
            string all = Squash(name), file = Squash(Path.GetFileNameWithoutExtension(dll ?? ""));
            // M2143 alone is enough for a match. The first entry in godiagModels order found in
            // either string wins, and with none found the bare family name is returned.
            bool godiag = all.Contains("GODIAG") || file.Contains("GODIAG")
                || all.Contains("M2143") || file.Contains("M2143");
            if (!godiag) return null;
            foreach (string model in godiagModels)
                if (all.Contains(model) || file.Contains(model)) return "GODIAG " + model;
            return "GODIAG";
        }

        //the name line the adapter list shows for a J2534 adapter
        public static string J2534Adapter(string name, string sub, string vendor, string dll)
        {
            // Name, sub-name and vendor together decide the model, but only the name and sub-name
            // decide the link suffix. NexiqModel is tried before GodiagModel, and null means
            // neither matched.
            string all = name + " " + sub + " " + vendor;
            string nexiq = NexiqModel(all, dll);
            if (nexiq != null) return "NEXIQ " + nexiq + LinkSuffix(name + " " + sub);
            string godiag = GodiagModel(all, dll);
            if (godiag != null) return godiag + LinkSuffix(name + " " + sub);
            return null;
        }

        //sort key for the adapter list: GODIAG entries after the others, wireless links last
        public static int AdapterOrder(string label)
        {
            // Keys run 0 to 2 for other entries and 10 to 12 for GODIAG ones, so a GODIAG USB
            // entry (10) still sorts after any Bluetooth entry of another family (2).
            int score = label.StartsWith("GODIAG") ? 10 : 0;
            return score + LinkOrder(label);
        }

        //the connection a Bluetooth/WiFi-titled adapter listing says it uses, "" for USB
        public static string LinkSuffix(string text)
        {
            // Bluetooth is checked first, so text naming both Bluetooth and WiFi gets the
            // Bluetooth suffix.
            string u = Squash(text);
            if (u.Contains("BLUETOOTH")) return " Bluetooth";
            if (u.Contains("WIFI") || u.Contains("WLAN")) return " WiFi";
            return "";
        }

        //USB entries first, then WiFi, then Bluetooth
        public static int LinkOrder(string name)
        {
            // Reads back the exact suffixes LinkSuffix appends, so it only ranks labels built with
            // them.
            return name.EndsWith(" Bluetooth") ? 2 : (name.EndsWith(" WiFi") ? 1 : 0);
        }

        //uppercase, no spaces or punctuation, so "USB-Link 2" and "USB Link2" meet
        static string Squash(string s)
        {
            var sb = new StringBuilder();
            string u = (s ?? "").ToUpperInvariant();
            foreach (char c in u) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        public static string ModuleName(int sa)
        {
            string n;
            // An address that isn't listed is written in decimal; for example, 200 gives "Module
            // at address 200".
            return SourceAddress.TryGetValue(sa, out n) ? n : "Module at address " + sa;
        }

        //module name for an OBD-II answer: the engine / transmission response IDs, or the
        //source address in a 29-bit diagnostic ID
        public static string ObdModuleName(int canId)
        {
            switch (canId)
            {
                case 0x7E8: return "Engine (ECM)";
                case 0x7E9: return "Transmission (TCM)";
            }
            // The mask ignores only the low byte, so a match with 0x18DAF100 leaves the sender's
            // address in that byte; 0x18DAF13D names "Aftertreatment / emissions". Other IDs are
            // written in hex with at least three digits, so 0x7EA gives "Module 7EA".
            if ((canId & 0x1FFFFF00) == 0x18DAF100) return ModuleName(canId & 0xFF);
            return "Module " + canId.ToString("X3");
        }

        //the one place an SPN + FMI pair is turned into read-out-loud text
        public static string SpnText(int spn, int fmi)
        {
            // Codes.Spn loads its tables on first use, so the first call here may read the
            // embedded resources and the user's file.
            return Codes.Spn(spn, fmi);
        }

        public static readonly Dictionary<int, string> SourceAddress = new Dictionary<int, string>
        {
            {0x00,"Engine #1"},{0x01,"Engine #2"},{0x03,"Transmission #1"},{0x0B,"Brakes (ABS)"},
            {0x0F,"Engine retarder"},{0x10,"Driveline retarder"},{0x11,"Cruise control"},{0x17,"Instrument cluster"},
            {0x21,"Body controller"},{0x28,"Exhaust retarder"},{0x31,"Cab controller"},{0x3D,"Aftertreatment / emissions"},
            {0xF9,"Service tool"},
        };

        //hand-picked SPN names; these win over the spn.txt list
        public static readonly Dictionary<int, string> Spn = new Dictionary<int, string>
        {
            {27,"EGR valve position"},{51,"Throttle position"},{84,"Vehicle speed"},{91,"Accelerator pedal position"},
            {94,"Fuel delivery pressure"},{97,"Water in fuel"},{98,"Engine oil level"},
            {100,"Engine oil pressure"},{102,"Boost / intake manifold pressure"},{105,"Intake manifold temperature"},
            {108,"Barometric pressure"},{110,"Engine coolant temperature"},{111,"Coolant level"},
            {157,"Fuel rail pressure"},{158,"Battery voltage (switched)"},{168,"Battery voltage"},
            {171,"Ambient air temperature"},{173,"Exhaust gas temperature"},{175,"Engine oil temperature"},
            {190,"Engine speed"},
            {412,"EGR temperature"},{629,"Engine controller (internal)"},{639,"J1939 data network"},
            {641,"Turbo (VGT) actuator"},{651,"Injector cylinder 1"},{652,"Injector cylinder 2"},
            {653,"Injector cylinder 3"},{654,"Injector cylinder 4"},{655,"Injector cylinder 5"},
            {656,"Injector cylinder 6"},{657,"Injector cylinder 7"},{658,"Injector cylinder 8"},
            {1127,"Turbo boost pressure"},{1761,"DEF tank level"},{2659,"EGR mass flow"},
            {3216,"NOx sensor (engine out / inlet)"},{3226,"NOx sensor (outlet)"},
            {3242,"DPF inlet temperature"},{3246,"DPF outlet temperature"},{3251,"DPF differential pressure"},
            {3361,"DEF dosing unit"},{3364,"DEF quality"},
            {3719,"DPF soot load"},{3720,"DPF ash load"},{4334,"DEF pressure"},
            {4364,"SCR conversion efficiency"},{4765,"DOC inlet temperature"},{5246,"SCR operator inducement (derate)"},
        };

        /// <summary>
        /// Indexed by FMI number, 0 to 31, and empty slots count as not listed. Codes.LoadTellerix
        /// overwrites entries from the code list on first load.
        /// </summary>
        public static readonly string[] Fmi = new string[]
        {
            "Data above normal range","Data below normal range","Erratic or intermittent data",
            "Voltage above normal / shorted high","Voltage below normal / shorted low",
            "Current low / open circuit","Current high / grounded circuit","Mechanical system not responding",
            "Abnormal frequency or pulse","Abnormal update rate","Abnormal rate of change","Root cause not known",
            "Bad device or component","Out of calibration","Special instructions",
            "Above normal (least severe)","Above normal (moderately severe)","Below normal (least severe)","Below normal (moderately severe)",
            "Received network data in error","Data drifted high","Data drifted low",
            "","","","","","","","","",
            "Condition exists",
        };

        //WMI prefixes -> maker
        static readonly Dictionary<string, string> Wmi = new Dictionary<string, string>
        {
            {"1M1","Mack"},{"1M2","Mack"},{"4V4","Volvo"},{"4V5","Volvo"},{"1HT","International"},
            {"3HS","International"},{"1GT","GMC"},{"1GB","Chevrolet"},{"1GC","Chevrolet"},{"3GC","Chevrolet"},
            {"3C6","Ram"},{"3C7","Ram"},{"1FT","Ford"},{"1FD","Ford"},{"3FR","Ford"},
            {"1FU","Freightliner"},{"3AK","Freightliner"},{"1XK","Kenworth"},{"1NK","Kenworth"},
            {"1XP","Peterbilt"},{"1NP","Peterbilt"},{"2NP","Peterbilt"},{"JHH","Hino"},{"5PV","Hino"},
            {"JAL","Isuzu"},{"54D","Isuzu"},{"WDA","Mercedes-Benz"},{"W1Y","Mercedes-Benz"},{"1HS","International"},
        };

        public static Dictionary<string, string> OfflineVin(string vin)
        {
            var d = new Dictionary<string, string>();
            // Anything other than exactly 17 characters gives an empty result; the WMI match and
            // the year lookup are case-sensitive, so a lowercase VIN yields no make or year.
            if (vin.Length != 17) return d;
            string maker;
            if (Wmi.TryGetValue(vin.Substring(0, 3), out maker)) d["Make"] = maker;
            // The tenth character is looked up in a 30-symbol cycle starting at A = 2010; I, O, Q,
            // U, Z and 0 aren't in it, so they give no year.
            int strict = "ABCDEFGHJKLMNPRSTVWXY123456789".IndexOf(vin[9]);
            if (strict >= 0)
            {
                int year = 2010 + strict;
                while (year > DateTime.Now.Year + 1) year -= 30;
                d["ModelYear"] = year.ToString();
            }
            return d;
        }

        public static bool LooksLikeVin(string v)
        {
            // Accepts only uppercase A to Z except I, O and Q, plus digits, exactly 17 long; null
            // gives false.
            return v != null && v.Length == 17 && v.All(c => (c >= 'A' && c <= 'Z' && c != 'I' && c != 'O' && c != 'Q') || (c >= '0' && c <= '9'));
        }
    }
}
