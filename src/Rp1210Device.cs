namespace LanraTec
{
    /// <summary>One RP1210 adapter: the driver the vendor ini names, its device id and the name the list shows.</summary>
    public class Rp1210Device
    {
        public string Dll = "";          // driver name without ".dll", e.g. "NULN2R32"
        public short DeviceId;           // the DeviceID passed to RP1210_ClientConnect
        public string Description = "";  // "NEXIQ USB-Link 2"
        /// <summary>
        /// Lists, combo boxes and the log show Description through this override.
        /// </summary>
        public override string ToString() { return Description; }
    }
}
