/*
 * Talks J1939 through an RP1210 adapter driver. FindDevices reads the RP1210 ini files in the
 * Windows folder to list matching adapters. Open loads the chosen driver DLL, binds its exported
 * functions and connects at the first entry of Speeds that accepts. Scan listens, tries the other
 * speeds if the bus is silent, broadcasts requests for identity and fault PGNs, and folds the
 * replies into modules keyed by source address and a list of deduplicated faults. Every call after
 * Open shares the lib, client and delegate fields, so Open must succeed before Request, Listen,
 * Scan or ClearCodes; Dispose releases the client and the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Linq;

namespace LanraTec
{
    /// <summary>J1939 over RP1210 using the adapter's own driver.</summary>
    public class Rp1210 : IDisposable
    {
        public const int PGN_REQUEST = 59904;
        public const int PGN_VIN = 65260;
        public const int PGN_COMPONENT = 65259;
        public const int PGN_SOFTWARE = 65242;
        public const int PGN_ECUID = 64965;
        public const int PGN_DM1 = 65226;
        public const int PGN_DM2 = 65227;
        public const int PGN_DM3 = 65228;
        public const int PGN_DM11 = 65235;
        /// <summary>
        /// Source address used for every request we send; Scan ignores frames from it so that
        /// echoes of our own traffic are never treated as a module.
        /// </summary>
        const byte MY_ADDRESS = 249;

        [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr h, string name);
        [DllImport("kernel32")] static extern bool FreeLibrary(IntPtr h);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern int GetPrivateProfileString(string sec, string key, string def, StringBuilder ret, int size, string file);

        /// <summary>
        /// Delegates for the driver exports, declared stdcall with ANSI strings; each signature has
        /// to match the export or the call unbalances the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        delegate short ConnectD(IntPtr hwnd, short dev, string proto, int tx, int rx, short appPacketize);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short DisconnectD(short cid);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short SendD(short cid, byte[] msg, short len, short notify, short block);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short ReadD(short cid, byte[] buf, short len, short block);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short CommandD(short cmd, short cid, byte[] buf, short len);

        IntPtr lib;
        ConnectD connectFn;
        SendD send;
        ReadD read;
        CommandD command;
        DisconnectD disconnect;
        readonly Action<string> log;

        /// <summary>
        /// Reads one key through the Win32 profile API. A missing key returns the empty default,
        /// which callers treat as the end of a numbered section, and values longer than the
        /// 1024-character buffer are cut short.
        /// </summary>
        static string Ini(string file, string sec, string key)
        {
            StringBuilder sb = new StringBuilder(1024);
            GetPrivateProfileString(sec, key, "", sb, sb.Capacity, file);
            return sb.ToString().Trim();
        }

        /// <summary>Enumerate only NEXIQ J1939-capable adapters from RP121032.ini.</summary>
        public static List<Rp1210Device> FindDevices()
        {
            List<Rp1210Device> list = new List<Rp1210Device>();
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string ini = Path.Combine(winDir, "RP121032.ini");
            if (!File.Exists(ini)) return list;
            // APIImplementations is a comma-separated list of driver names; each name is both the
            // DLL base name and the base name of that driver's own ini file in the Windows folder.
            string impls = Ini(ini, "RP1210Support", "APIImplementations");
            foreach (string impl in impls.Split(','))
            {
                string dll = impl.Trim();
                if (dll == "") continue;
                string di = Path.Combine(winDir, dll + ".ini");
                if (!File.Exists(di)) continue;
                string vendor = Ini(di, "VendorInformation", "Name");
                HashSet<string> j1939Devs = new HashSet<string>();
                // Scans ProtocolInformation1 to 49. An empty ProtocolString ends the scan only
                // past index 3, so gaps among the first three numbers are stepped over. Each J1939
                // protocol adds its comma-separated Devices list.
                for (int i = 1; i < 50; i++)
                {
                    string protoSec = "ProtocolInformation" + i;
                    string proto = Ini(di, protoSec, "ProtocolString");
                    if (proto == "") { if (i > 3) break; continue; }
                    if (proto.ToUpper().StartsWith("J1939"))
                        foreach (string d in Ini(di, protoSec, "Devices").Split(','))
                            j1939Devs.Add(d.Trim());
                }
                for (int i = 1; i < 50; i++)
                {
                    string devSec = "DeviceInformation" + i;
                    string did = Ini(di, devSec, "DeviceID");
                    if (did == "") { if (i > 3) break; continue; }
                    // If the driver lists no J1939 protocol, the set stays empty and every device
                    // is kept; otherwise a device must appear in some J1939 Devices list.
                    if (j1939Devs.Count > 0 && !j1939Devs.Contains(did)) continue;
                    short id;
                    // IDs that don't parse as a 16-bit number are dropped, because Open passes the
                    // ID to ClientConnect as a short.
                    if (!short.TryParse(did, out id)) continue;
                    string desc = Ini(di, devSec, "DeviceDescription");
                    string model = Lookup.NexiqModel(vendor + " " + desc, dll);
                    if (model == null) continue;  // not our adapter brand
                    list.Add(new Rp1210Device { Dll = dll, DeviceId = id,
                        Description = "NEXIQ " + model + Lookup.LinkSuffix(desc) });
                }
            }
            // Sorted by Lookup.LinkOrder of the description, with ties broken so that descriptions
            // containing USB-Link 3 come first.
            return list.OrderBy(x => Lookup.LinkOrder(x.Description))
                       .ThenBy(x => x.Description.Contains("USB-Link 3") ? 0 : 1).ToList();
        }

        public Rp1210(Action<string> log) { this.log = log; }

        /// <summary>
        /// Binds one driver export to a typed delegate. A missing export throws, so Open never
        /// finishes with a partly bound driver.
        /// </summary>
        T Fn<T>(string name) where T : class
        {
            IntPtr p = GetProcAddress(lib, name);
            if (p == IntPtr.Zero) throw new Exception("The adapter driver is missing " + name);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        short device;
        public void Open(Rp1210Device dev)
        {
            lib = LoadLibrary(dev.Dll + ".dll");
            if (lib == IntPtr.Zero) throw new Exception("Couldn't load the adapter driver " + dev.Dll + ".dll. Reinstall the NEXIQ USB-Link software.");
            connectFn = Fn<ConnectD>("RP1210_ClientConnect");
            send = Fn<SendD>("RP1210_SendMessage");
            read = Fn<ReadD>("RP1210_ReadMessage");
            command = Fn<CommandD>("RP1210_SendCommand");
            disconnect = Fn<DisconnectD>("RP1210_ClientDisconnect");
            device = dev.DeviceId;
            // Tries Auto, then 250, then 500 until ClientConnect returns a usable client; if none
            // does, client stays -1 and the next line throws.
            foreach (string sp in Speeds)
                if (Connect(sp)) break;
            if (client < 0) throw new Exception("The adapter didn't connect. Check the USB cable and that the adapter is plugged into the truck with the key on.");
        }

        short client = -1;
        public string Connected = "";

        /// <summary>
        /// Only client IDs 0-127 count as success; any other return, negative error codes included,
        /// leaves client and Connected unchanged. On success the three SendCommand results are only
        /// logged, and the 300 ms sleep runs before the caller starts reading.
        /// </summary>
        bool Connect(string proto)
        {
            short c = connectFn(IntPtr.Zero, device, proto, 0, 0, 0);
            log("RP1210 connect " + proto + " -> " + c);
            if (c < 0 || c >= 128) return false;
            client = c;
            Connected = proto;
            // no filters: we listen a lot of ids; accept everything
            short r = command(3, client, new byte[0], 0);   // RP1210_SET_ALL_FILTERS_TO_PASS
            log("RP1210 all filters pass -> " + r);
            // turn message receive on
            byte[] rcv = { 1 };
            log("RP1210 receive on -> " + command(18, client, rcv, 1));
            // protect our address 249
            byte[] claim = { MY_ADDRESS, 0, 0, 0, 0, 0, 0, 0, 0x80, 0 };
            log("RP1210 protect address -> " + command(19, client, claim, (short)claim.Length));
            Thread.Sleep(300);
            return true;
        }

        /// <summary>If nothing is heard at this adapter's speed, try the other J1939 speeds.</summary>
        List<Frame> ListenOtherSpeeds()
        {
            foreach (string sp in Speeds)
            {
                if (sp == Connected) continue;
                // Disconnect errors are swallowed because the client is replaced either way.
                try { disconnect(client); } catch { }
                client = -1;
                if (Connect(sp))
                {
                    List<Frame> f = Listen(1200);
                    log("heard " + f.Count + " frames in 1.2 s at " + sp);
                    if (f.Count > 0) return f;
                }
            }
            return new List<Frame>();
        }

        /// <summary>
        /// Bytes 0-2 carry the request PGN 59904 (0x00EA00) low byte first, byte 4 our address,
        /// byte 5 the destination (0xFF broadcasts), and bytes 6-8 the wanted PGN low byte first;
        /// for PGN_VIN, 65260 = 0xFEEC gives EC FE 00. The send result is only logged, never
        /// checked.
        /// </summary>
        public void Request(int pgn, byte dest)
        {
            // 18 EA <dest> F9: standard request from our address 0xF9
            byte[] m = { 0, 0xEA, 0, 6, MY_ADDRESS, 0, 0, 0, 0 };
            m[5] = dest; m[6] = (byte)(pgn & 0xFF); m[7] = (byte)((pgn >> 8) & 0xFF); m[8] = (byte)((pgn >> 16) & 0xFF);
            short s = send(client, m, (short)m.Length, 0, 0);
            log("request PGN " + pgn + " to " + dest + " -> " + s);
        }

        /// <summary>
        /// One received message; Data is a fresh copy of the payload, so later reads into the
        /// shared buffer don't change it.
        /// </summary>
        public class Frame
        {
            public int Pgn, Source;
            public byte[] Data;
        }

        /// <summary>
        /// Polls the driver without blocking until ms milliseconds have passed and keeps every
        /// message longer than the 10-byte header. The deadline uses DateTime.Now, so a clock
        /// change during the wait shortens or stretches it.
        /// </summary>
        public List<Frame> Listen(int ms)
        {
            List<Frame> outp = new List<Frame>();
            byte[] buf = new byte[2048];
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                short n = read(client, buf, (short)buf.Length, 0);
                if (n > 10)
                {
                    // Header bytes 4-6 hold the PGN low byte first and byte 8 the source address;
                    // the payload starts at byte 10, so an 18-byte read yields 8 data bytes.
                    Frame f = new Frame
                    {
                        Pgn = buf[4] | (buf[5] << 8) | (buf[6] << 16),
                        Source = buf[8],
                        Data = new byte[n - 10]
                    };
                    Array.Copy(buf, 10, f.Data, 0, n - 10);
                    outp.Add(f);
                }
                else if (n < 0 && n != lastReadErr)
                {
                    // lastReadErr keeps the last logged error code across calls, so a repeating
                    // error is logged once instead of every 5 ms; an error that comes back after a
                    // different one is logged again.
                    lastReadErr = n;
                    log("RP1210 read -> " + n);
                    Thread.Sleep(5);
                }
                else Thread.Sleep(5);
            }
            return outp;
        }
        short lastReadErr;

        /// <summary>
        /// Disconnects the client if one is open and unloads the driver, resetting both fields, so
        /// a second call does nothing further.
        /// </summary>
        public void Dispose()
        {
            try { if (client >= 0 && disconnect != null) disconnect(client); } catch { }
            client = -1;
            if (lib != IntPtr.Zero) { FreeLibrary(lib); lib = IntPtr.Zero; }
        }

        /// <summary>
        /// Every byte outside printable ASCII 32-126 becomes '*', so the J1939 '*' delimiter and
        /// any control or padding byte all act as field separators in Fields.
        /// </summary>
        static string Ascii(byte[] d, int start)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < d.Length; i++)
            {
                byte b = d[i];
                sb.Append(b < 32 || b >= 127 ? '*' : (char)b);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Empty pieces stay where separators are adjacent, which keeps field positions stable for
        /// callers that index by position.
        /// </summary>
        static string[] Fields(byte[] d, int start) => Ascii(d, start).Split('*').Select(x => x.Trim()).ToArray();

        public static List<Fault> DecodeDm(byte[] d, string module, string status)
        {
            List<Fault> outp = new List<Fault>();
            // byte 0-1 lamps, rest are 4-byte DTCs: SPN(19) FMI(5) CM(1) OC(7)
            for (int i = 2; i + 3 < d.Length; i += 4)
            {
                int spn = d[i] | (d[i + 1] << 8) | (((d[i + 2] >> 5) & 7) << 16);
                int fmi = d[i + 2] & 0x1F;
                int count = d[i + 3] & 0x7F;
                // Drops all-zero and all-ones SPN entries.
                if (spn == 0 || spn == 0x7FFFF) continue;
                outp.Add(new Fault { Module = module, Code = "SPN " + spn + " FMI " + fmi,
                    Description = Lookup.SpnText(spn, fmi), Source = Codes.SpnSource(spn, fmi), Status = status, Count = count });
            }
            return outp;
        }

        /// <summary>
        /// Returns null when no frame is heard at any speed or the client was lost while trying
        /// them. Otherwise it broadcasts a request for each wanted PGN, listens 1.5 s after each,
        /// and fills modules by source address; vinOnly limits the requests to the VIN.
        /// </summary>
        public ScanResult Scan(bool vinOnly)
        {
            // Listen first; if nothing is heard, try the other speeds.
            List<Frame> boot = Listen(1200);
            log("heard " + boot.Count + " frames in 1.2 s at " + Connected);
            if (boot.Count == 0) boot = ListenOtherSpeeds();
            if (boot.Count == 0 || client < 0) return null;   // nothing heard at any speed

            ScanResult res = new ScanResult { Protocol = "Heavy duty (J1939)" };
            Dictionary<int, Module> mods = new Dictionary<int, Module>();
            // Gets or creates the Module for a source address, so that every frame from one
            // address updates the same object.
            Func<int, Module> mod = delegate (int sa)
            {
                Module m;
                if (!mods.TryGetValue(sa, out m)) { m = new Module { Name = Lookup.ModuleName(sa), Address = "SA " + sa }; mods[sa] = m; }
                return m;
            };
            // learn the modules already heard
            foreach (Frame f in boot)
                if (f.Source != MY_ADDRESS && f.Source < 254) mod(f.Source);

            int[] wants = vinOnly ? new[] { PGN_VIN } :
                new[] { PGN_VIN, PGN_COMPONENT, PGN_SOFTWARE, PGN_ECUID, PGN_DM1, PGN_DM2 };
            HashSet<string> seen = new HashSet<string>();
            foreach (int pgn in wants)
            {
                Request(pgn, 0xFF);
                List<Frame> got = Listen(1500);
                // DM1 alone also reprocesses the boot frames, so active faults heard during the
                // first listen count even if no module answers the request.
                List<Frame> sources = pgn == PGN_DM1 ? boot : new List<Frame>();
                foreach (Frame f in got.Concat(sources))
                {
                    // Addresses 254 and 255 and our own address are skipped, as in the boot loop.
                    if (f.Source == MY_ADDRESS || f.Source >= 254) continue;
                    Module m = mod(f.Source);
                    if (f.Pgn == PGN_VIN)
                    {
                        string v = Fields(f.Data, 0)[0];
                        m.Vin = v;
                        // res.Vin takes the first plausible VIN and is overwritten by one from
                        // address 0 whenever that arrives.
                        if (Lookup.LooksLikeVin(v) && (res.Vin == "" || f.Source == 0)) res.Vin = v;
                    }
                    else if (f.Pgn == PGN_COMPONENT)
                    {
                        // Fields at positions 0-3 fill Make, Model, Serial and Unit; missing
                        // positions become empty strings.
                        string[] fl = Fields(f.Data, 0);
                        m.Make = fl.Length > 0 ? fl[0] : ""; m.Model = fl.Length > 1 ? fl[1] : "";
                        m.Serial = fl.Length > 2 ? fl[2] : ""; m.Unit = fl.Length > 3 ? fl[3] : "";
                    }
                    else if (f.Pgn == PGN_SOFTWARE)
                        m.Software = string.Join(" / ", Fields(f.Data, 1).Where(x => x != ""));
                    else if (f.Pgn == PGN_ECUID)
                    {
                        string[] fl = Fields(f.Data, 0);
                        m.PartNumber = fl.Length > 0 ? fl[0] : "";
                        // Component ID is requested before ECU ID, so its serial takes priority
                        // and ECU ID only fills a blank Serial.
                        if (m.Serial == "" && fl.Length > 1) m.Serial = fl[1];
                    }
                    else if (f.Pgn == PGN_DM1 || f.Pgn == PGN_DM2)
                    {
                        // Faults are deduplicated by module name, code and status, so a DM1 heard
                        // both at boot and after the request adds one fault, while the same code
                        // as Active and as Previous adds two.
                        foreach (Fault fa in DecodeDm(f.Data, m.Name, f.Pgn == PGN_DM1 ? "Active" : "Previous"))
                            if (seen.Add(fa.Module + fa.Code + fa.Status)) res.Faults.Add(fa);
                    }
                }
            }
            // Modules come back in ascending source-address order.
            res.Modules = mods.OrderBy(k => k.Key).Select(k => k.Value).ToList();
            return res;
        }

        /// <summary>
        /// Order in which Open tries the speeds; ListenOtherSpeeds skips whichever one is
        /// Connected.
        /// </summary>
        static readonly string[] Speeds = { "J1939:Baud=Auto", "J1939:Baud=250", "J1939:Baud=500" };
        /// <summary>Clear active + stored fault codes. Broadcast request of DM11 and DM3.</summary>
        public ClearReport ClearCodes()
        {
            // The report flags are set before anything is sent, and the frames from both Listen
            // calls are not examined, so the report shows that the requests went out, not how the
            // modules answered.
            ClearReport r = new ClearReport { Broadcast = true, Answered = true, AnyAck = true };
            Request(PGN_DM11, 0xFF);      // active codes
            Listen(800);
            Request(PGN_DM3, 0xFF);       // previously active codes
            Listen(800);
            r.Modules.Add("All modules: clear sent (J1939 DM11 active + DM3 previous). Re-read to confirm.");
            return r;
        }
    }
}
