/*
 * End-to-end tests of whole jobs: the demo scan and clear, demo live data, embedded art, the
 * aftertreatment identity and JSONL audit, the main form's switch from the demo to a real scan,
 * the PDF report, update zips, and custom code descriptions. Demo.Cleared is static state read by
 * several tests, so tests that use it set it false before and after they run, and parallel runs
 * are turned off for the whole assembly. Environment variables and the working directory set here
 * stay set for any test that runs later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using Xunit;

// Session, Demo and Codes keep process-wide state, and the stand-in drivers keep the truck's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanraTec.Tests
{
    /// <summary>One test per job, through Session and the program's own classes.</summary>
    public class JobTests
    {
        [Fact]
        public void DemoTruckClearsItsCodesAndTheRereadShowsNone()
        {
            // This is set false first so the demo starts with its codes whatever an earlier test
            // left, and again at the end so later tests also get the codes.
            Demo.Cleared = false;
            using (var s = new Session())
            {
                var r = s.StartDemo();
                Assert.True(r.Demo);
                Assert.Equal("demo", s.Kind);
                Assert.Equal(5, r.Modules.Count);
                // One active code and two previous codes, in that order.
                Assert.Equal(new[] { "Active", "Previous", "Previous" }, r.Faults.ConvertAll(f => f.Status));
                Assert.Equal("Demo truck: codes cleared.", s.ClearCodes());
                // The reread must come back empty, which shows that ClearCodes changed the demo
                // state that Rescan reads.
                Assert.Empty(s.Rescan(false).Faults);
            }
            Demo.Cleared = false;
        }

        [Fact]
        public void DemoLiveDataFillsTheSnapshot()
        {
            using (var s = new Session())
            {
                s.StartDemo();
                s.StartLive();
                // The 700 ms wait gives live polling time to fill values; with a shorter wait the
                // snapshot could still be empty and the Contains check would fail.
                System.Threading.Thread.Sleep(700);
                var snap = s.LiveSnapshot();
                s.StopLive();
                Assert.Contains(snap, v => v.Name == "DPF soot load" && v.Value == "87" && v.Unit == "%");
                // Catalog order: engine speed is the first item.
                Assert.Equal("Engine speed", snap[0].Name);
            }
        }

        [Fact]
        public void TheHeaderArtAndIconAreEmbedded()
        {
            Assert.NotNull(Theme.Res("header-emblem.png"));
            Assert.NotNull(Theme.Res("header-wordmark.png"));
            // The resource name is the namespace prefix plus the file name; the icon built from
            // that stream must be 32 pixels wide.
            using (var icon = typeof(Theme).Assembly.GetManifestResourceStream("LanraTec.icon.ico"))
                Assert.Equal(32, new System.Drawing.Icon(icon).Width);
        }

        [Fact]
        public void AftertreatmentIdentityComesFromARealScanOnly()
        {
            // A hand-built heavy-duty scan: per the asserts, FromScan takes the ECM from the SA 0
            // module's make and model and the aftertreatment calibration from the SA 61 module's
            // software string.
            var scan = new ScanResult { Protocol = "Heavy duty (J1939)", Vin = "1XKYD49X5LJ412345" };
            scan.Vehicle["ModelYear"] = "2020";
            scan.Vehicle["EngineModel"] = "MX-13";
            scan.Modules.Add(new Module { Address = "SA 0", Make = "PACCAR", Model = "MX-13", Software = "MX13 1.4.2" });
            scan.Modules.Add(new Module { Address = "SA 61", Make = "PACCAR", Model = "ACM-2.1", Software = "ACM 1.9.4" });
            var id = ServiceManager.FromScan(scan);
            Assert.Equal("PACCAR MX-13", id.Ecm);
            Assert.Equal("ACM 1.9.4", id.AftertreatmentCalibration);
            Assert.Equal("commercial", id.Application);
            // With VIN, model year, engine model and both modules given, only the emissions
            // generation is still missing.
            Assert.Equal(new[] { "Emissions generation not identified" }, id.Problems());
            Assert.Equal(9, ServiceManager.FromScan(Demo.Result()).Problems().Count);   // a demo gives an empty identity
            // The action passed in does nothing here; all five capabilities come back false for
            // this identity.
            var caps = new ServiceManager(e => { }).Capabilities(id);
            Assert.Equal(5, caps.Count);
            Assert.DoesNotContain(true, caps.Values);
            // GetTempFileName creates an empty file, so the audit holds only the two events
            // written below plus one line that isn't JSON.
            string audit = Path.GetTempFileName();
            JsonlAudit.Write(audit, new Dictionary<string, object> { { "event", "first" } });
            JsonlAudit.Write(audit, new Dictionary<string, object> { { "event", "second" } });
            File.AppendAllText(audit, "not json\n");
            // Read gives the newest entry first, and the non-JSON line yields no entry, so exactly
            // the two events come back.
            Assert.Equal(new object[] { "second", "first" }, JsonlAudit.Read(audit, 10).ConvertAll(e => e["event"]));
            File.Delete(audit);
        }

        /// <summary>The AFTERTREATMENT page after the demo's live data, then AUTO SCAN of a pickup (needs a screen).</summary>
        [Fact]
        public void AScanAfterTheDemoDropsTheDemoTrucksDpfTiles()
        {
            Demo.Cleared = false;
            var form = new MainForm();
            // The test reaches private MainForm methods and fields by name, so renaming DoDemo,
            // ToggleLive, RefreshLive, DoScan, dpfTiles, dpfFlow or last breaks it at run time
            // rather than at compile time.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            Action<string, object[]> call = (name, args) => typeof(MainForm).GetMethod(name, flags).Invoke(form, args);
            Func<string, object> field = name => typeof(MainForm).GetField(name, flags).GetValue(form);
            // Show creates the window and its handles, which the form's event-driven work needs.
            form.Show();
            try
            {
                call("DoDemo", null);
                call("ToggleLive", null);
                System.Threading.Thread.Sleep(700);
                call("RefreshLive", null);
                Assert.Contains("DPF soot load", ((Dictionary<string, Panel>)field("dpfTiles")).Keys);

                // TRUCK_FILE sends the next scan to the pickup file, and both settings stay in
                // force after this test.
                Environment.SetEnvironmentVariable("TRUCK_FILE", Path.Combine(Stand.Stubs, "pickup.txt"));
                Environment.CurrentDirectory = Path.GetTempPath();
                call("DoScan", new object[] { false });
                // Waits until last stops being the demo result, pumping the form's messages every
                // 50 ms for at most 600 rounds, about 30 seconds.
                for (int i = 0; i < 600 && ((ScanResult)field("last")).Demo; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
                Assert.StartsWith("Light duty", ((ScanResult)field("last")).Protocol);
                // After the light-duty scan, both the tile map and the panel that shows the tiles
                // must be empty.
                Assert.Empty((Dictionary<string, Panel>)field("dpfTiles"));
                Assert.Empty(((Control)field("dpfFlow")).Controls);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void PdfReportHoldsTheCodesBeforeAndAfterAClear()
        {
            Demo.Cleared = false;
            // Two demo results are taken by flipping Cleared: one with codes and one without.
            var before = Demo.Result();
            Demo.Cleared = true;
            var after = Demo.Result();
            Demo.Cleared = false;
            // A single live value is enough to make the snapshot section print.
            var snap = new List<LiveValue> { new LiveValue { Group = "Engine", Name = "Engine speed", Value = "1450", Unit = "rpm", At = DateTime.UtcNow } };
            // Modules are switched off, which the last assert checks.
            var info = new ReportInfo { Customer = "Acme Freight", Unit = "42", IncludeModules = false };
            string path = Path.GetTempFileName();
            try
            {
                PdfReport.Save(path, after, before, new DateTime(2026, 3, 4, 5, 6, 0), snap, info);
                string text = PdfText(path);
                // Table cells are drawn after the headings, so the counts tell the two lists apart.
                Assert.Contains("Fault codes before the clear \\(3\\)", text);
                // The expected text is formatted with the same "g" pattern and culture as the
                // report, so it matches on any machine.
                Assert.Contains("Fault codes after the clear, cleared " + new DateTime(2026, 3, 4, 5, 6, 0).ToString("g") + " \\(0\\)", text);
                Assert.Contains("No fault codes.", text);
                Assert.Contains("SPN 3719 FMI 16", text);
                Assert.Contains("Acme Freight", text);
                Assert.Contains("DEMO", text);
                Assert.Contains("Engine speed", text);
                Assert.DoesNotContain("ECM-15", text);   // modules left out
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Returns the raw content streams of all pages, decoded as Windows-1252; this works
        /// because the standard Helvetica text appears there as literal strings. PdfReader numbers
        /// its pages from 1.
        /// </summary>
        static string PdfText(string path)
        {
            var reader = new PdfReader(path);
            var sb = new StringBuilder();
            for (int p = 1; p <= reader.NumberOfPages; p++) sb.Append(Encoding.GetEncoding(1252).GetString(reader.GetPageContent(p)));
            reader.Close();
            return sb.ToString();
        }

        [Fact]
        public void UpdateZipMustHoldALanraTecBuild()
        {
            // Each run gets its own temp folder, deleted with everything in it in the finally
            // block.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                string ver;
                // The entry sits inside a folder, and the zipped file is this program's own
                // executable, so Unpack must find it there, extract it next to the running program
                // as ".new", and report the same version.
                string good = Zip(dir, "good.zip", Program.ExePath, "LanraTec 1.0.3/LanraTec.exe");
                string exe = ManualUpdate.Unpack(good, out ver);
                Assert.Equal(Program.ExePath + ".new", exe);
                Assert.Equal(Program.Version, ver);
                // The extracted file is removed here, so the final File.Exists check covers only
                // the two rejected zips.
                File.Delete(exe);

                string none = Zip(dir, "none.zip", typeof(JobTests).Assembly.Location, "Other.exe");
                Assert.Contains("doesn't have LanraTec.exe", Assert.Throws<Exception>(() => ManualUpdate.Unpack(none, out ver)).Message);

                // The file name is right but the contents are the test assembly, so the zip must
                // be refused and no ".new" file left behind.
                string other = Zip(dir, "other.zip", typeof(JobTests).Assembly.Location, "LanraTec.exe");
                Assert.Contains("isn't a LanraTec program", Assert.Throws<Exception>(() => ManualUpdate.Unpack(other, out ver)).Message);
                Assert.False(File.Exists(Program.ExePath + ".new"));
            }
            finally { Directory.Delete(dir, true); }
        }

        static string Zip(string dir, string name, string file, string entry)
        {
            string path = Path.Combine(dir, name);
            // Disposing the archive writes its directory, so the zip is complete before the path
            // is returned.
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create)) z.CreateEntryFromFile(file, entry);
            return path;
        }

        [Fact]
        public void MyCodeDescriptionsWinOnTheNextScan()
        {
            // The file is deleted in finally, so later tests see only the built-in descriptions.
            string file = Codes.EnsureCustomFile();
            try
            {
                Demo.Cleared = false;
                // Before the file is edited, the first demo fault carries the built-in text.
                Assert.StartsWith("Diesel particulate filter 1 soot load percent", Demo.Result().Faults[0].Description);
                // The second line is keyed in lower case and on the SPN alone; the asserts below
                // show it still matches.
                File.AppendAllText(file, "SPN 3719 FMI 16|Soot filter nearly full: parked regen due\r\nspn 3364|DEF fluid quality\r\n");
                // Calling Demo.Result again picks up the edited file without a restart.
                var faults = Demo.Result().Faults;
                Assert.Equal("Soot filter nearly full: parked regen due", faults[0].Description);
                Assert.Equal("My code descriptions", faults[0].Source);
                // A line keyed on the SPN alone keeps the failure-mode text.
                Assert.StartsWith("DEF fluid quality: ", faults[2].Description);
            }
            finally { File.Delete(file); }
        }
    }
}
