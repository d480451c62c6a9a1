using System;
using System.Collections.Generic;

namespace LanraTec
{
    /// <summary>One control module that answered. Filled in as much as the module chose to say.</summary>
    public class Module
    {
        public string Name = "";          //"Engine #1 (ECM)"
        public string Address = "";       //"SA 0" for J1939  -  "ECU 7E0" for OBD-II

        //identification, all of it optional: a module might give only a part of it
        public string Make = "";          //maker / supplier
        public string Model = "";
        public string Serial = "";
        public string Unit = "";          //unit number
        public string Software = "";      //software / calibration version
        public string PartNumber = "";
        public string CalIds = "";        //OBD-II calibration IDs
        public string EcuName = "";
        public string Vin = "";           //VIN written into the module, when read

        /// <summary>
        /// Never returns an empty list: a module with no ID fields gets one fallback line. Fields
        /// are compared with "", so they should stay non-null.
        /// </summary>
        public List<string> Lines()
        {
            var l = new List<string>();
            // Trim only removes the ends, so Make "" and Model "ECM-15" give "Make    Model
            // ECM-15".
            if (Make != "" || Model != "") l.Add(("Make " + Make + "   Model " + Model).Trim());
            if (EcuName != "") l.Add("Name " + EcuName);
            if (PartNumber != "") l.Add("Part # " + PartNumber);
            if (Serial != "") l.Add("Serial " + Serial);
            if (Unit != "") l.Add("Unit # " + Unit);
            if (Software != "") l.Add("Software " + Software);
            if (CalIds != "") l.Add("Calibration " + CalIds);
            if (Vin != "") l.Add("VIN in module " + Vin);
            if (l.Count == 0) l.Add("Answered on the network, gave no ID info");
            return l;
        }
    }
}
