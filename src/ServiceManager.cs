/*
 * Gates and tracks one controller service procedure at a time. Profiles are registered per exact
 * controller identity and operation. Start checks operator confirmation, a repair note for resets,
 * the connected identity and fresh live readings against the profile's rules, then records the job
 * and asks the backend to run it. Poll and StopRegen work on that single job under the same lock,
 * and intents, requests and statuses are written through the Audit callback. A lost or failed
 * exchange leaves the job in the "unknown" state, which blocks further starts, and FromScan builds
 * the identity used for profile lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraTec {
public enum ServiceOperation { ParkedRegen, DpfServiceReset, ScrRepairReset, BrakePedalRelearn, VgtActuatorCalibration }

public class ServiceManager {
    /// <summary>
    /// Receives each row built by Log; it is called while the lock is held, so it runs before the
    /// calling operation returns.
    /// </summary>
    public Action<Dictionary<string,object>> Audit;
    readonly Func<double> clock;
    /// <summary>
    /// The single in-flight job; while it is non-null Start refuses. Only Poll clears it, and only
    /// on a terminal controller state.
    /// </summary>
    public ServiceJob Job;
    ServiceProfile active;
    readonly object gate = new object();
    /// <summary>
    /// Keyed by an identity and operation Tuple, so lookups depend on how ControllerIdentity
    /// defines Equals and GetHashCode.
    /// </summary>
    readonly Dictionary<Tuple<ControllerIdentity,ServiceOperation>, ServiceProfile> profiles =
        new Dictionary<Tuple<ControllerIdentity,ServiceOperation>, ServiceProfile>();
    public ServiceManager(Action<Dictionary<string,object>> audit, Func<double> clock=null){ Audit=audit; this.clock=clock ?? new Func<double>(Service.Monotonic); }
    public void Register(ServiceProfile p){
        p.Validate(); var k=Tuple.Create(p.Identity,p.Operation);
        // A second profile for the same identity and operation is refused rather than replacing
        // the first.
        if(profiles.ContainsKey(k)) throw new Blocked("Duplicate exact profile");
        profiles[k]=p;
    }
    public Dictionary<ServiceOperation,bool> Capabilities(ControllerIdentity id){
        // Lists every operation, true only where an exact profile exists; a null identity maps all
        // of them to false.
        return Enum.GetValues(typeof(ServiceOperation)).Cast<ServiceOperation>()
            .ToDictionary(op=>op, op=>id!=null && profiles.ContainsKey(Tuple.Create(id,op)));
    }
    void Log(string evt, Dictionary<string,object> details){
        // Base fields are the UTC time in seconds since 1970 and the event name; detail keys with
        // the same names overwrite them.
        var row=new Dictionary<string,object>{{"utc_epoch",(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds},{"event",evt}};
        if(details!=null) foreach(var kv in details) row[kv.Key]=kv.Value;
        Audit(row);
    }
    public Dictionary<string,object> Start(ControllerIdentity id, ServiceOperation op,
                                           string oper, bool confirmed, string repairNote=""){
        lock(gate){
            // Checked first, so an unresolved earlier job, including one in the unknown state,
            // blocks every other check.
            if(Job!=null) throw new Blocked("An operation is active or its outcome remains unresolved");
            id.Validate();
            ServiceProfile p; if(!profiles.TryGetValue(Tuple.Create(id,op),out p))
                throw new Blocked("Unsupported: no verified exact-controller routine installed");
            if(!confirmed || String.IsNullOrWhiteSpace(oper)) throw new Blocked("Operator confirmation required");
            if(op!=ServiceOperation.ParkedRegen && String.IsNullOrWhiteSpace(repairNote))
                throw new Blocked("Record the completed repair before a service reset");
            // Compares the registered identity with what the backend reports now, so a profile is
            // not run against a different controller.
            if(!id.Equals(p.Backend.Identify())) throw new Blocked("Connected controller identity does not match profile");
            var live=p.Backend.ReadLive() ?? new Dictionary<string,Reading>();
            double now=clock(); var missing=new List<string>();
            foreach(var r in p.StartRules){
                // Rule failures are collected rather than stopping at the first, so the operator
                // sees every unmet condition in one message.
                Reading rd; if(!live.TryGetValue(r.Signal,out rd) || rd==null){missing.Add(r.Signal+": unavailable");continue;}
                // The negated comparisons also reject a NaN age; with MaxAgeSeconds 5 and now 100,
                // ReceivedAt 96 passes, 94 is stale and 101 lies in the future.
                if(Double.IsNaN(rd.ReceivedAt)||Double.IsInfinity(rd.ReceivedAt)||!(now-rd.ReceivedAt>=0)||!(now-rd.ReceivedAt<=p.MaxAgeSeconds))
                    {missing.Add(r.Signal+": stale or invalid timestamp");continue;}
                if(!r.Accepts(rd)) missing.Add(r.Signal+": condition not satisfied");
            }
            if(missing.Count>0) throw new Blocked(String.Join("; ",missing));
            Log("start_intent", new Dictionary<string,object>{{"identity",id.ToDict()},{"operation",Service.Name(op)},
                {"operator",oper},{"repair_note",repairNote??""},{"procedure",p.ProcedureReference},
                {"readings",live.ToDictionary(kv=>kv.Key,kv=>kv.Value==null?null:(object)new Dictionary<string,object>{{"value",kv.Value.Value},{"unit",kv.Value.Unit},{"received_at",kv.Value.ReceivedAt}})}});
            // Job is set before the backend call so that a failed or lost start still leaves a
            // record that blocks further starts.
            Job=new ServiceJob{Operation=op,StartedAt=now}; active=p;
            try{ p.Backend.Start(op); }
            catch{ Job.State="unknown"; Job.Detail="Start failed or response lost; request may have reached ECM. Do not retry.";
                Log("unknown_outcome",new Dictionary<string,object>{{"detail",Job.Detail}}); throw; }
            Log("request_sent",new Dictionary<string,object>{{"operation",Service.Name(op)}});
            return Job.ToDict();
        }
    }
    public Dictionary<string,object> Poll(){
        lock(gate){
            if(Job==null) return new Dictionary<string,object>{{"state","idle"}};
            // An unknown job is returned as it is, without contacting the backend or logging
            // again.
            if(Job.State=="unknown") return Job.ToDict();
            try{
                if(!active.Identity.Equals(active.Backend.Identify())) throw new Exception("Controller identity changed");
                // The deadline counts from StartedAt; with TimeoutSeconds 600 and StartedAt 1000,
                // a poll at 1601 turns the job unknown without asking the controller.
                if(clock()-Job.StartedAt>active.TimeoutSeconds) throw new TimeoutException("Procedure deadline exceeded");
                var r=active.Backend.Poll(Job.Operation);
                if(r==null||!ServiceReport.States.Contains(r.State)) throw new Exception("Invalid controller status");
                Job.State=r.State; Job.Detail=r.Detail;
            }catch(Exception e){ Job.State="unknown"; Job.Detail=e.Message; }
            var d=Job.ToDict(); Log("status",d);
            // Terminal states free the slot for the next Start; any other state, including
            // unknown, keeps the job.
            if(new[]{"completed","rejected","failed","stopped"}.Contains(Job.State)){Job=null;active=null;}
            return d;
        }
    }
    public void StopRegen(){
        lock(gate){
            if(Job==null || Job.Operation!=ServiceOperation.ParkedRegen) throw new Blocked("No regen job");
            if(Job.State=="unknown") throw new Blocked("Connection/outcome uncertain; use the verified vehicle stop procedure");
            if(!active.SupportsStop) throw new Blocked("Remote stop is unsupported; use the verified vehicle stop procedure");
            // A changed controller marks the job unknown before refusing, so later polls return it
            // unchanged and new starts stay blocked.
            if(!active.Identity.Equals(active.Backend.Identify())){Job.State="unknown";
                throw new Blocked("Controller changed; stop was not sent");}
            Log("stop_intent",null);
            try{active.Backend.StopRegen();}
            catch{Job.State="unknown";Job.Detail="Stop acknowledgement lost; engine may still be regenerating";
                Log("unknown_outcome",new Dictionary<string,object>{{"detail",Job.Detail}});throw;}
            // A successful stop request does not end the job; its state is left to the next Poll.
            Log("stop_requested",null);
        }
    }
    // Build an identity from a scan; a demo scan gives an empty identity.
    public static ControllerIdentity FromScan(ScanResult r){
        var id=new ControllerIdentity();
        // For a non-demo scan, Vehicle, Modules and Protocol are read without null checks.
        if(r==null||r.Demo) return id;
        id.Vin=r.Vin; string y;
        if(r.Vehicle.TryGetValue("ModelYear",out y)){int yy;if(Int32.TryParse(y,out yy))id.ModelYear=yy;}
        // Joins manufacturer and model with a space, dropping whichever is absent, so a scan with
        // only a model gives just the model.
        id.Engine=String.Join(" ", new[]{"EngineManufacturer","EngineModel"}.Select(k=>r.Vehicle.TryGetValue(k,out y)?y:"").Where(x=>x!=""));
        var m=r.Modules.FirstOrDefault(x=>x.Address=="SA 0" || x.Address=="7E8");
        // The first module at SA 0 or 7E8 is taken as the ECM; its calibration is Software, or
        // CalIds when Software is empty.
        if(m!=null){id.Ecm=(m.Make+" "+m.Model+" "+m.EcuName).Trim(); id.EcmCalibration=m.Software!=""?m.Software:m.CalIds;}
        var a=r.Modules.FirstOrDefault(x=>x.Address=="SA 61");
        if(a!=null){id.AftertreatmentController=(a.Make+" "+a.Model).Trim(); id.AftertreatmentCalibration=a.Software;}
        // Protocol names starting with Heavy or Light give commercial or pickup; any other
        // protocol leaves Application empty.
        id.Application=r.Protocol.StartsWith("Heavy")?"commercial":(r.Protocol.StartsWith("Light")?"pickup":"");
        return id;
    }
}
}
