/*
 * Owns the program's diagnostic connection: a heavy-duty RP1210 adapter, a light-duty J2534
 * adapter, or the built-in demo, with at most one active because Connect and StartDemo both call
 * Close first. Connect tries installed adapters until one returns a scan, and Rescan and
 * ClearCodes then reuse it. Each real scan passes through Finish, which adds VIN decoding and
 * saves a text report. A background thread fills a shared live-value map that screens read as
 * snapshots. The gate lock serialises adapter use between that thread and the other calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Collections;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace LanraTec {
// ---------------------------------------------------------------------------
// Session - owns the adapter, drives a scan, saves the report.
// ---------------------------------------------------------------------------
public class Session : IDisposable {
    /// <summary>
    /// Serialises adapter access between the live thread and the scan, clear and close calls.
    /// </summary>
    readonly object gate = new object();
    Rp1210 heavy;
    J2534 light;
    bool demo;

    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraTec");

    /// <summary>
    /// Replaceable sink that receives each logged line after the attempt to append it to the day's
    /// file.
    /// </summary>
    public static Action<string> Log = s => { };

    public static void WriteLog(string s) {
        try {
            // A write failure is swallowed so logging never throws, but the line still reaches
            // Log.
            string d = Path.Combine(DataDir, "Logs"); Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "diag-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine);
        } catch { }
        Log(s);
    }

    // Auto scan: walk the drivers actually installed.
    public ScanResult Connect(bool vinOnly, Rp1210Device pickHeavy, J2534Device pickLight) {
        Close();
        var failures = new List<string>();
        // A chosen device replaces discovery, so only that one is tried.
        var heavyDevs = pickHeavy != null ? new List<Rp1210Device>{ pickHeavy } : Rp1210.FindDevices();
        var lightDevs = pickLight != null ? new List<J2534Device>{ pickLight } : J2534.FindDevices();
        WriteLog("Auto scan: " + heavyDevs.Count + " RP1210 adapter(s), " + lightDevs.Count + " J2534 adapter(s)");
        if (heavyDevs.Count==0 && lightDevs.Count==0)
            throw new Exception("No supported adapter driver found on this computer. LanraTec works with the NEXIQ USB-Link 2 or 3 (heavy and light duty) and GODIAG J2534 cables (light duty). Install the adapter's driver and plug it in.");

        bool haveLink=false;
        // Up to three heavy adapters are tried, all before any light adapter; once a device whose
        // LinkOrder is zero has opened, later devices with a positive LinkOrder are skipped.
        foreach (var d in heavyDevs.Take(3)) {
            if (haveLink && Lookup.LinkOrder(d.Description)>0) continue; var rp=new Rp1210(WriteLog);
            try {
                WriteLog("Trying heavy duty on " + d);
                rp.Open(d);
                if (Lookup.LinkOrder(d.Description)==0) haveLink=true;
                var r = rp.Scan(vinOnly);
                // The first adapter that returns a scan is kept open as the session's connection;
                // returning here skips its Dispose.
                if (r!=null) { heavy=rp; Kind="heavy"; AdapterName=d.Description; r.Adapter=d.Description+" ("+rp.Connected+")"; return Finish(r); }
                failures.Add("Heavy duty: no J1939 traffic.");
            } catch (Exception e) { failures.Add("Heavy duty: " + e.Message); WriteLog("heavy failed: " + e.Message); }
            // Reached after a null scan or any exception, so each adapter that was not kept is
            // released.
            rp.Dispose();
        }
        // The skip flag is reset so the light-duty list is checked on its own.
        haveLink=false;
        foreach (var d in lightDevs.Take(3)) {
            if (haveLink && Lookup.LinkOrder(d.Name)>0) continue; var j=new J2534(WriteLog);
            try {
                WriteLog("Trying light duty on " + d.Name);
                j.Open(d);
                if (Lookup.LinkOrder(d.Name)==0) haveLink=true;
                var r = j.Scan(vinOnly);
                if (r!=null) { light=j; Kind="light"; AdapterName=d.Name; r.Adapter=d.Name+" ("+j.Mode+")"; return Finish(r); }
                failures.Add("Light duty: no OBD-II answer.");
            } catch (Exception e) { failures.Add("Light duty: " + e.Message); WriteLog("light failed: " + e.Message); }
            j.Dispose();
        }
        // Each failure reason gathered above is appended, one per line.
        throw new Exception("The truck didn't answer. Check the adapter is plugged into the diagnostic port and the key is ON.\n\n" + string.Join("\n", failures));
    }

    /// <summary>
    /// The demo result is returned directly, without Finish, so no report is saved.
    /// </summary>
    public ScanResult StartDemo(){ Close(); demo=true; Kind="demo"; AdapterName="Demo truck"; return Demo.Result(); }

    public ScanResult Rescan(bool vinOnly) {
        lock (gate) {
            ScanResult r = null;
            if (demo) { return Demo.Result(); }
            else if (heavy != null) { r = heavy.Scan(vinOnly); if (r != null) r.Adapter = AdapterName + " (" + heavy.Connected + ")"; }
            else if (light != null) { r = light.Scan(vinOnly); if (r != null) r.Adapter = AdapterName + " (" + light.Mode + ")"; }
            // Demo rescans skip Finish as well; a null scan from either adapter becomes an
            // exception here.
            if (r == null) throw new Exception("The truck stopped answering. Check the key is ON, then press Auto Scan.");
            return Finish(r);
        }
    }

    public string ClearCodes() {
        lock (gate) {
            WriteLog("Clear codes (" + Kind + ")");
            if (demo) { Demo.Cleared = true; return "Demo truck: codes cleared."; }
            ClearReport r = null;
            if (heavy != null) r = heavy.ClearCodes();
            else if (light != null) r = light.ClearCodes();
            // With no adapter and no demo the result is an empty string.
            if (r == null) return "";
            foreach (string line in r.Modules) WriteLog("  clear: " + line);
            if (!r.Answered) return "No module answered the clear command. Check the adapter connection and that the key is ON.";
            return r.Detail();
        }
    }

    /// <summary>
    /// Latest value per signal name, written by the live thread through Put and read by snapshots;
    /// every access locks on the map itself.
    /// </summary>
    readonly Dictionary<string, LiveValue> live = new Dictionary<string, LiveValue>();

    // Live readings: a background thread keeps the map fresh, screens just snapshot it.
    public List<LiveValue> LiveSnapshot() { return LiveSnapshot(false); }
    public List<LiveValue> LiveSnapshot(bool forReport) {
        var order = LiveDecode.Catalog.Select(c => c.Name).ToList();
        var now = DateTime.UtcNow;

        // Signals older than ten seconds show as blank rather than as whatever the truck last said.
        lock (live)
            return live.Values.OrderBy(v => order.IndexOf(v.Name)<0?999:order.IndexOf(v.Name)).Select(v =>
            (!forReport && (now - v.At).TotalSeconds > 10) ? new LiveValue{Group=v.Group,Name=v.Name,Value="--",Unit="",At=v.At} : v).ToList();
    }
    void Put(string group, string name, double? value, string fmt, string unit) {
        // A null value leaves the previous entry and its time untouched, so a signal that stops
        // decoding ages into the blank display.
        if (value == null) return;
        lock (live) live[name] = new LiveValue { Group = group, Name = name, Value = value.Value.ToString(fmt), Unit = unit, At = DateTime.UtcNow };
    }

    public bool IsConnected { get { return heavy != null || light != null || demo; } }

    // PIDs the engine reports, read once per session.
    HashSet<byte> SupportedPids() {
        var set = new HashSet<byte>();
        // Reads the mode 01 support bitmaps at PIDs 00, 20, 40 and on up to C0. In each answer,
        // bytes 2 to 5 hold 32 flags, most significant bit first, for PIDs bank+1 to bank+32, so
        // for bank 0x20 the top bit of byte 2 marks PID 0x21.
        for (int bank = 0; bank <= 0xC0; bank += 0x20) {
            byte[] data = null;
            foreach (var r in light.Ask(new byte[]{0x01,(byte)bank}, 300))
                if (r.Id == light.EngineId && r.Data.Length >= 6 && r.Data[0]==0x41 && r.Data[1]==bank) data = r.Data;
            if (data == null) break;
            for (int i = 0; i < 32; i++) if ((data[2+i/8] & (0x80>>(i%8))) != 0) set.Add((byte)(bank+i+1));
            // The last flag of each bank says whether the next bank exists; without it the walk
            // stops, as it does when a bank gets no answer.
            if (!set.Contains((byte)(bank+0x20))) break;
        }
        WriteLog("engine supports "+set.Count+" live PIDs: "+string.Join(" ", set.OrderBy(p=>p).Select(p=>p.ToString("X2"))));
        return set;
    }
    public HashSet<byte> ObdSupported { get { return obdSupported; } }

    Thread liveThread;
    volatile bool liveRun;
    HashSet<byte> obdSupported;

    public void StartLive() {
        // Ignored while already running; otherwise old values are cleared so snapshots show only
        // this run's readings.
        if (liveRun) return;
        lock (live) live.Clear();
        liveRun = true;
        liveThread = new Thread(LiveLoop){IsBackground=true}; liveThread.Start();
    }
    public void StopLive() {
        liveRun = false;
        // Waits up to three seconds for the loop to see the flag, then drops the thread reference
        // either way.
        if (liveThread!=null){liveThread.Join(3000);}
        liveThread=null;
    }
    void LiveLoop() {
        int tick=0;
        while (liveRun) {
            try {
                // The lock covers one pass only; the short sleep after it lets scans, clears and
                // Close take the adapter between passes.
                lock (gate) {
                    if (demo) { Demo.Live(tick, Put); Thread.Sleep(500); }
                    else if (heavy!=null) { if (tick%20==0) heavy.Request(65253,0xFF); foreach (var f in heavy.Listen(400)) LiveDecode.J1939(f,Put); }
                    else if (light!=null) {
                        // The support map is read once per connection; Close resets it so the next
                        // light-duty session reads it again.
                        if (obdSupported == null) obdSupported = SupportedPids();
                        foreach (byte p in LiveDecode.PidsToPoll(obdSupported))
                            foreach (var r in light.Ask(new byte[]{0x01,p},120))
                                if (r.Id==light.EngineId && r.Data.Length>=3 && r.Data[0]==0x41 && r.Data[1]==p) LiveDecode.Obd(p,r.Data,Put);
                    } else liveRun=false;
                }
            } catch (Exception e) { WriteLog("live data: "+e.Message); Thread.Sleep(500); }
            tick++; Thread.Sleep(20);
        }
    }

    ScanResult Finish(ScanResult r) {
        // The offline decode runs first and online results overwrite matching keys; an online
        // failure keeps the offline values and is only logged.
        if (r.Vin != "") {
            foreach (var kv in Lookup.OfflineVin(r.Vin)) r.Vehicle[kv.Key] = kv.Value;
            try { foreach (var kv in DecodeVinOnline(r.Vin)) r.Vehicle[kv.Key] = kv.Value; }
            catch (Exception e) { WriteLog("VIN lookup offline: " + e.Message); }
        }
        SaveReport(r);
        return r;
    }

    public static Dictionary<string,string> DecodeVinOnline(string vin) {
        // Sets the process-wide TLS version to 1.2 before the request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The VIN_DECODER_URL environment variable overrides the base address; otherwise the
        // public NHTSA vPIC service is used.
        var req = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("VIN_DECODER_URL") ?? "https://vpic.nhtsa.dot.gov") + "/api/vehicles/DecodeVinValues/" + Uri.EscapeDataString(vin) + "?format=json");
        req.Timeout = 6000; req.ReadWriteTimeout = 6000; req.UserAgent = "LanraTec";
        string body;
        // Network and timeout errors propagate to the caller, and Finish catches them.
        using (var resp = req.GetResponse()) using (var rd = new StreamReader(resp.GetResponseStream())) body = rd.ReadToEnd();
        var js = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(body);
        var res = js["Results"] as ArrayList;
        var o = new Dictionary<string,string>();
        // Only the first result record is read; an empty result gives an empty map.
        if (res == null || res.Count==0) return o;
        var rec = res[0] as Dictionary<string,object>;
        string[] keys = {"ModelYear","Make","Model","Series","Trim","BodyClass","GVWR","EngineManufacturer","EngineModel","DisplacementL","EngineCylinders","EngineHP","FuelTypePrimary","TransmissionStyle","PlantCountry"};
        foreach (var k in keys) {
            // Keeps the listed fields with non-blank values, dropping the literal Not Applicable.
            object v; if (rec.TryGetValue(k, out v) && v!=null && v.ToString().Trim()!="" && v.ToString()!="Not Applicable") o[k]=v.ToString().Trim();
        }
        return o;
    }

    public static string Report(ScanResult r) {
        var b = new System.Text.StringBuilder();
        b.AppendLine("LANRATEC SCAN REPORT" + (r.Demo ? "  (DEMO - not a real truck)" : ""));
        b.AppendLine("Taken: " + r.Taken + "    App version " + Program.Version);
        b.AppendLine("Adapter: " + r.Adapter + "    Type: " + r.Protocol + (r.BatteryVolts != "" ? "    Battery " + r.BatteryVolts : ""));
        b.AppendLine("VIN: " + (r.Vin == "" ? "(not reported)" : r.Vin));
        foreach (var kv in r.Vehicle) b.AppendLine("  " + kv.Key + ": " + kv.Value);
        b.AppendLine();
        b.AppendLine("MODULES (" + r.Modules.Count + ")");
        foreach (var m in r.Modules) {
            b.AppendLine("  " + m.Name + " [" + m.Address + "]");
            foreach (var line in m.Lines()) b.AppendLine("      " + line);
        }
        b.AppendLine();
        b.AppendLine("FAULT CODES (" + r.Faults.Count + ")");
        // Status is padded to nine characters so codes line up; occurrence counts appear only when
        // above zero.
        foreach (var f in r.Faults) b.AppendLine("  " + f.Status.PadRight(9) + " " + f.Module + ": " + f.Code + "  " + f.Description + (f.Count > 0 ? "  (count " + f.Count + ")" : ""));
        return b.ToString();
    }

    static void SaveReport(ScanResult r) {
        try {
            string d = Path.Combine(DataDir, "Reports");
            Directory.CreateDirectory(d);
            // Named by local timestamp and then VIN, or noVIN, so a vehicle's reports sort by
            // time.
            string name = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_" + (r.Vin == "" ? "noVIN" : r.Vin) + ".txt";
            File.WriteAllText(Path.Combine(d, name), Report(r));
        } catch (Exception e) { WriteLog("save report: " + e.Message); }
    }

    public void Close() {
        // The live thread is stopped before taking gate, because each of its passes also needs
        // gate.
        StopLive();
        lock (gate) {
            if (heavy != null) heavy.Dispose(); heavy = null;
            if (light != null) light.Dispose(); light = null;
            // Clearing obdSupported makes the next light-duty live session query the supported
            // PIDs again.
            demo = false; Kind = ""; AdapterName = ""; obdSupported=null;
            lock (live) live.Clear();
        }
    }
    /// <summary>
    /// Kind is heavy, light or demo, or empty when nothing is connected.
    /// </summary>
    public string Kind = "", AdapterName = "";
    public void Dispose() { Close(); }
}
}
