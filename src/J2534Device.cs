namespace LanraTec
{
    /// <summary>One J2534 adapter: the name the list shows and its driver DLL.</summary>
    public class J2534Device
    {
        public string Name = "";       // "NEXIQ USB-Link 2"
        public string Dll = "";        // path to the driver DLL
        /// <summary>
        /// Lists and combo boxes show Name through this override.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
