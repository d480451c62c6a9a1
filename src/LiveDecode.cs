/*
 * Decodes live engine readings from two sources, J1939 frames from heavy-duty vehicles and OBD-II
 * mode-01 replies from pickups, into named values in US units. Each decoded value goes to a
 * PutValue callback along with its group, name, format string and unit. A fixed catalog lists
 * every value with its group, PID and default flag. The user's selection is loaded lazily from a
 * text file under Session.DataDir and cached in a static set. PidsToPoll turns that selection into
 * the PIDs to request, each reply then goes through Obd, and Obd keeps the last barometric reading
 * in static state so manifold pressure can become boost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanraTec
{
    public static class LiveDecode
    {
        /// <summary>
        /// Group labels in display order; they must match the first string of each Catalog entry
        /// and of each put call for values to land in a group.
        /// </summary>
        public static readonly string[] Groups = { "Engine", "Fuel", "Air / turbo", "Emissions", "Transmission", "Vehicle", "DPF / DEF", "Trip / OBD status" };

        /// <summary>
        /// The second string of each entry is the name that put calls, Chosen and the saved file
        /// all use. The number is the decimal OBD-II PID that Obd switches on, so 12 is 0x0C,
        /// engine speed. Zero marks values that come only from J1939, and PidsToPoll skips them.
        /// Two entries may share a PID when one reply yields both: 11 (0x0B) gives manifold and
        /// boost pressure, and 124 (0x7C) gives DPF inlet and outlet temperatures. The last flag is
        /// the default selection.
        /// </summary>
        public static readonly List<LiveItem> Catalog = new List<LiveItem>
        {
            // Engine
            new LiveItem("Engine", "Engine speed", "Heavy duty + pickup", 12, true),
            new LiveItem("Engine", "Engine load", "Heavy duty + pickup", 4, true),
            new LiveItem("Engine", "Actual torque", "Heavy duty + pickup", 98, false),
            new LiveItem("Engine", "Driver demand torque", "Pickup (OBD-II)", 97, false),
            new LiveItem("Engine", "Reference torque", "Pickup (OBD-II)", 99, false),
            new LiveItem("Engine", "Accelerator pedal", "Heavy duty + pickup", 73, true),
            new LiveItem("Engine", "Throttle position", "Pickup (OBD-II)", 17, false),
            new LiveItem("Engine", "Coolant temp", "Heavy duty + pickup", 5, true),
            new LiveItem("Engine", "Oil temp", "Heavy duty + pickup", 92, true),
            new LiveItem("Engine", "Oil pressure", "Heavy duty", 0, true),
            new LiveItem("Engine", "Oil level", "Heavy duty", 0, false),
            new LiveItem("Engine", "Coolant level", "Heavy duty", 0, false),
            new LiveItem("Engine", "Cooling system pressure", "Heavy duty", 0, false),
            new LiveItem("Engine", "Engine hours", "Heavy duty", 0, true),
            new LiveItem("Engine", "Engine run time (this start)", "Pickup (OBD-II)", 31, false),
            new LiveItem("Engine", "Injection timing", "Pickup (OBD-II)", 93, false),
            // Fuel
            new LiveItem("Fuel", "Fuel rail pressure", "Pickup (OBD-II)", 35, true),
            new LiveItem("Fuel", "Fuel rail pressure (absolute)", "Pickup (OBD-II)", 89, false),
            new LiveItem("Fuel", "Fuel pressure (low side)", "Pickup (OBD-II)", 10, false),
            new LiveItem("Fuel", "Fuel delivery pressure", "Heavy duty", 0, false),
            new LiveItem("Fuel", "Fuel rate", "Heavy duty + pickup", 94, true),
            new LiveItem("Fuel", "Instant fuel economy", "Heavy duty", 0, false),
            new LiveItem("Fuel", "Fuel temp", "Heavy duty", 0, false),
            new LiveItem("Fuel", "Fuel level", "Heavy duty + pickup", 47, true),
            new LiveItem("Fuel", "Total fuel used", "Heavy duty", 0, false),
            new LiveItem("Fuel", "Short term fuel trim (bank 1)", "Pickup (OBD-II)", 6, false),
            new LiveItem("Fuel", "Long term fuel trim (bank 1)", "Pickup (OBD-II)", 7, false),
            // Air / turbo
            new LiveItem("Air / turbo", "Boost pressure", "Heavy duty + pickup", 11, true),
            new LiveItem("Air / turbo", "Manifold pressure (absolute)", "Pickup (OBD-II)", 11, false),
            new LiveItem("Air / turbo", "Intake manifold temp", "Heavy duty", 0, true),
            new LiveItem("Air / turbo", "Intake air temp", "Pickup (OBD-II)", 15, true),
            new LiveItem("Air / turbo", "Mass air flow", "Heavy duty + pickup", 16, false),
            new LiveItem("Air / turbo", "Air filter restriction", "Heavy duty", 0, false),
            new LiveItem("Air / turbo", "Barometric pressure", "Heavy duty + pickup", 51, false),
            new LiveItem("Air / turbo", "Outside air temp", "Heavy duty + pickup", 70, false),
            // Emissions
            new LiveItem("Emissions", "Exhaust gas temp", "Heavy duty + pickup", 120, true),
            new LiveItem("Emissions", "Commanded EGR", "Pickup (OBD-II)", 44, false),
            new LiveItem("Emissions", "EGR error", "Pickup (OBD-II)", 45, false),
            new LiveItem("Emissions", "EGR mass flow", "Heavy duty", 0, false),
            new LiveItem("Emissions", "NOx inlet (engine out)", "Heavy duty + pickup", 131, false),
            new LiveItem("Emissions", "NOx outlet (tailpipe)", "Heavy duty", 0, false),
            new LiveItem("Emissions", "DPF inlet temp", "Pickup (OBD-II)", 124, false),
            new LiveItem("Emissions", "DPF outlet temp", "Pickup (OBD-II)", 124, false),
            new LiveItem("Emissions", "Catalyst temp (bank 1 sensor 1)", "Pickup (OBD-II)", 60, false),
            // Transmission
            new LiveItem("Transmission", "Trans oil temp", "Heavy duty", 0, false),
            new LiveItem("Transmission", "Current gear", "Heavy duty", 0, false),
            new LiveItem("Transmission", "Selected gear", "Heavy duty", 0, false),
            new LiveItem("Transmission", "Output shaft speed", "Heavy duty", 0, false),
            new LiveItem("Transmission", "Input shaft speed", "Heavy duty", 0, false),
            // Vehicle
            new LiveItem("Vehicle", "Vehicle speed", "Heavy duty + pickup", 13, true),
            new LiveItem("Vehicle", "Battery voltage", "Heavy duty + pickup", 66, true),
            new LiveItem("Vehicle", "Charging voltage", "Heavy duty", 0, false),
            new LiveItem("Vehicle", "Odometer", "Heavy duty + pickup", 166, false),
            // DPF / DEF
            new LiveItem("DPF / DEF", "DPF soot load", "Heavy duty", 0, true),
            new LiveItem("DPF / DEF", "DPF ash load", "Heavy duty", 0, true),
            new LiveItem("DPF / DEF", "DEF tank level", "Heavy duty", 0, true),
            new LiveItem("DPF / DEF", "DEF tank temp", "Heavy duty", 0, true),
            // Trip / OBD status
            new LiveItem("Trip / OBD status", "Distance since codes cleared", "Pickup (OBD-II)", 49, false),
            new LiveItem("Trip / OBD status", "Distance with check engine light on", "Pickup (OBD-II)", 33, false),
            new LiveItem("Trip / OBD status", "Warm-ups since codes cleared", "Pickup (OBD-II)", 48, false),
            new LiveItem("Trip / OBD status", "Time since codes cleared", "Pickup (OBD-II)", 78, false),
            new LiveItem("Trip / OBD status", "Time with check engine light on", "Pickup (OBD-II)", 77, false),
        };

        private static HashSet<string> chosen; // created at first use

        private const string HD = "Heavy duty";
        private const string LD = "Pickup (OBD-II)";
        const string BOTH = "Heavy duty + pickup";
        private const string DEG = "°F";

        /// <summary>
        /// One catalog name per line; SaveChosen writes it and Chosen reads it back.
        /// </summary>
        static string ChoiceFile { get { return Path.Combine(Session.DataDir, "live-values.txt"); } }

        /// <summary>
        /// Returns the cached selection, building it on the first call or after ResetChosen.
        /// Callers get the cached set itself, not a copy.
        /// </summary>
        public static HashSet<string> Chosen()
        {
            if (chosen != null) return chosen;
            // Defaults come from each entry's flag; they stay the result when the file is missing
            // or reading it throws.
            var c = new HashSet<string>(Catalog.Where(x => x.Default).Select(x => x.Name));
            try
            {
                if (File.Exists(ChoiceFile))
                {
                    var all = new HashSet<string>(Catalog.Select(x => x.Name));
                    // An existing file replaces the defaults entirely. Lines are trimmed and names
                    // not in the catalog are dropped, so an empty file means nothing is chosen
                    // rather than falling back to defaults.
                    c = new HashSet<string>(File.ReadAllLines(ChoiceFile).Select(l => l.Trim()).Where(all.Contains));
                }
            }
            catch { }
            chosen = c;
            return chosen;
        }

        /// <summary>
        /// Duplicates in names collapse in the set. Names are not checked against the catalog here,
        /// but unknown ones are filtered out when the file is next read by a fresh Chosen call.
        /// </summary>
        public static void SaveChosen(IEnumerable<string> names)
        {
            // The cache is updated before writing, so the new selection holds for this session
            // even if the write fails and the error is swallowed.
            chosen = new HashSet<string>(names);
            try
            {
                Directory.CreateDirectory(Session.DataDir);
                File.WriteAllLines(ChoiceFile, chosen.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Deleting the file and clearing the cache makes the next Chosen call rebuild from catalog
        /// defaults.
        /// </summary>
        public static void ResetChosen()
        {
            try { File.Delete(ChoiceFile); } catch { }
            chosen = null;
        }

        // The OBD-II PIDs to poll: the chosen ones, minus any the engine says it
        // doesn't support (so the list stays to what's actually there).
        public static List<byte> PidsToPoll(HashSet<byte> supported)
        {
            // Only chosen entries with a nonzero PID contribute, and entries sharing a PID yield
            // it once.
            var set = new HashSet<byte>(Catalog.Where(c => c.Pid != 0 && Chosen().Contains(c.Name)).Select(c => c.Pid));
            // Boost is computed in Obd from the stored barometric value, so choosing boost alone
            // still polls 0x33.
            if (set.Contains(0x0B)) set.Add(0x33); // barometric pressure → also derive boost pressure
            // A null or empty supported set means no filtering. Sorting puts 0x0B ahead of 0x33,
            // so in the first polling round boost is not yet available; later rounds use the
            // previous round's barometric reading.
            return set.Where(p => supported == null || supported.Count == 0 || supported.Contains(p)).OrderBy(p => p).ToList();
        }

        // ---- decoders ----
        static double? U8(byte[] d, int i) { return i < d.Length && d[i] <= 250 ? (double?)d[i] : null; }
        /// <summary>
        /// Little-endian, as J1939 lays out multi-byte fields. Raw values above 64255 (0xFAFF) and
        /// reads past the end give null. For example, bytes 0x20, 0x1C make 0x1C20 = 7200.
        /// </summary>
        static double? U16(byte[] d, int i) { if (i + 1 >= d.Length) return null; int v = d[i] | (d[i + 1] << 8); return v <= 64255 ? (double?)v : null; }
        /// <summary>
        /// Same as U16 over four bytes; values above 0xFAFFFFFF or reads past the end give null.
        /// </summary>
        static double? U32(byte[] d, int i) { if (i + 3 >= d.Length) return null; uint v = (uint)(d[i] | (d[i + 1] << 8) | (d[i + 2] << 16) | (d[i + 3] << 24)); return v <= 4211081215u ? (double?)v : null; }
        /// <summary>
        /// Linear scaling raw × k + off that carries null through. For example, an EEC1 raw speed
        /// of 7200 × 0.125 gives 900 rpm.
        /// </summary>
        static double? Mul(double? v, double k, double off = 0) { return v.HasValue ? (double?)(v.Value * k + off) : null; }
        /// <summary>
        /// Celsius to Fahrenheit, null-preserving; 27 °C becomes 80.6 °F.
        /// </summary>
        static double? F(double? c) { return c.HasValue ? (double?)(c.Value * 9.0 / 5.0 + 32.0) : null; }
        /// <summary>
        /// kPa to psi, null-preserving.
        /// </summary>
        static double? Psi(double? kpa) { return kpa.HasValue ? (double?)(kpa.Value * 0.145038) : null; }
        /// <summary>
        /// Raw 125 maps to gear 0, 126 to 1, and 124 to −1.
        /// </summary>
        static double? Gear(double? v) { return v.HasValue && v.Value <= 250 ? (double?)(v.Value - 125.0) : null; }

        // SAE J1939 (heavy-duty) parameters, bytes scaled per the standard.
        public static void J1939(Rp1210.Frame f, PutValue put)
        {
            // Fields whose bytes hold a not-available code, or lie beyond the data, reach put as
            // null values. PGNs not listed are ignored.
            var d = f.Data;
            switch (f.Pgn)
            {
                case 61444: // EEC1 engine speed
                    // Cases with this check accept only frames from source address 0. The other
                    // cases take the PGN from any sender, so values may come from more than one
                    // source.
                    if (f.Source != 0) return; // engine (source 0) only
                    put("Engine", "Engine speed", Mul(U16(d, 3), 0.125), "0", "rpm");
                    put("Engine", "Actual torque", Mul(U8(d, 2), 1, -125), "0", "%");
                    break;
                case 61443: // accelerator pedal position
                    if (f.Source != 0) return;
                    put("Engine", "Accelerator pedal", Mul(U8(d, 1), 0.4), "0", "%");
                    put("Engine", "Engine load", U8(d, 2), "0", "%");
                    break;
                case 65253: // engine hours
                    if (f.Source != 0) return;
                    put("Engine", "Engine hours", Mul(U32(d, 0), 0.05), "0.0", "h");
                    break;
                case 65262: // engine temperatures
                    if (f.Source != 0) return;
                    // Temperatures come in either one byte at 1 °C per bit offset by −40, or two
                    // bytes at 0.03125 °C per bit offset by −273. For example, a two-byte raw
                    // value of 9600 gives 300 − 273 = 27 °C, which is 80.6 °F.
                    put("Engine", "Coolant temp", F(Mul(U8(d, 0), 1, -40)), "0", DEG);
                    put("Fuel", "Fuel temp", F(Mul(U8(d, 1), 1, -40)), "0", DEG);
                    put("Engine", "Oil temp", F(Mul(U16(d, 2), 0.03125, -273)), "0", DEG);
                    break;
                case 65263: // engine fluids
                    if (f.Source != 0) return;
                    // Pressures are scaled to kPa first (4, 2 or 0.05 kPa per bit here) and then
                    // converted to psi.
                    put("Fuel", "Fuel delivery pressure", Psi(Mul(U8(d, 0), 4)), "0", "psi");
                    put("Engine", "Oil level", Mul(U8(d, 2), 0.4), "0", "%");
                    put("Engine", "Oil pressure", Psi(Mul(U8(d, 3), 4)), "0", "psi");
                    put("Engine", "Cooling system pressure", Psi(Mul(U8(d, 6), 2)), "0.0", "psi");
                    put("Engine", "Coolant level", Mul(U8(d, 7), 0.4), "0", "%");
                    break;
                case 65270: // inlet / exhaust
                    if (f.Source != 0) return;
                    put("Air / turbo", "Boost pressure", Psi(Mul(U8(d, 1), 2)), "0.0", "psi");
                    put("Air / turbo", "Intake manifold temp", F(Mul(U8(d, 2), 1, -40)), "0", DEG);
                    put("Air / turbo", "Air filter restriction", Psi(Mul(U8(d, 4), 0.05)), "0.00", "psi");
                    put("Emissions", "Exhaust gas temp", F(Mul(U16(d, 5), 0.03125, -273)), "0", DEG);
                    break;
                case 65266: // fuel rate × economy
                    if (f.Source != 0) return;
                    // The factor is 0.05 L/h per bit times 0.264172 gallons per litre.
                    put("Fuel", "Fuel rate", Mul(U16(d, 0), 0.0132086, 0), "0.0", "gal/h");
                    // The factor is 1/512 km/L per bit converted to miles per US gallon.
                    put("Fuel", "Instant fuel economy", Mul(U16(d, 2), 0.00459403515625), "0.0", "mpg");
                    break;
                case 65257: // fuel consumption
                    if (f.Source != 0) return;
                    // The factor is 0.5 L per bit times 0.264172 gallons per litre.
                    put("Fuel", "Total fuel used", Mul(U32(d, 4), 0.132086), "0", "gal");
                    break;
                case 65272: // transmission fluids
                    put("Transmission", "Trans oil temp", F(Mul(U16(d, 4), 0.03125, -273)), "0", DEG);
                    break;
                case 65265: // vehicle speed
                    // Raw speed is 1/256 km/h per bit, converted to mph.
                    put("Vehicle", "Vehicle speed", Mul(U16(d, 1), 0.621371 / 256.0), "0", "mph");
                    break;
                case 65271: // body voltages
                    put("Vehicle", "Charging voltage", Mul(U16(d, 2), 0.05), "0.0", "V");
                    put("Vehicle", "Battery voltage", Mul(U16(d, 4), 0.05), "0.0", "V");
                    break;
                case 65276: // fuel level
                    put("Fuel", "Fuel level", Mul(U8(d, 1), 0.4), "0", "%");
                    break;
                case 65269: // barometric pressure
                    put("Air / turbo", "Barometric pressure", Psi(Mul(U8(d, 0), 0.5)), "0.0", "psi");
                    put("Air / turbo", "Outside air temp", F(Mul(U16(d, 3), 0.03125, -273)), "0", DEG);
                    break;
                case 64891: // PGN 64891 (0xFD7B) — DPF / soot load
                    put("DPF / DEF", "DPF soot load", U8(d, 0), "0", "%");
                    put("DPF / DEF", "DPF ash load", U8(d, 1), "0", "%");
                    break;
                case 65110: // PGN 65110 (0xFE56) — DEF tank
                    put("DPF / DEF", "DEF tank level", Mul(U8(d, 0), 0.4), "0", "%");
                    put("DPF / DEF", "DEF tank temp", F(Mul(U8(d, 1), 1, -40)), "0", DEG);
                    break;
                case 65248: // PGN 65248 (0xFEE0) — total vehicle distance
                    // Raw distance is 0.125 km per bit, converted to miles.
                    put("Vehicle", "Odometer", Mul(U32(d, 4), 0.125 * 0.621371), "0", "mi");
                    break;
                case 61445: // PGN 61445 (0xF005) — ETC1 transmission
                    // Both gear fields pass through Gear, so raw 125 reads as 0.
                    put("Transmission", "Selected gear", Gear(U8(d, 0)), "0", "");
                    put("Transmission", "Current gear", Gear(U8(d, 3)), "0", "");
                    break;
                case 61442: // PGN 61442 (0xF002) — ETC2
                    put("Transmission", "Output shaft speed", Mul(U16(d, 1), 0.125), "0", "rpm");
                    put("Transmission", "Input shaft speed", Mul(U16(d, 5), 0.125), "0", "rpm");
                    break;
                case 61450: // PGN 61450 (0xF00A) — inlet mass-flow sensor (EGR / MAF)
                    if (f.Source != 0) return;
                    // The factor is 0.05 kg/h per bit, divided by 60 for per-minute and multiplied
                    // by 2.20462 for pounds.
                    put("Emissions", "EGR mass flow", Mul(U16(d, 0), 0.05 / 60.0 * 2.20462), "0.0", "lb/min");
                    put("Air / turbo", "Mass air flow", Mul(U16(d, 2), 0.05 / 60.0 * 2.20462), "0.0", "lb/min");
                    break;
                case 61454: // PGN 61454 (0xF00E) — NOx engine out
                    // The scale is 0.05 ppm per bit with a −200 offset, so raw 4000 gives 0 ppm.
                    put("Emissions", "NOx inlet (engine out)", Mul(U16(d, 0), 0.05, -200), "0", "ppm");
                    break;
                case 61455: // PGN 61455 (0xF00F) — NOx outlet
                    put("Emissions", "NOx outlet (tailpipe)", Mul(U16(d, 0), 0.05, -200), "0", "ppm");
                    break;
            }
        }

        /// <summary>
        /// Static and shared by all Obd calls. It stays null until a 0x33 reply arrives and then
        /// holds the latest value in kPa.
        /// </summary>
        static double? baro; // barometric pressure (PID 0x33), used to derive boost

        /// <summary>OBD-II pickup mode-01 PID, scaled per SAE J1979.</summary>
        public static void Obd(byte pid, byte[] r, PutValue put)
        {
            // A, B: single data bytes (0 if the response is too short — leaves 0.0 rather than an error)
            Func<int, double> B = i => r.Length > 2 + i ? r[2 + i] : 0;
            // Data bytes start at r[2]. HasA means at least two data bytes, HasB at least three,
            // and HasC at least five. Cases that read one byte have no length check and see 0 on a
            // short reply.
            bool HasA = r.Length >= 4, HasB = r.Length >= 5;
            bool HasC = r.Length >= 7;
            double A = B(0), Bv = B(1);
            // Checks the two-byte big-endian value at data offset j. It rejects 65535 and anything
            // at or above 10400, which after the /10 − 40 temperature scaling is 1000 °C or more.
            Func<int, bool> valOk = j =>
            {
                int v = (int)(B(j) * 256 + B(j + 1)); return v != 65535 && v < 10400;
            };
            switch (pid)
            {
                case 0x04: put("Engine", "Engine load", A * 100.0 / 255, "0", "%"); break;
                // A raw byte of 0 (−40 °C) is skipped here and in the other one-byte temperature
                // PIDs, so no reading is reported for it.
                case 0x05: if (A != 0) put("Engine", "Coolant temp", F(A - 40), "0", DEG); break;
                // 128 is 0 %, 0 is −100 %, and 255 is about +99.2 %.
                case 0x06: put("Fuel", "Short term fuel trim (bank 1)", (A - 128) * 100.0 / 128.0, "0.0", "%"); break;
                case 0x07: put("Fuel", "Long term fuel trim (bank 1)", (A - 128) * 100.0 / 128.0, "0.0", "%"); break;
                case 0x0A: put("Fuel", "Fuel pressure (low side)", Psi(A * 3), "0", "psi"); break;
                case 0x59: if (HasA) put("Fuel", "Fuel rail pressure (absolute)", Psi((A * 256 + Bv) * 10), "0", "psi"); break;
                case 0x0B:
                    // Raw 0xFE and 0xFF are not reported.
                    if (A >= 0xFE) break;
                    put("Air / turbo", "Manifold pressure (absolute)", Psi(A), "0.0", "psi");
                    // Boost is manifold absolute minus barometric, both in kPa. For example, 150 −
                    // 100 gives 50 kPa, which is 7.25 psi.
                    if (baro != null) put("Air / turbo", "Boost pressure", Psi(A - baro.Value), "0.0", "psi");
                    break;
                // Two-byte values are big-endian here, unlike J1939. For example, A = 0x1A and B =
                // 0xF8 give 6904 / 4 = 1726 rpm.
                case 0x0C: if (HasA) put("Engine", "Engine speed", (A * 256 + Bv) / 4, "0", "rpm"); break;
                case 0x0D: put("Vehicle", "Vehicle speed", A * 0.621371, "0", "mph"); break;
                case 0x0F: if (A != 0) put("Air / turbo", "Intake air temp", F(A - 40), "0", DEG); break;
                // Raw is 0.01 g/s per bit; 0.132277 converts g/s to lb/min.
                case 0x10: if (HasA) put("Air / turbo", "Mass air flow", (A * 256 + Bv) / 100.0 * 0.132277, "0.0", "lb/min"); break;
                case 0x11: put("Engine", "Throttle position", A * 100.0 / 255, "0", "%"); break;
                // Raw is in seconds; dividing by 60 gives minutes.
                case 0x1F: if (HasA) put("Engine", "Engine run time (this start)", (A * 256 + Bv) / 60.0, "0", "min"); break;
                // Raw kilometres converted to miles, as in 0x31.
                case 0x21: if (HasA) put("Trip / OBD status", "Distance with check engine light on", (A * 256 + Bv) * 0.621371, "0", "mi"); break;
                case 0x23: if (HasA) put("Fuel", "Fuel rail pressure", Psi((A * 256 + Bv) * 10), "0", "psi"); break;
                case 0x2C: put("Emissions", "Commanded EGR", A * 100.0 / 255, "0", "%"); break;
                case 0x2D: put("Emissions", "EGR error", A * 100.0 / 128 - 100, "0", "%"); break;
                case 0x2F: put("Fuel", "Fuel level", A * 100.0 / 255, "0", "%"); break;
                case 0x30: put("Trip / OBD status", "Warm-ups since codes cleared", A, "0", ""); break;
                case 0x31: if (HasA) put("Trip / OBD status", "Distance since codes cleared", (A * 256 + Bv) * 0.621371, "0", "mi"); break;
                case 0x33: baro = A; put("Air / turbo", "Barometric pressure", Psi(A), "0.0", "psi"); break;
                case 0x3C: if (HasA && valOk(0)) put("Emissions", "Catalyst temp (bank 1 sensor 1)", F((A * 256 + Bv) / 10.0 - 40), "0", DEG); break;
                case 0x42: if (HasA) put("Vehicle", "Battery voltage", (A * 256 + Bv) / 1000.0, "0.0", "V"); break;
                case 0x46: if (A != 0) put("Air / turbo", "Outside air temp", F(A - 40), "0", DEG); break;
                case 0x49: put("Engine", "Accelerator pedal", A * 100.0 / 255, "0", "%"); break;
                case 0x4D: if (HasA) put("Trip / OBD status", "Time with check engine light on", A * 256 + Bv, "0", "min"); break;
                case 0x4E: if (HasA) put("Trip / OBD status", "Time since codes cleared", A * 256 + Bv, "0", "min"); break;
                case 0x5C: if (A != 0) put("Engine", "Oil temp", F(A - 40), "0", DEG); break;
                case 0x5D: if (HasA) put("Engine", "Injection timing", (A * 256 + Bv) / 128.0 - 210, "0.0", "deg"); break;
                // Raw is 0.05 L/h per bit, then converted to gallons.
                case 0x5E: if (HasA) put("Fuel", "Fuel rate", (A * 256 + Bv) / 20.0 * 0.264172, "0.0", "gal/h"); break;
                case 0x61: put("Engine", "Driver demand torque", A - 125, "0", "%"); break;
                case 0x62: put("Engine", "Actual torque", A - 125, "0", "%"); break;
                case 0x63: if (HasA) put("Engine", "Reference torque", (A * 256 + Bv) * 0.737562, "0", "lb-ft"); break; // N·m→lb-ft
                // Here r[2] is a support bitmask rather than a value. Bit 0 means sensor 1's
                // reading follows in the next two bytes, which use the same /10 − 40 °C scale and
                // validity check as 0x3C.
                case 0x78: if (HasB && (r[2] & 1) != 0 && valOk(1)) put("Emissions", "Exhaust gas temp", F((Bv * 256 + B(2)) / 10.0 - 40), "0", DEG); break;
                case 0x7C:
                    if (HasB && (r[2] & 1) != 0 && valOk(1)) put("Emissions", "DPF inlet temp", F((Bv * 256 + B(2)) / 10.0 - 40), "0", DEG);
                    // Bit 1 flags sensor 2, whose reading sits in data bytes 3 and 4 and therefore
                    // needs the longer HasC reply.
                    if (HasC && (r[2] & 2) != 0 && valOk(3)) put("Emissions", "DPF outlet temp", F((B(3) * 256 + B(4)) / 10.0 - 40), "0", DEG);
                    break;
                case 0x83: if (HasB && (r[2] & 1) != 0 && valOk(1)) put("Emissions", "NOx inlet (engine out)", Bv * 256 + B(2), "0", "ppm"); break;
                // A four-byte big-endian count in tenths of a kilometre, converted to miles. It
                // needs all four data bytes.
                case 0xA6: if (r.Length >= 6) put("Vehicle", "Odometer", (uint)(r[2] << 24 | r[3] << 16 | r[4] << 8 | r[5]) / 10.0 * 0.621371, "0", "mi"); break;
            }
        }
    }
}
