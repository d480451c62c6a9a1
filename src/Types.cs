/*
 * Formatted live reading record and the callback decoders use to store readings.
 */
using System;

namespace LanraTec {
public class LiveValue { public string Group, Name, Value, Unit; public DateTime At; }
public delegate void PutValue(string group, string name, double? value, string fmt, string unit);
}
