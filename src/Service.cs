/*
 * Holds the checks and records around service procedures. ControllerIdentity.Validate and
 * ServiceProfile.Validate throw Blocked when the model year is outside 2010-2020, an identity
 * field is blank, procedure or validation evidence is missing, no start rules exist, or the timing
 * limits aren't positive finite numbers. Rule.Accepts tests a timestamped Reading against an exact
 * value or a numeric range in a matching unit. Service maps operations to stored names and display
 * labels and provides a monotonic clock, and JsonlAudit appends JSON events one per line and reads
 * them back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace LanraTec
{
/// <summary>
/// Exception thrown for every validation refusal in this file.
/// </summary>
public class Blocked : Exception {
 public Blocked(string m):base(m){}
}
public sealed class ControllerIdentity {
 public int ModelYear;
 public string Vin="",Engine="",Ecm="",EcmCalibration="",AftertreatmentController="",AftertreatmentCalibration="",EmissionsGeneration="",Application="";
 string[] Fields()=>new[]{Vin,Engine,Ecm,EcmCalibration,AftertreatmentController,AftertreatmentCalibration,EmissionsGeneration,Application};
 /// <summary>
 /// Collects every problem as a message instead of stopping at the first, and reports a zero model
 /// year as unknown. Validate applies the same checks but throws on the first failure.
 /// </summary>
 public List<string> Problems(){
  var r=new List<string>(); if(ModelYear<2010||ModelYear>2020)r.Add("Model year "+(ModelYear==0?"unknown":ModelYear.ToString())+" is outside the 2010-2020 scope");
  var names=new[]{"VIN","Engine","Engine controller","Engine calibration","Aftertreatment controller","Aftertreatment calibration","Emissions generation","Application"};
  var f=Fields(); for(int i=0;i<f.Length;i++)if(string.IsNullOrWhiteSpace(f[i]))r.Add(names[i]+" not identified"); return r;}
 public void Validate(){ if(ModelYear<2010||ModelYear>2020)throw new Blocked("Outside requested 2010-2020 model-year scope"); if(Fields().Any(string.IsNullOrWhiteSpace))throw new Blocked("Incomplete controller identity"); }
 /// <summary>
 /// Equality and hash cover ModelYear and all eight string fields, compared exactly and
 /// case-sensitively.
 /// </summary>
 public override bool Equals(object o)=>o is ControllerIdentity i&&i.ModelYear==ModelYear&&i.Fields().SequenceEqual(Fields());
 public override int GetHashCode()=>string.Join("|",Fields()).GetHashCode()^ModelYear;
 public Dictionary<string,object> ToDict()=>new Dictionary<string,object>{{"vin",Vin},{"model_year",ModelYear},{"engine",Engine},{"ecm",Ecm},{"ecm_calibration",EcmCalibration},{"aftertreatment_controller",AftertreatmentController},{"aftertreatment_calibration",AftertreatmentCalibration},{"emissions_generation",EmissionsGeneration},{"application",Application}};
 /// <summary>
 /// The clone copies all fields, and since they are strings and an int, the change delegate can't
 /// affect the original.
 /// </summary>
 public ControllerIdentity With(Action<ControllerIdentity> change){var c=(ControllerIdentity)MemberwiseClone();change(c);return c;}
}
public sealed class Reading {
 public readonly object Value;public readonly string Unit;public readonly double ReceivedAt;
 public Reading(object value,string unit,double receivedAt){Value=value;Unit=unit;ReceivedAt=receivedAt;}
}
public sealed class Rule {
 public readonly string Signal,Unit;public readonly object EqualsValue;
 public readonly double? Minimum,Maximum;
 public Rule(string signal,string unit,object equals=null,double? minimum=null,double? maximum=null){Signal=signal;Unit=unit;EqualsValue=equals;Minimum=minimum;Maximum=maximum;}
 /// <summary>
 /// A reading needs the rule's exact unit and a non-null value. With EqualsValue set, the runtime
 /// types must also match, so int 1 fails against double 1.0. Otherwise only int, double and float
 /// are compared, while bool, long and other types fail. A rule with neither bound rejects
 /// everything, and bounds are inclusive: Minimum 0 and Maximum 5 accept 5.0 and reject 5.1.
 /// </summary>
 public bool Accepts(Reading r){
  if(r==null||r.Unit!=Unit||r.Value==null)return false;
  if(EqualsValue!=null)return r.Value.GetType()==EqualsValue.GetType()&&r.Value.Equals(EqualsValue);
  if(r.Value is bool)return false;
  double v=r.Value is int i?i:r.Value is double d?d:r.Value is float f?f:double.NaN;
  if(double.IsNaN(v)||double.IsInfinity(v))return false;
  return (Minimum.HasValue||Maximum.HasValue)&&(!Minimum.HasValue||v>=Minimum.Value)&&(!Maximum.HasValue||v<=Maximum.Value);
 }
}
public sealed class ServiceReport {
 /// <summary>
 /// The constructor doesn't check State against States; a null detail becomes empty.
 /// </summary>
 public static readonly string[] States={"running","completed","rejected","failed","stopped","unknown"};
 public readonly string State,Detail;
 public ServiceReport(string state,string detail=""){State=state;Detail=detail??"";}
}
public sealed class ServiceProfile {
 public ControllerIdentity Identity;public string ProcedureReference="",ValidationRecord="";
 public ServiceOperation Operation;public Rule[] StartRules=new Rule[0];
 public double MaxAgeSeconds,TimeoutSeconds;public IServiceBackend Backend;public bool SupportsStop;
 /// <summary>
 /// Checks run in the order identity, evidence, start rules, then timing, and the first failure
 /// throws; the !(x &gt; 0) form also rejects NaN.
 /// </summary>
 public void Validate(){Identity.Validate();if(string.IsNullOrWhiteSpace(ProcedureReference)||string.IsNullOrWhiteSpace(ValidationRecord))throw new Blocked("Missing procedure or controller validation evidence");if(StartRules==null||StartRules.Length==0)throw new Blocked("No verified start conditions supplied");if(!(MaxAgeSeconds>0)||double.IsInfinity(MaxAgeSeconds)||!(TimeoutSeconds>0)||double.IsInfinity(TimeoutSeconds))throw new Blocked("Invalid profile timing limits");}
 /// <summary>
 /// The clone shares the Identity, StartRules and Backend objects with the original, so mutating
 /// them through the clone changes both.
 /// </summary>
 public ServiceProfile With(Action<ServiceProfile> change){var c=(ServiceProfile)MemberwiseClone();change(c);return c;}
}
public sealed class ServiceJob {
 public string State="running",Detail="";public ServiceOperation Operation;public double StartedAt;
 public Dictionary<string,object> ToDict()=>new Dictionary<string,object>{{"operation",Service.Name(Operation)},{"started_at",StartedAt},{"state",State},{"detail",Detail}};
}
public static class Service {
 /// <summary>
 /// sw starts when the class is first used, so Monotonic counts seconds from then and is unaffected
 /// by wall-clock changes.
 /// </summary>
 static readonly Stopwatch sw=Stopwatch.StartNew();public static readonly string AuditPath=Path.Combine(Session.DataDir,"Service","service-audit.jsonl");
 /// <summary>
 /// Any value no case matches maps to vgt_actuator_calibration; Label follows the same pattern.
 /// </summary>
 public static string Name(ServiceOperation op){switch(op){case ServiceOperation.ParkedRegen:return"parked_regen";case ServiceOperation.DpfServiceReset:return"dpf_service_reset";case ServiceOperation.ScrRepairReset:return"scr_repair_reset";case ServiceOperation.BrakePedalRelearn:return"brake_pedal_relearn";default:return"vgt_actuator_calibration";}}
 public static string Label(ServiceOperation op){switch(op){case ServiceOperation.ParkedRegen:return"Parked regen";case ServiceOperation.DpfServiceReset:return"DPF service reset (after clean/replace)";case ServiceOperation.ScrRepairReset:return"SCR repair reset";case ServiceOperation.BrakePedalRelearn:return"Brake pedal sensor relearn";default:return"Cummins VGT actuator calibration";}}
 public static double Monotonic()=>sw.Elapsed.TotalSeconds;
}
public static class JsonlAudit {
 /// <summary>
 /// Creates the folder if needed, then appends one serialized event as a single line; the writer is
 /// disposed on every call.
 /// </summary>
 public static void Write(string path,Dictionary<string,object> evt){Directory.CreateDirectory(Path.GetDirectoryName(path));using(var w=new StreamWriter(path,true)){w.WriteLine(new JavaScriptSerializer().Serialize(evt));w.Flush();}}
 /// <summary>
 /// Returns up to last events, newest first; a missing file gives an empty list. Lines are taken
 /// before parsing, so an unparsable line is skipped silently and leaves fewer than last results.
 /// </summary>
 public static List<Dictionary<string,object>> Read(string path,int last){var r=new List<Dictionary<string,object>>();if(!File.Exists(path))return r;var js=new JavaScriptSerializer();foreach(string line in File.ReadAllLines(path).Reverse().Take(last)){try{r.Add(js.Deserialize<Dictionary<string,object>>(line));}catch{}}return r;}
}
}
