/*
 * Unit tests for rules that need no truck: code description lookups in Codes, DM byte decoding in
 * Rp1210, J1939 and OBD live-value scaling in LiveDecode, the chosen-PID list, adapter naming and
 * order in Lookup, and VIN checks and offline decoding. Put gathers whatever a decoder reports
 * through its PutValue callback into a map from display name to "value unit" text, so each test
 * reads results by name. Only the chosen-PID test touches saved state, and it resets that state in
 * finally.
 */
using System.Collections.Generic;
using Xunit;

namespace LanraTec.Tests
{
    /// <summary>The rules the scan jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void ObdDescriptionsComeFromEachTierThenTheGroupText()
        {
            // The lower-case "p0420" still resolves, so code lookup ignores case.
            Assert.Equal("Catalyst efficiency below threshold, bank 1", Codes.Obd("p0420"));
            Assert.Equal("Tellerix code list (generic description)", Codes.ObdSource("P0420"));
            // This one comes from the built-in tier rather than the code list.
            Assert.Equal("System too lean (bank 1)", Codes.Obd("P0171"));
            Assert.Equal("Built-in generic description", Codes.ObdSource("P0171"));
            Assert.Equal("Cylinder 5 misfire detected", Codes.Obd("P0305"));
            // A row that names a make is not generic, so P1000 has no entry.
            Assert.Equal(Codes.NotAvailable, Codes.ObdSource("P1000"));
            // Codes with no entry get a group description chosen from the code's letter and
            // digits, as the following cases show.
            Assert.EndsWith("(maker-specific powertrain code: use the maker's service info)", Codes.Obd("P1000"));
            Assert.EndsWith("(generic powertrain code, transmission group)", Codes.Obd("P0799"));
            Assert.EndsWith("(maker-specific network code: use the maker's service info)", Codes.Obd("U1234"));
            Assert.EndsWith("(generic chassis code)", Codes.Obd("C0999"));
            // A code too short to place in a group gets the bare NotAvailable text.
            Assert.Equal(Codes.NotAvailable, Codes.Obd("P04"));
        }

        [Fact]
        public void SpnDescriptionsJoinTheParameterAndTheFailureMode()
        {
            // The code list's FMI 16 meaning replaces the built-in one.
            Assert.Equal("Diesel particulate filter 1 soot load percent: Data valid but above normal operating range, moderately severe level", Codes.Spn(3719, 16));
            // The source is named by the tier that supplied the FMI meaning.
            Assert.StartsWith("Tellerix code list", Codes.SpnSource(3719, 16));
            // Both parts come from the built-in tier.
            Assert.Equal("Engine oil pressure: Data below normal range", Codes.Spn(100, 1));
            Assert.StartsWith("Built-in", Codes.SpnSource(100, 1));
            Assert.Equal("Fuel temperature: Data above normal range", Codes.Spn(174, 0));
            Assert.Equal("DPF differential pressure: Erratic or intermittent data", Codes.Spn(3251, 2));
            // An unknown maker-specific SPN still names its number and the failure mode.
            Assert.Equal(Codes.NotAvailable + " (maker-specific SPN 520372). Failure mode: Mechanical system not responding", Codes.Spn(520372, 7));
            // An FMI with no meaning is shown by its number.
            Assert.EndsWith("(SPN 9999). Failure mode: FMI 25 (failure mode not listed)", Codes.Spn(9999, 25));
        }

        [Fact]
        public void DmEntriesDecodeToSpnFmiAndCount()
        {
            // Lamps, then SPN 110 FMI 0 x2, SPN 0 (no fault), SPN 520372 FMI 7 x1 with its top SPN bits, a 3-byte tail.
            var d = new byte[] { 0x04, 0xFF, 0x6E, 0x00, 0x00, 0x82, 0, 0, 0, 0, 0xB4, 0xF0, 0xE7, 0x01, 0x11, 0x22, 0x33 };
            // The module name and status are passed in and copied onto every decoded fault.
            var f = Rp1210.DecodeDm(d, "Engine #1", "Previous");
            Assert.Equal(2, f.Count);
            Assert.Equal("SPN 110 FMI 0", f[0].Code);
            Assert.Equal(2, f[0].Count);   // the CM bit is dropped
            Assert.Equal("SPN 520372 FMI 7", f[1].Code);
            Assert.Equal("Engine #1", f[1].Module);
            Assert.Equal("Previous", f[1].Status);
            // This message yields no faults at all.
            Assert.Empty(Rp1210.DecodeDm(new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, "x", "Active"));
        }

