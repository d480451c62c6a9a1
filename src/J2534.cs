/*
 * Finds J2534 pass-thru adapters in the registry, loads the chosen driver DLL and talks OBD-II
 * over ISO15765 CAN through its exported functions. Open must run first: it binds the driver
 * functions, opens the device and tries four CAN settings until the engine answers, leaving the
 * channel, the addressing flag `ext` and `Mode` set for every later call. Ask and AskId send one
 * request and gather replies into a shared 16-message receive buffer. Scan builds a ScanResult
 * from these replies and records which modules answered in `seenIds`. ClearCodes uses that list
 * for its targeted clears, and Dispose releases the channel, device, buffer and library in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;


namespace LanraTec
{
    // OBD-II over CAN through a J2534 pass-thru adapter listed in the registry.
    public class J2534 : IDisposable
    {
        /// <summary>
        /// Protocol id given to PassThruConnect and written into the header of every message that
        /// Pack builds.
        /// </summary>
        const uint ISO15765 = 6;

        /// <summary>
        /// The flow-control filter type goes to PassThruStartMsgFilter in Channel. The frame-pad
        /// flag is tried first there and is always set on outgoing requests.
        /// </summary>
        const uint

            FLOW_CONTROL_FILTER = 3,
            ISO15765_FRAME_PAD = 0x40;          // pad frames to 8 bytes

        // Ioctl
        const uint READ_VBATT = 3;

        // PASSTHRU_MSG: 24-byte header plus up to 4128 bytes of data
        const int MSG_SIZE = 4152;

        const uint CAN_29BIT_ID = 0x100;        // 29-bit CAN identifiers

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr h, string name);

        [DllImport("kernel32")]
        static extern bool FreeLibrary(IntPtr h);

        /// <summary>
        /// `lib` is the loaded driver's module handle. `msg` is one unmanaged block of 16
        /// PASSTHRU_MSG slots, which AskId reuses for every read.
        /// </summary>
        IntPtr lib, msg;
        OpenD open;
        CloseD close;
        ConnectD connect;
        DisconnectD disconnect;
        ReadD read;
        WriteD write;
        FilterD filter;
        IoctlD ioctl;

        /// <summary>
        /// Handles returned by PassThruOpen and PassThruConnect. The flags record whether each is
        /// live, so Channel and Dispose only close what was opened.
        /// </summary>
        uint dev, chan;
        bool devOpen, chanOpen;

        readonly Action<string> log;
        /// <summary>
        /// Set by Channel. It selects the request ids, the 29-bit flag on outgoing messages and how
        /// AskId parses reply ids.
        /// </summary>
        bool ext;         // 29-bit CAN

        // Lists the installed J2534 adapters that Lookup recognises.
        public static List<J2534Device> FindDevices()
        {
            // An empty list comes back when the PassThruSupport.04.04 key is absent. Entries
            // without a FunctionLibrary path are skipped, and so are entries whose ISO15765 value
            // reads "0". Entries where that value is missing are kept.
            var found = new List<J2534Device>();

            using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04"))
            {
                if (root == null) return found;
                foreach (string sub in root.GetSubKeyNames())
                {
                    using (var k = root.OpenSubKey(sub))
                    {
                        if (k == null) continue;
                        string dll = k.GetValue("FunctionLibrary") as string;
                        if (string.IsNullOrEmpty(dll)) continue;

                        // Drivers that say they don't support ISO15765 are skipped.
                        object iso = k.GetValue("ISO15765");
                        if (iso != null && iso.ToString() == "0") continue;

                        string regName = k.GetValue("Name")   as string;
                        string vendor = k.GetValue("Vendor") as string ?? "";

                        // Lookup.J2534Adapter gives null for adapters that aren't to be listed.
                        string name = Lookup.J2534Adapter(regName ?? sub, sub, vendor, dll);
                        // The registry Name is passed when present, otherwise the subkey name, so
                        // Lookup always gets a display candidate.
                        if (name == null) continue;

                        found.Add(new J2534Device { Name = name, Dll = dll });
                    }
                }
            }
            // Among equals, the USB-Link 3 comes first.
            return found
                .OrderBy(x => Lookup.AdapterOrder(x.Name))
                .ThenBy(x => x.Name.Contains("USB-Link 3") ? 0 : 1)
                .ToList();
        }

        /// <summary>
        /// Set by Channel, for example "OBD-II CAN 500k 11-bit". It appears in logs and in
        /// ScanResult.Protocol.
        /// </summary>
        public string Mode = "";

        public J2534(Action<string> log) { this.log = log; }

        // Looks up a driver entry point as a delegate.

        T Fn<T>(string name) where T : class
        {
            // Any of the eight required exports missing makes Open throw before the device is
            // opened.
            var p = GetProcAddress(lib, name);
            if (p == IntPtr.Zero)
                throw new Exception("The J2534 driver is missing " + name);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }


        public void Open(J2534Device d)
        {
            lib = LoadLibrary(d.Dll);
            if (lib == IntPtr.Zero)
                throw new Exception("Couldn't load the J2534 driver " + d.Dll);

            open       = Fn<OpenD>("PassThruOpen");
            close      = Fn<CloseD>("PassThruClose");
            connect    = Fn<ConnectD>("PassThruConnect");
            disconnect = Fn<DisconnectD>("PassThruDisconnect");
            read       = Fn<ReadD>("PassThruReadMsgs");
            write      = Fn<WriteD>("PassThruWriteMsgs");
            filter     = Fn<FilterD>("PassThruStartMsgFilter");
            ioctl      = Fn<IoctlD>("PassThruIoctl");
            // 16 slots match the num = 16 that AskId passes to PassThruReadMsgs, so one read never
            // writes past this block.
            msg        = Marshal.AllocHGlobal(MSG_SIZE * 16);

            // A null name asks the driver for its default device.
            int r = open(IntPtr.Zero, out dev);
            log("PassThruOpen -> " + r);
            if (r != 0)
                throw new Exception("The J2534 adapter didn't open (error " + r + "). Check the USB cable.");
            devOpen = true;

            // 11-bit and 29-bit at 500k first, then the same at 250k.
            var tries = new[] { new { Baud = 500000u, Ext = false }, new { Baud = 500000u, Ext = true }, new { Baud = 250000u, Ext = false }, new { Baud = 250000u, Ext = true } };
            Exception last = null;

            foreach (var t in tries)
            {
                try
                {
                    // Channel disconnects any channel from the previous try before connecting with
                    // the new settings.
                    Channel(t.Baud, t.Ext);
                    // Mode 01 PID 00 - every OBD-II engine module answers it
                    if (Ask(new byte[] { 0x01, 0x00 }, 500).Any(x => x.Data.Length > 1 && x.Data[0] == 0x41))
                    {
                        log("OBD-II answered on " + Mode);
                        return;
                    }
                    // Only a reply whose data starts 0x41 counts, and it needs at least one byte
                    // after that. A negative response or silence moves on to the next setting.
                    log("no OBD-II answer on " + Mode);    // try the next setting
                }
                catch (Exception ex) { last = ex; log(ex.Message); }
            }

            // Nothing answered: stay on the default channel.
            Channel(500000, false);
            // If Channel itself throws here, that exception propagates. Otherwise the last error
            // from the loop is rethrown only when no channel is open.
            if (!chanOpen && last != null) throw last;
        }

        // The engine module's reply id on the current channel.
        public int EngineId
        {
            // 0x18DAF100 is the reply id built for ExtAddrs[0] = 0, matching the first filter
            // Channel installs.
            get { return ext ? 0x18DAF100 : 0x7E8; }
        }

        // Opens the CAN channel and sets its flow-control filters.
        void Channel(uint baud, bool extended)
        {
            // The old channel is dropped first, and errors from the driver are ignored, so
            // reconnecting on another baud rate or id width does not depend on the previous
            // disconnect succeeding.
            if (chanOpen)
            {
                try { disconnect(chan); } catch { }
                chanOpen = false;
            }

            ext  = extended;
            Mode = "OBD-II CAN " + (baud / 1000) + "k " + (extended ? "29-bit" : "11-bit");
            int r = connect(dev, ISO15765, extended ? CAN_29BIT_ID : 0, baud, out chan);
            log("PassThruConnect " + Mode + " -> " + r);
            if (r != 0)
                throw new Exception("Couldn't start " + Mode + " (error " + r + ").");
            chanOpen = true;

            uint proto = extended ? CAN_29BIT_ID : 0u;

            // Padded frames first, then unpadded; the first framing the driver accepts is kept.
            int nAddr = extended ? ExtAddrs.Length : 8;
            // `good` is not reset between the two framings. The loop moves on to the unpadded
            // flags only when every padded filter was rejected.
            int good = 0;
            foreach (uint fc in new[] { ISO15765_FRAME_PAD | proto, proto })
            {
            for (int i = 0; i < nAddr; i++)
            {
                // The 29-bit mask starts with 0x1F so that only the 29 id bits are compared. On
                // 11-bit, all four id bytes must match.
                var mask = Pack(extended ? new byte[] { 0x1F, 0xFF, 0xFF, 0xFF } : new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, fc);

                // One filter per possible responder: its reply id and the id flow control goes to.
                int rx = extended ? 0x18DAF100 + ExtAddrs[i]    : 0x7E8 + i;
                // Example for 29-bit with ExtAddrs[i] = 0x10: rx = 0x18DAF110 and tx = 0x18DA10F1.
                // For 11-bit with i = 2: rx = 0x7EA and tx = 0x7E2.
                int tx = extended ? 0x18DA00F1 + (ExtAddrs[i] << 8) : 0x7E0 + i;   // our address -> theirs
                var pattern = Pack(Id(rx), fc);
                var flow    = Pack(Id(tx), fc);

                uint fid;
                int f = filter(chan, FLOW_CONTROL_FILTER, mask, pattern, flow, out fid);
                // The driver has copied the three messages by now, so each Pack allocation is
                // freed right after the call.
                Marshal.FreeHGlobal(mask);
                Marshal.FreeHGlobal(pattern);
                Marshal.FreeHGlobal(flow);
                if (f == 0) good++;
                else log("filter " + i + " (flags " + fc.ToString("X") + ") -> " + f + " " + LastError());
            }
            log("flow-control filters set: " + good + " of " + nAddr + " (flags " + fc.ToString("X") + ")");
            if (good > 0) break;  // worked - no need for the other framing
            }

            // The channel stays connected when this throws. Open catches the exception and tries
            // the next setting.
            if (good == 0)
                throw new Exception("The J2534 driver wouldn't set up OBD-II receive filters. Send the log to the office.");
        }

        // The driver's own text for its last error, or "" if it gives none.
        string LastError()
        {
            // The export is optional, so it is looked up on each call rather than bound in Open.
            // Any failure gives "" so that logging never throws.
            try
            {
                var p = GetProcAddress(lib, "PassThruGetLastError");
                if (p == IntPtr.Zero) return "";
                var g = (GetLastErrorD)Marshal.GetDelegateForFunctionPointer(p, typeof(GetLastErrorD));
                var text = new StringBuilder(256);
                g(text);
                return text.Length > 0 ? "(" + text.ToString().Trim() + ")" : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Big-endian four bytes, the layout ISO15765 messages expect at the start of their data.
        /// For example, 0x7E0 becomes 00 00 07 E0.
        /// </summary>
        static byte[] Id(int id)
        {
            return new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
        }

        // An ISO15765 PASSTHRU_MSG holding the given data and flags.

        static IntPtr Pack(byte[] data, uint txFlags)
        {
            // The caller owns the returned block and must FreeHGlobal it. `data` must fit the
            // 4128-byte data area.
            var p = Marshal.AllocHGlobal(MSG_SIZE);
            // Zeroes the 24-byte header. The protocol id goes at offset 0, TxFlags at 8 and
            // DataSize at 16, and RxStatus, Timestamp and ExtraDataIndex stay 0.
            for (int i = 0; i < 24; i += 4) Marshal.WriteInt32(p, i, 0);
            Marshal.WriteInt32(p, 0, (int)ISO15765);
            Marshal.WriteInt32(p, 8, (int)txFlags);
            Marshal.WriteInt32(p, 16, data.Length);
            Marshal.Copy(data, 0, p + 24, data.Length);
            return p;
        }

        // The battery voltage the box is seeing
        public string BatteryVolts()
        {
            // The ioctl writes an integer in millivolts: 12600 becomes "12.6 V". A nonzero return
            // or an exception gives "".
            var o = Marshal.AllocHGlobal(4);
            try
            {
                return ioctl(dev, READ_VBATT, IntPtr.Zero, o) == 0
                    ? (Marshal.ReadInt32(o) / 1000.0).ToString("0.0") + " V" : "";
            }
            catch { return ""; }
            finally { Marshal.FreeHGlobal(o); }
        }

        public class Reply { public int Id; public byte[] Data; }

        // Sends a functional request (0x7DF, or 0x18DB33F1 on 29-bit) and collects the
        // replies that arrive within waitMs.
        public List<Reply> Ask(byte[] request, int waitMs)
        {
            // Both ids are functional broadcasts, so every module may reply and the list can hold
            // several Ids.
            return AskId(ext ? 0x18DB33F1 : 0x7DF, request, waitMs);
        }

        public List<Reply> AskId(int reqId, byte[] request, int waitMs)
        {
            // The CAN id fills the first four data bytes, followed by the service bytes. For
            // example, 7DF with 01 00 gives 00 00 07 DF 01 00.
            var payload = new byte[4 + request.Length];
            Array.Copy(Id(reqId), payload, 4);
            Array.Copy(request, 0, payload, 4, request.Length);

            uint flags = ISO15765_FRAME_PAD | (ext ? CAN_29BIT_ID : 0u);
            var p = Pack(payload, flags);
            uint n = 1;
            // The write result is only logged. Reading goes ahead even if the send failed, and
            // then times out with an empty list.
            int r = write(chan, p, ref n, 200);
            Marshal.FreeHGlobal(p);
            log("OBD request " + BitConverter.ToString(request) + " to " + reqId.ToString("X") + " -> " + r);

            var res = new List<Reply>();
            var end = DateTime.Now.AddMilliseconds(waitMs);
            // The loop always runs the full waitMs and does not stop at the first reply, so
            // replies from slower modules are collected too.
            while (DateTime.Now < end)
            {
                uint num = 16;
                int got = read(chan, msg, ref num, 50);
                for (int i = 0; i < (int)num; i++)
                {
                    var m = msg + i * MSG_SIZE;
                    uint rxStatus = (uint)Marshal.ReadInt32(m, 4);
                    int len = Marshal.ReadInt32(m, 16);
                    // Messages with any of the 0xB RxStatus bits set are skipped. So is any
                    // message that is no longer than its 4-byte id, so `d` always has at least one
                    // byte.
                    if ((rxStatus & 0xB) == 0 && len >= 5)
                    {
                        var data = new byte[len];
                        Marshal.Copy(m + 24, data, 0, len);
                        // On 11-bit, only bytes 2 and 3 make up the id. For example, 00 00 07 E8
                        // gives 0x7E8.
                        int id = ext ? ((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) & 0x1FFFFFFF
                                     : ((data[2] << 8) | data[3]) & 0x7FF;
                        var d = data.Skip(4).ToArray();
                        // 7F xx 78: response pending, the real answer follows.
                        if (d.Length > 0 && d[0] == 0x7F && d.Length > 2 && d[2] == 0x78) continue;
                        res.Add(new Reply { Id = id, Data = d });
                    }
                }
                // Sleeps only when the read returned a code other than 0 or 0x10 and delivered
                // nothing. Otherwise the 50 ms read timeout paces the loop.
                if (got != 0 && got != 0x10 && num == 0) Thread.Sleep(10);
            }

            return res;
        }

        // A DTC from its two bytes: system letter, then four digits. Mode 03, mode 07
        // (pending) and mode 0A (permanent) share the encoding.
        static string Dtc(byte a, byte b)
        {
            // The top two bits pick the letter, the next two give the first digit, and then come a
            // hex digit and a byte. For example, 01 23 gives P0123 and C1 23 gives U0123.
            return "PCBU"[a >> 6].ToString() + ((a >> 4) & 3) + (a & 0xF).ToString("X") + b.ToString("X2");
        }

        // Reads the VIN and, unless vinOnly, ECU names, calibration ids and stored,
        // pending and permanent codes. Null when nothing answers.
        public ScanResult Scan(bool vinOnly)
        {
            // Each module is created the first time one of its replies is used, so `mods` holds
            // exactly the ids that gave a usable answer.
            var r = new ScanResult { Protocol = "Light duty (" + Mode + ")" };
            var mods = new Dictionary<int, Module>();
            Func<int, Module> modOf = id =>
            {
                Module m;
                if (!mods.TryGetValue(id, out m))
                {
                    // 29-bit ids, which are above 0x7FF, print as eight hex digits and 11-bit ids
                    // as three, for example 7E8.
                    m = new Module { Name = Lookup.ObdModuleName(id), Address = id.ToString(id > 0x7FF ? "X8" : "X3") };
                    mods[id] = m;
                }
                return m;
            };

            // These two requests decide whether anything's there; the battery reading
            // and the rest come after.
            var vins = Ask(new byte[] { 9, 2 }, 1500);
            var pids = Ask(new byte[] { 0x01, 0x00 }, 600);

            // Null means neither request got any reply, which callers treat as nothing answering.
            if (vins.Count == 0 && pids.Count == 0) return null;

            foreach (var a in pids.Where(x => x.Data.Length > 0 && x.Data[0] == 0x41)) modOf(a.Id);

            foreach (var a in vins.Where(x => x.Data.Length >= 20 && x.Data[0] == 0x49 && x.Data[1] == 2))
            {
                // The VIN is taken as the last 17 bytes, which skips the 49 02 header and any
                // count byte. A reply of 20 bytes therefore gives bytes 3 to 19.
                var vin = Encoding.ASCII.GetString(a.Data, a.Data.Length - 17, 17);
                modOf(a.Id).Vin = vin;
                // The first plausible VIN is kept unless the engine module also reports one, in
                // which case the engine's VIN wins.
                if (Lookup.LooksLikeVin(vin) && (r.Vin == "" || a.Id == EngineId)) r.Vin = vin;
            }
            r.BatteryVolts = BatteryVolts();

            if (vinOnly)
            {
                // Set on both return paths so that ClearCodes targets the modules from the most
                // recent scan.
                seenIds = mods.Keys.ToList();
                r.Modules = mods.OrderBy(k => k.Key).Select(k => k.Value).ToList();
                return r;
            }

            // Mode 09 InfoType 0x0A - ECU name
            var names = Ask(new byte[] { 9, 0x0A }, 1000);
            foreach (var a in names.Where(x => x.Data.Length > 3 && x.Data[0] == 0x49 && x.Data[1] == 0x0A))
                modOf(a.Id).EcuName = Encoding.ASCII.GetString(a.Data, 3, a.Data.Length - 3).Replace("\0", "").Trim();

            // Mode 09 InfoType 0x04 - CalID
            var cals = Ask(new byte[] { 9, 4 }, 1000);
            foreach (var a in cals.Where(x => x.Data.Length > 3 && x.Data[0] == 0x49 && x.Data[1] == 0x04))
            {
                var parts = new List<string>();
                // CalIDs come in 16-byte slots starting at offset 3. A 35-byte reply gives slots
                // at 3 and 19, and a trailing partial slot is dropped.
                for (int i = 3; i + 16 <= a.Data.Length; i += 16)
                    parts.Add(Encoding.ASCII.GetString(a.Data, i, 16).Replace("\0", "").Trim());
                modOf(a.Id).CalIds = string.Join(", ", parts.Where(x => x != ""));
            }

            var modes = new[] { new { Sid = (byte)0x03, Status = "Stored" }, new { Sid = (byte)0x07, Status = "Pending" }, new { Sid = (byte)0x0A, Status = "Permanent" } };
            foreach (var m in modes)
            {
                // A positive reply starts with the service byte plus 0x40, for example 0x43 for
                // mode 03.
                var replies = Ask(new[] { m.Sid }, 1000).Where(x => x.Data.Length >= 2 && x.Data[0] == m.Sid + 0x40);
                foreach (var a in replies)
                {
                    var mo = modOf(a.Id);
                    // Codes are read in pairs from index 2 onward. A 00 00 pair is padding and is
                    // not reported, and an odd trailing byte is ignored.
                    for (int i = 2; i + 1 < a.Data.Length; i += 2)
                    {
                        if (a.Data[i] == 0 && a.Data[i + 1] == 0) continue;
                        var code = Dtc(a.Data[i], a.Data[i + 1]);
                        r.Faults.Add(new Fault { Module = mo.Name, Code = code, Description = Codes.Obd(code), Source = Codes.ObdSource(code), Status = m.Status });
                    }
                }
            }

            seenIds = mods.Keys.ToList();
            r.Modules = mods.OrderBy(k => k.Key).Select(k => k.Value).ToList();
            return r;
        }

        // UDS negative response - only those that matter are named.
        static string Nrc(byte n)
        {
            // Maps a negative-response code from a 7F 04 reply to the text shown in the clear
            // report.
            switch (n)
            {
                case 0x10: return "refused (general reject)";
                case 0x11: case 0x12: case 0x7E: case 0x7F: return "generic clear not supported by this module";
                case 0x21: case 0x78: return "module busy";
                case 0x22: return "conditions not correct - key ON, engine OFF, then try again";
                case 0x31: return "request out of range";
                case 0x33: case 0x35: return "security access required (maker's tool needed)";
                case 0x72: return "module could not clear (write failure)";
                default:   return "refused (code 0x" + n.ToString("X2") + ")";
            }
        }

        // Records each module's answer to the clear - "ack" or why not.
        void Record(List<Reply> replies, Dictionary<int, string> outcome)
        {
            // 0x44 is the positive reply to mode 04. An earlier "ack" is never replaced by a later
            // refusal, and a later refusal replaces an earlier refusal's text.
            foreach (var a in replies)
            {
                if (a.Data.Length >= 1 && a.Data[0] == 0x44) { outcome[a.Id] = "ack"; log("clear OK from " + a.Id.ToString("X")); }
                else if (a.Data.Length >= 3 && a.Data[0] == 0x7F && a.Data[1] == 0x04)
                {
                    log("clear refused from " + a.Id.ToString("X") + ": 7F 04 " + a.Data[2].ToString("X2"));
                    string cur;
                    if (!outcome.TryGetValue(a.Id, out cur) || cur != "ack") outcome[a.Id] = Nrc(a.Data[2]);
                }
            }
        }

        // OBD-II Mode 04: broadcast first, then to each module seen that didn't acknowledge.
        public ClearReport ClearCodes()
        {
            // `outcome` is keyed by reply id, and each id is reported once with its final state.
            var rep = new ClearReport();
            var outcome = new Dictionary<int, string>();

            Record(AskId(ext ? 0x18DB33F1 : 0x7DF, new byte[] { 0x04 }, 1500), outcome);

            // Before any Scan, `seenIds` is empty and only the broadcast is sent.
            foreach (int id in seenIds.Distinct())
            {
                string cur;
                if (outcome.TryGetValue(id, out cur) && cur == "ack") continue;
                // The physical request id comes from the reply id. On 11-bit, 0x7E9 minus 8 gives
                // 0x7E1. On 29-bit, 0x18DAF110 has low byte 0x10, which gives 0x18DA10F1.
                int req = ext ? 0x18DA00F1 + ((id & 0xFF) << 8) : id - 8;
                Record(AskId(req, new byte[] { 0x04 }, 1200), outcome);
            }

            foreach (var kv in outcome)
                rep.Modules.Add(Lookup.ObdModuleName(kv.Key) + ": " + (kv.Value == "ack" ? "cleared" : kv.Value));
            rep.AnyAck = outcome.ContainsValue("ack");
            // A module that never replied is absent from `outcome`, so it counts neither as
            // refused nor as answered.
            rep.AnyRefused = outcome.Any(kv => kv.Value != "ack");
            rep.Answered = outcome.Count > 0;
            return rep;
        }

        // Modules that answered the last scan - the clear goes to each of them.
        List<int> seenIds = new List<int>();

        // Closes the channel and the driver. PassThruDisconnect, PassThruClose

        public void Dispose()
        {
            // The channel is closed before the device, and driver errors are ignored. The flags
            // and pointers are then reset, so a second Dispose does nothing.
            try { if (chanOpen) disconnect(chan); } catch { }
            try { if (devOpen) close(dev); } catch { }
            chanOpen = devOpen = false;
            if (msg != IntPtr.Zero) { Marshal.FreeHGlobal(msg); msg = IntPtr.Zero; }
            if (lib != IntPtr.Zero) { FreeLibrary(lib); lib = IntPtr.Zero; }
        }

        /// <summary>
        /// Low bytes of the 29-bit reply ids that Channel installs filters for. Index 0 gives
        /// EngineId.
        /// </summary>
        static readonly byte[] ExtAddrs = { 0, 1, 3, 0x0B, 0x10, 0x17, 0x21, 0x3D };

        /// <summary>
        /// Every driver export is bound as a stdcall delegate, and each returns the driver's status
        /// code, where 0 means success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int OpenD(IntPtr name, out uint dev);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CloseD(uint dev);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ConnectD(uint dev, uint proto, uint flags, uint baud, out uint chan);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DisconnectD(uint chan);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int FilterD(uint chan, uint type, IntPtr mask, IntPtr pattern, IntPtr flow, out uint id);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int IoctlD(uint id, uint ioctl, IntPtr input, IntPtr output);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ReadD(uint chan, IntPtr msgs, ref uint num, uint timeout);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int WriteD(uint chan, IntPtr msgs, ref uint num, uint timeout);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        delegate int GetLastErrorD(StringBuilder text);
    }

}
