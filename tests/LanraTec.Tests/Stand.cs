using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace LanraTec.Tests
{
    /// <summary>Puts the program in front of the stand-ins in stubs/, as the README's start command does.</summary>
    static class Stand
    {
        public static readonly string Stubs = Find();

        static string Find()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "windows"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public const string NothingAnswers = "http://127.0.0.1:9";

        /// <summary>
        /// AUTO SCAN with the drivers on "Automatic", the truck file given, and the RP1210 ini files
        /// found (a laptop with the NEXIQ driver) or not (only the J2534 one). The online VIN
        /// decoder doesn't answer.
        /// </summary>
        public static Session Connect(string truck, bool rp1210, bool vinOnly, out ScanResult r)
        {
            Environment.SetEnvironmentVariable("TRUCK_FILE", truck);
            Environment.SetEnvironmentVariable("VIN_DECODER_URL", NothingAnswers);
            Environment.CurrentDirectory = rp1210 ? Path.Combine(Stubs, "windows") : Path.GetTempPath();
            var s = new Session();
            r = s.Connect(vinOnly, null, null);
            return s;
        }

        /// <summary>LIVE DATA for ms, then what it shows: "value unit" by name.</summary>
        public static Dictionary<string, string> Live(Session s, int ms)
        {
            s.StartLive();
            Thread.Sleep(ms);
            var live = s.LiveSnapshot().ToDictionary(v => v.Name, v => v.Value + " " + v.Unit);
            s.StopLive();
            return live;
        }

        public static string TruckFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Starts the VIN decoder stand-in and points the program at it until disposed.</summary>
        public static IDisposable Decoder()
        {
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "vpic.py") + "\" 0")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            Environment.SetEnvironmentVariable("VIN_DECODER_URL", "http://127.0.0.1:" + p.StandardOutput.ReadLine().Trim());
            return new Stopper(p);
        }

        sealed class Stopper : IDisposable
        {
            readonly Process p;
            public Stopper(Process p) { this.p = p; }
            public void Dispose() { Environment.SetEnvironmentVariable("VIN_DECODER_URL", NothingAnswers); p.Kill(); p.Dispose(); }
        }
    }
}