        /// <summary>
        /// A null value means not available and adds no key, so a missing name in the map is how
        /// the tests see a skipped value. The rest formats with the given pattern and appends a
        /// space and the unit, so 800 with "0" and "rpm" becomes "800 rpm".
        /// </summary>
        static Dictionary<string, string> Put(System.Action<PutValue> decode)
        {
            var got = new Dictionary<string, string>();
            decode((g, name, v, fmt, unit) => { if (v != null) got[name] = v.Value.ToString(fmt) + " " + unit; });
            return got;
        }

        /// <summary>
        /// Builds a J1939 frame from its PGN, source address and data bytes.
        /// </summary>
        static Rp1210.Frame Frame(int pgn, int sa, params byte[] d) { return new Rp1210.Frame { Pgn = pgn, Source = sa, Data = d }; }

        [Fact]
        public void J1939LiveValuesAreScaledAndNotAvailableValuesSkipped()
        {
            // One frame gives two values, engine speed and actual torque.
            var eec1 = Put(p => LiveDecode.J1939(Frame(61444, 0, 0xF0, 0x7D, 0xAF, 0x00, 0x19, 0, 0xFF, 0xFF), p));
            Assert.Equal("800 rpm", eec1["Engine speed"]);
            Assert.Equal("50 %", eec1["Actual torque"]);
            // Engine PGNs from another source are dropped.
            Assert.Empty(Put(p => LiveDecode.J1939(Frame(61444, 3, 0xF0, 0x7D, 0xAF, 0x00, 0x19, 0, 0xFF, 0xFF), p)));
            var temps = Put(p => LiveDecode.J1939(Frame(65262, 0, 130, 0xFF, 0x00, 0x2C, 0xFF, 0xFF, 0xFF, 0xFF), p));
            Assert.Equal("194 °F", temps["Coolant temp"]);
            Assert.Equal("174 °F", temps["Oil temp"]);
            Assert.False(temps.ContainsKey("Fuel temp"));   // 0xFF: not available
            Assert.Equal("13.2 gal/h", Put(p => LiveDecode.J1939(Frame(65266, 0, 0xE8, 0x03, 0xFF, 0xFF), p))["Fuel rate"]);
            Assert.Equal("10000.0 h", Put(p => LiveDecode.J1939(Frame(65253, 0, 0x40, 0x0D, 0x03, 0x00), p))["Engine hours"]);
            // The gear text is trimmed before the compare, so any padding the decoder adds is
            // ignored.
            Assert.Equal("1", Put(p => LiveDecode.J1939(Frame(61445, 3, 126, 0, 0, 126, 0, 0, 0, 0), p))["Current gear"].Trim());
            // This decodes from source address 17, so the source filter applies to the engine PGNs
            // only.
            Assert.Equal("62 mph", Put(p => LiveDecode.J1939(Frame(65265, 17, 0xFF, 0x00, 0x64), p))["Vehicle speed"]);
            // A frame too short for its field gives nothing.
            Assert.Empty(Put(p => LiveDecode.J1939(Frame(65265, 17, 0xFF, 0x00), p)));
        }

        [Fact]
        public void ObdLiveValuesAreScaledAndShortOrMissingValuesSkipped()
        {
            // OBD-II mode 01 replies start with 0x41 and the PID; a reply that ends after those
            // two bytes gives nothing.
            Assert.Equal("800 rpm", Put(p => LiveDecode.Obd(0x0C, new byte[] { 0x41, 0x0C, 0x0C, 0x80 }, p))["Engine speed"]);
            Assert.Empty(Put(p => LiveDecode.Obd(0x0C, new byte[] { 0x41, 0x0C }, p)));
            // A coolant reply of 0x00 is skipped as well.
            Assert.Empty(Put(p => LiveDecode.Obd(0x05, new byte[] { 0x41, 0x05, 0x00 }, p)));
            Assert.Equal("194 °F", Put(p => LiveDecode.Obd(0x05, new byte[] { 0x41, 0x05, 130 }, p))["Coolant temp"]);
            Assert.Equal("12.5 V", Put(p => LiveDecode.Obd(0x42, new byte[] { 0x41, 0x42, 0x30, 0xC0 }, p))["Battery voltage"]);
            // PID 7C: only sensors marked present, and not the 0xFFFF reading.
            var dpf = Put(p => LiveDecode.Obd(0x7C, new byte[] { 0x41, 0x7C, 0x03, 0x1A, 0x90, 0xFF, 0xFF }, p));
            Assert.Equal("1184 °F", dpf["DPF inlet temp"]);
            Assert.False(dpf.ContainsKey("DPF outlet temp"));
        }

