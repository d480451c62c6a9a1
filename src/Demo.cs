/*
 * Supplies a fixed heavy-duty scan result and a stream of moving live values, so the program can
 * run with no vehicle or adapter attached. Result builds a new ScanResult on each call, with three
 * faults unless Cleared is set. The fault texts and sources go through the normal SPN lookup in
 * Codes, so the user's code file and the embedded code list shape what they say. Live sends each
 * gauge reading through the given callback, and most readings swing on one shared sine wave.
 */
using System;

namespace LanraTec
{
    /// <summary>A fully populated truck that needs nothing plugged in.
    /// Values wander gently so the live gauges animate convincingly.</summary>
    public static class Demo
    {
        //set after a successful Clear DTCs on the demo, so the next read shows no faults
        public static bool Cleared;

        /// <summary>
        /// Each call returns a fresh object, so changes a caller makes to one result don't carry
        /// into the next read.
        /// </summary>
        public static ScanResult Result()
        {
            var r = new ScanResult
            {
                Demo = true,
                Protocol = "Heavy duty (J1939)  -  DEMO",
                Adapter = "Demo truck (no adapter)",
                Vin = "DEMO0000000000000",
                BatteryVolts = "13.9 V",
            };
            r.Vehicle["ModelYear"] = "2020";
            r.Vehicle["Make"] = "Example Trucks";
            r.Vehicle["Model"] = "Highway Tractor";
            r.Vehicle["EngineModel"] = "15L inline 6";
            r.Vehicle["FuelTypePrimary"] = "Diesel";
            r.Vehicle["GVWR"] = "Class 8";

            r.Modules.Add(new Module { Name = "Engine #1", Address = "SA 0", Make = "DEMO", Model = "ECM-15", Serial = "E1234567", Software = "ENG 04.12.88", PartNumber = "A000-123-45" });
            r.Modules.Add(new Module { Name = "Transmission #1", Address = "SA 3", Make = "DEMO", Model = "AMT-12", Serial = "T7654321", Software = "TCM 2.7.1" });
            r.Modules.Add(new Module { Name = "Brakes (ABS)", Address = "SA 11", Make = "DEMO", Model = "ABS-6S6M", Software = "ABS 5.03" });
            r.Modules.Add(new Module { Name = "Aftertreatment / emissions", Address = "SA 61", Make = "DEMO", Model = "ACM-2", Software = "ACM 1.9.4" });
            r.Modules.Add(new Module { Name = "Instrument cluster", Address = "SA 23" });

            // While Cleared stays true, the fault list comes back empty even though the modules
            // are still listed.
            if (!Cleared)
            {
                // Description and Source each run the SPN search, which also loads the Codes
                // tables the first time it is needed.
                r.Faults.Add(new Fault { Module = "Aftertreatment / emissions", Code = "SPN 3719 FMI 16", Description = Lookup.SpnText(3719, 16), Source = Codes.SpnSource(3719, 16), Status = "Active", Count = 3 });
                r.Faults.Add(new Fault { Module = "Engine #1", Code = "SPN 110 FMI 0", Description = Lookup.SpnText(110, 0), Source = Codes.SpnSource(110, 0), Status = "Previous", Count = 1 });
                r.Faults.Add(new Fault { Module = "Aftertreatment / emissions", Code = "SPN 3364 FMI 18", Description = Lookup.SpnText(3364, 18), Source = Codes.SpnSource(3364, 18), Status = "Previous", Count = 2 });
            }
            return r;
        }

        public static void Live(int t, PutValue put)
        {
            //t is a counter that ticks while the demo is active
            double s = Math.Sin(t / 6.0);
            // s = sin(t / 6) swings between -1 and 1, repeating about every 38 ticks (2π × 6).
            // Engine speed reads 1450 rpm at t = 0, 1750 at the peak and 1150 at the low. Each
            // call passes a group, a label, the value, a number format and a unit.
            put("Engine", "Engine speed", 1450 + 300 * s, "0", "rpm");
            // All the moving values use the same s, so they rise and fall together instead of
            // independently.
            put("Engine", "Engine load", 42 + 15 * s, "0", "%");
            put("Engine", "Coolant temp", 192 + 3 * s, "0", "°F");
            put("Engine", "Oil temp", 210 + 2 * s, "0", "°F");
            put("Engine", "Oil pressure", 48 + 4 * s, "0", "psi");
            put("Air / turbo", "Boost pressure", 18.5 + 6 * s, "0.0", "psi");
            put("Emissions", "Exhaust gas temp", 720 + 60 * s, "0", "°F");
            put("Fuel", "Fuel rate", 7.8 + 2 * s, "0.0", "gal/h");
            // Engine hours, battery voltage, fuel level, current gear and the DPF / DEF readings
            // are constants, so those gauges stay still.
            put("Engine", "Engine hours", 12456.3, "0.0", "h");
            put("Vehicle", "Vehicle speed", 58 + 4 * s, "0", "mph");
            put("Vehicle", "Battery voltage", 13.9, "0.0", "V");
            put("Engine", "Accelerator pedal", 38 + 20 * s, "0", "%");
            put("Fuel", "Fuel level", 64, "0", "%");
            put("Air / turbo", "Intake manifold temp", 104 + 4 * s, "0", "°F");
            put("Transmission", "Trans oil temp", 176 + 2 * s, "0", "°F");
            put("Transmission", "Current gear", 10, "0", "");
            put("Emissions", "NOx outlet (tailpipe)", 18 + 6 * s, "0", "ppm");
            put("DPF / DEF", "DPF soot load", 87, "0", "%");
            put("DPF / DEF", "DPF ash load", 34, "0", "%");
            put("DPF / DEF", "DEF tank level", 61, "0", "%");
            put("DPF / DEF", "DEF tank temp", 74, "0", "°F");
        }
    }
}
