using System.Collections.Generic;

namespace LanraTec
{
    public class Fault
    {
        public int Count;
        public string Module = "";
        public string Code = "";          // P0420 / SPN 3216 FMI 0
        public string Description = "";
        public string Status = "";        // Active / Pending / Confirmed immediate / Previous
        public string Source = "";        // Description came from: my file / Tellerix / built-in fallback
    }

    /// <summary>What a Clear DTCs run found out.</summary>
    public class ClearReport
    {
        /// <summary>
        /// The flags are set separately, so one module can acknowledge while another refuses.
        /// </summary>
        public bool AnyAck;          //at least one module answered the clear positively
        public bool AnyRefused;       //at least one module refused (negative response)
        public bool Answered;         //at least one module answered
        public bool Broadcast;        //cleared with the "all modules" address
        public List<string> Modules = new List<string>();
        /// <summary>
        /// One module per line, and empty when no module is listed.
        /// </summary>
        public string Detail() { return string.Join("\n", Modules); }
    }
}