        [Fact]
        public void PidsToPollAreTheChosenOnesTheEngineSupports()
        {
            // SaveChosen stores the chosen names; the finally block resets them so other tests see
            // the defaults.
            LiveDecode.SaveChosen(new[] { "Engine speed", "Boost pressure", "Oil pressure", "Coolant temp" });
            try
            {
                // With no supported set, every chosen PID comes back in ascending PID order, not
                // in the order the names were given; with a set, only the PIDs in that set are
                // kept.
                Assert.Equal(new byte[] { 0x05, 0x0B, 0x0C, 0x33 }, LiveDecode.PidsToPoll(null).ToArray());
                Assert.Equal(new byte[] { 0x0C }, LiveDecode.PidsToPoll(new HashSet<byte> { 0x0C, 0x0D }).ToArray());
            }
            finally { LiveDecode.ResetChosen(); }
            // After the reset, the default list includes a name that the saved list did not have.
            Assert.Contains("Vehicle speed", LiveDecode.Chosen());
        }

        [Fact]
        public void AdapterNamesAndOrder()
        {
            // The model comes from the device description, or from the DLL name when the
            // description is empty; an unknown model gives null.
            Assert.Equal("USB-Link 2", Lookup.NexiqModel("NEXIQ Technologies USB Link2", null));
            Assert.Equal("USB-Link 3", Lookup.NexiqModel("", "NULN3R32.dll"));
            Assert.Null(Lookup.NexiqModel("NEXIQ Pocket iQ", null));
            // Known device strings map to a display name, and an unrecognised vendor gives null.
            Assert.Equal("GODIAG GT101", Lookup.J2534Adapter("GODIAG GT101 J2534", "GT101", "GODIAG", "gt101.dll"));
            Assert.Equal("NEXIQ USB-Link 3 WiFi", Lookup.J2534Adapter("USB-Link 3 WiFi", "NX3", "NEXIQ", ""));
            Assert.Equal("GODIAG Bluetooth", Lookup.J2534Adapter("Bluetooth WiFi cable", "x", "GODIAG", ""));
            Assert.Null(Lookup.J2534Adapter("Other Box", "x", "Other", "box.dll"));
            var names = new List<string> { "GODIAG GT101 Bluetooth", "GODIAG GT101", "NEXIQ USB-Link 2 WiFi", "NEXIQ USB-Link 2" };
            // Sorting by AdapterOrder puts each wired model ahead of its wireless one, and one
            // maker's models ahead of the other's, whatever the input order.
            names.Sort((a, b) => Lookup.AdapterOrder(a).CompareTo(Lookup.AdapterOrder(b)));
            Assert.Equal(new[] { "NEXIQ USB-Link 2", "NEXIQ USB-Link 2 WiFi", "GODIAG GT101", "GODIAG GT101 Bluetooth" }, names);
        }

        [Fact]
        public void VinChecksAndOfflineDecode()
        {
            // A VIN must be 17 upper-case characters without the letter O.
            Assert.True(Lookup.LooksLikeVin("1XKYD49X5LJ412345"));
            Assert.False(Lookup.LooksLikeVin("1XKYD49X5LJ41234"));    // 16 characters
            Assert.False(Lookup.LooksLikeVin("1XKYD49O5LJ412345"));   // O
            Assert.False(Lookup.LooksLikeVin("1xkyd49x5lj412345"));   // lower case
            // The offline decode gets the make and the model year from the VIN alone.
            var v = Lookup.OfflineVin("1XKYD49X5LJ412345");
            Assert.Equal("Kenworth", v["Make"]);
            Assert.Equal("2020", v["ModelYear"]);
            // Under the VIN standard, the 10th character is the model year code: "9" gives 2009,
            // and "U" is no year code, so the key is left out.
            Assert.Equal("2009", Lookup.OfflineVin("ZZZZZZZZZ9Z000000")["ModelYear"]);
            Assert.False(Lookup.OfflineVin("ZZZZZZZZZUZ000000").ContainsKey("ModelYear"));
            // An invalid VIN decodes to an empty map.
            Assert.Empty(Lookup.OfflineVin("1XKYD49X5LJ41234"));
        }
    }
}
