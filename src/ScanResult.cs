using System;
using System.Collections.Generic;

namespace LanraTec
{
    /// <summary>What one connection discovered. Built by a Reader and shown in the result window.</summary>
    public class ScanResult
    {
        public bool Demo;
        public string Protocol = "";     //Light duty (OBD-II CAN 500k 11-bit) / Heavy duty (J1939)
        public string Adapter = "";
        public string Vin = "";
        /// <summary>
        /// Keys such as "Make" and "ModelYear" are case-sensitive.
        /// </summary>
        public Dictionary<string, string> Vehicle = new Dictionary<string, string>();
        public List<Module> Modules = new List<Module>();
        public List<Fault> Faults = new List<Fault>();
        /// <summary>
        /// Set when the object is built, as local time in the sortable "s" format with no zone.
        /// </summary>
        public string Taken = DateTime.Now.ToString("s");
        public string BatteryVolts = "";
    }
}
