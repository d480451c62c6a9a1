/*
 * Integration tests that run whole jobs through Session against truck description files, both the
 * fixed heavy-duty truck and pickup files and files written on the fly by Stand.TruckFile, and
 * against the online VIN decoder. Stand.Connect opens a session for a file and returns its first
 * scan through the out argument. Each test checks the results as the app would show them: modules,
 * faults, live values, clear messages and saved reports. Environment variables and
 * working-directory changes made here stay in place for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace LanraTec.Tests
{
    /// <summary>The scan jobs through Session, the adapter classes and the stand-in drivers.</summary>
    public class HeavyDutyTests
    {
        static readonly string Truck = Path.Combine(Stand.Stubs, "truck.txt");
        const string Vin = "1XKYD49X5LJ412345";

        [Fact]
        public void AutoScanReadsTheTruckAndSavesAReport()
        {
            // The files already there are listed first, so the new report can be picked out with
            // Except.
            string reports = Path.Combine(Session.DataDir, "Reports");
            var before = Directory.Exists(reports) ? Directory.GetFiles(reports) : new string[0];
            ScanResult r;
            using (var s = Stand.Connect(Truck, true, false, out r))
            {
                Assert.Equal("heavy", s.Kind);
                // The adapter text carries the connection setting it was opened with.
                Assert.Equal("NEXIQ USB-Link 2 (J1939:Baud=Auto)", r.Adapter);
                Assert.Equal(Vin, r.Vin);
                // The online decoder didn't answer, so the offline decode stands.
                Assert.Equal("Kenworth", r.Vehicle["Make"]);
                // Five modules, listed in ascending source-address order.
                Assert.Equal(new[] { "SA 0", "SA 3", "SA 11", "SA 23", "SA 61" }, r.Modules.Select(m => m.Address));
                Assert.Equal(new[] { "Make PACCAR   Model MX-13", "Part # 2218741PE", "Serial E1234567", "Unit # T-4412",
                    "Software MX13 1.4.2 / CAL 88401", "VIN in module " + Vin }, r.Modules[0].Lines());
                // A module that answers without identifying itself gets this single line.
                Assert.Equal("Answered on the network, gave no ID info", r.Modules[3].Lines().Single());
                // 3 active plus 5 previous make the 8 that the saved report's heading counts.
                Assert.Equal(3, r.Faults.Count(f => f.Status == "Active"));
                Assert.Equal(5, r.Faults.Count(f => f.Status == "Previous"));
                var dpf = r.Faults.Single(f => f.Code == "SPN 3251 FMI 2");
                Assert.Equal("Engine #1", dpf.Module);
                Assert.Equal("Active", dpf.Status);
                Assert.Equal(4, dpf.Count);
                Assert.Equal("DPF differential pressure: Erratic or intermittent data", dpf.Description);
                Assert.Equal("Aftertreatment / emissions", r.Faults.Single(f => f.Code == "SPN 520372 FMI 7").Module);
            }
            // The report file name ends with "_" and the VIN; Single requires exactly one new
            // file.
            string report = Directory.GetFiles(reports, "*_" + Vin + ".txt").Except(before).Single();
            Assert.Contains("FAULT CODES (8)", File.ReadAllText(report));
        }

        [Fact]
        public void FetchVinReadsTheVinAlone()
        {
            ScanResult r;
            using (Stand.Connect(Truck, true, true, out r))
            {
                Assert.Equal(Vin, r.Vin);
                // Only the VIN is asked for: broadcast DM1 codes show, previous codes and IDs don't.
                Assert.DoesNotContain(r.Faults, f => f.Status == "Previous");
                // No module's identity was read.
                Assert.All(r.Modules, m => Assert.Equal("", m.Make));
            }
        }

        [Fact]
        public void ClearCodesThenTheRereadShowsNone()
        {
            ScanResult r;
            using (var s = Stand.Connect(Truck, true, true, out r))
            {
                // A heavy-duty clear sends both the active and the previous clear and asks for a
                // reread instead of claiming success.
                Assert.Equal("All modules: clear sent (J1939 DM11 active + DM3 previous). Re-read to confirm.", s.ClearCodes());
                var after = s.Rescan(false);
                Assert.Empty(after.Faults);
                // The modules and the adapter are the same after the reread.
                Assert.Equal(5, after.Modules.Count);
                Assert.Equal("NEXIQ USB-Link 2 (J1939:Baud=Auto)", after.Adapter);
            }
        }

        [Fact]
        public void LiveDataDecodesTheTrucksBroadcasts()
        {
            ScanResult r;
            using (var s = Stand.Connect(Truck, true, true, out r))
            {
                var live = Stand.Live(s, 2500);
                Assert.Equal("1400 rpm", live["Engine speed"]);
                Assert.Equal("12456.3 h", live["Engine hours"]);   // answers the loop's request
                Assert.Equal("72 %", live["DPF soot load"]);
                Assert.Equal("58 %", live["DEF tank level"]);
                Assert.Equal("13.8 V", live["Battery voltage"]);
            }
        }

        [Fact]
        public void FindAdaptersListsTheDriversAndAPickedOneScans()
        {
            // FindDevices runs with the working directory at the windows folder under Stand.Stubs,
            // and each kind finds exactly one device there.
            Environment.CurrentDirectory = Path.Combine(Stand.Stubs, "windows");
            var heavy = Rp1210.FindDevices().Single();
            Assert.Equal("NEXIQ USB-Link 2", heavy.ToString());
            Assert.Equal("NULN2R32", heavy.Dll);
            Assert.Equal("GODIAG GT101", J2534.FindDevices().Single().ToString());
            // TRUCK_FILE stays set to the truck for any later test.
            Environment.SetEnvironmentVariable("TRUCK_FILE", Truck);
            using (var s = new Session())
            {
                // A session opened on the picked device reads the VIN and keeps the device's plain
                // name.
                Assert.Equal(Vin, s.Connect(true, heavy, null).Vin);
                Assert.Equal("NEXIQ USB-Link 2", s.AdapterName);
            }
        }

        [Fact]
        public void WithTheKeyOffNothingAnswersOnEitherNetwork()
        {
            // A file holding only a comment line: both networks are tried and the message reports
            // each one.
            string off = Stand.TruckFile("# key off: both networks silent\n");
            ScanResult r;
            var e = Assert.Throws<Exception>(() => Stand.Connect(off, true, false, out r));
            Assert.StartsWith("The truck didn't answer.", e.Message);
            Assert.Contains("Heavy duty: no J1939 traffic.", e.Message);
            Assert.Contains("Light duty: no OBD-II answer.", e.Message);
            File.Delete(off);
        }
    }

    public class LightDutyTests
    {
        static readonly string Pickup = Path.Combine(Stand.Stubs, "pickup.txt");

        /// <summary>
        /// Status and code text of each fault, in scan order. Inside this class the name Codes
        /// means this method, not the Codes class.
        /// </summary>
        static IEnumerable<string> Codes(ScanResult r) { return r.Faults.Select(f => f.Status + " " + f.Code); }

        [Fact]
        public void AutoScanReadsThePickup()
        {
            ScanResult r;
            using (var s = Stand.Connect(Pickup, false, false, out r))
            {
                Assert.Equal("light", s.Kind);
                // The protocol text names the bus speed and the identifier width.
                Assert.Equal("Light duty (OBD-II CAN 500k 11-bit)", r.Protocol);
                Assert.Equal("GODIAG GT101 (OBD-II CAN 500k 11-bit)", r.Adapter);
                Assert.Equal("1FT8W3BT5LEC12345", r.Vin);
                Assert.Equal("12.5 V", r.BatteryVolts);
                Assert.Equal(new[] { "Engine (ECM)", "Transmission (TCM)" }, r.Modules.Select(m => m.Name));
                Assert.Equal("ECM-EngineControl", r.Modules[0].EcuName);
                Assert.Equal("PCM-LC3A-14C204", r.Modules[0].CalIds);
                Assert.Equal("TCM-TransmisCtrl", r.Modules[1].EcuName);
                // Stored codes come first, then pending, then permanent; P2002 appears both as
                // stored and as permanent.
                Assert.Equal(new[] { "Stored P0401", "Stored P2002", "Stored P0715", "Pending P0299", "Pending P0700", "Permanent P2002" }, Codes(r));
                Assert.Equal("EGR flow insufficient detected", r.Faults[0].Description);
                Assert.Equal("Transmission (TCM)", r.Faults[2].Module);
            }
        }

        [Fact]
        public void ClearCodesTellsEachModulesAnswerAndTheRereadKeepsWhatWasRefused()
        {
            ScanResult r;
            using (var s = Stand.Connect(Pickup, false, true, out r))
            {
                // One line per module, joined by "\n"; the transmission refused the clear and says
                // why.
                Assert.Equal("Engine (ECM): cleared\nTransmission (TCM): conditions not correct - key ON, engine OFF, then try again", s.ClearCodes());
                // The refused module's codes remain, and the permanent P2002 stays even though its
                // stored copy is gone.
                Assert.Equal(new[] { "Stored P0715", "Pending P0700", "Permanent P2002" }, Codes(s.Rescan(false)));
            }
        }

        [Fact]
        public void A250k29BitPickupIsFoundAndKeepsItsChannelAfterAReread()
        {
            // A one-off file for a 250k 29-bit pickup, deleted at the end of the test.
            string truck = Stand.TruckFile("obd 250 29\nbattery 12000\necu 18DAF100\nvin 1GC4YTEY0LF123456\npid 0C 0C 80\n");
            ScanResult r;
            using (var s = Stand.Connect(truck, false, true, out r))
            {
                Assert.Equal("GODIAG GT101 (OBD-II CAN 250k 29-bit)", r.Adapter);
                Assert.Equal("18DAF100", r.Modules.Single().Address);
                Assert.Equal("Engine #1", r.Modules.Single().Name);
                // The reread keeps the channel found at connect.
                Assert.Equal("GODIAG GT101 (OBD-II CAN 250k 29-bit)", s.Rescan(true).Adapter);
            }
            File.Delete(truck);
        }

        [Fact]
        public void LiveDataPollsOnlyThePidsTheEngineSupports()
        {
            // Resetting first stops choices saved by another test from changing which PIDs are
            // polled.
            LiveDecode.ResetChosen();
            ScanResult r;
            using (var s = Stand.Connect(Pickup, false, true, out r))
            {
                var live = Stand.Live(s, 4500);
                // ObdSupported holds the PIDs the engine reported as supported.
                Assert.Contains((byte)0xA6, s.ObdSupported);
                Assert.DoesNotContain((byte)0x78, s.ObdSupported);
                Assert.Equal("800 rpm", live["Engine speed"]);
                Assert.Equal("12.5 V", live["Battery voltage"]);
                // 42 kPa times about 0.145 psi per kPa rounds to 6.1.
                Assert.Equal("6.1 psi", live["Boost pressure"]);   // manifold 140 less barometer 98 kPa
                // This PID isn't supported, so it is never polled and gets no value.
                Assert.False(live.ContainsKey("Exhaust gas temp"));
            }
        }
    }

    public class VinLookupTests
    {
        [Fact]
        public void LookUpAnyVinDecodesItOnline()
        {
            // The decoder from Stand.Decoder answers only inside this using block.
            using (Stand.Decoder())
            {
                var v = Session.DecodeVinOnline("1FT8W3BT5LEC12345");
                Assert.Equal("2020", v["ModelYear"]);
                Assert.Equal("FORD", v["Make"]);
                Assert.Equal("F-350", v["Model"]);
                Assert.Equal("Power Stroke", v["EngineModel"]);
                Assert.Equal("UNITED STATES (USA)", v["PlantCountry"]);
                Assert.False(v.ContainsKey("Trim"));   // "Not Applicable" is dropped
                Assert.Equal("T680", Session.DecodeVinOnline("1XKYD49X5LJ412345")["Model"]);
            }
        }

        [Fact]
        public void LookUpFailsWhenNothingAnswers()
        {
            // The variable stays pointed at an address that never answers; the lookup must throw a
            // WebException or a subclass of it, not return an empty map.
            Environment.SetEnvironmentVariable("VIN_DECODER_URL", Stand.NothingAnswers);
            Assert.ThrowsAny<WebException>(() => Session.DecodeVinOnline("1FT8W3BT5LEC12345"));
        }
    }
}
