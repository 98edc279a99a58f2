/*
 * Binds one vessel, a copied flight plan, a MechJeb adapter, the Navigation state and a SAS
 * session into an engage, step and stop cycle. The constructor records the vessel's id, body and
 * part list, and Validate checks them again before each action, so adding or losing parts, a body
 * change or leaving flight ends the session. Start acquires roll control before the SAS session
 * begins. Step runs Check, feeds position, speed and time into Navigation and writes its bank
 * demand. Stop always ends the SAS session and drops the adapter.
 */
using System;
using System.Linq;
using UnityEngine;

namespace WaypointNavigator
{
    public sealed class NavSession
    {
        private Part[] originalParts;
        private CelestialBody body;
        private readonly Func<Vessel,bool> conflict;
        public double NextDiagnostic;
        public string VesselName {get;private set;}
        public Guid VesselId {get;private set;}
        public Vessel Vessel {get;private set;}
        public Plan Plan {get;private set;}
        public string PlanFileName {get;private set;}
        public MechJebAdapter Adapter {get;private set;}
        public int SelectedWaypoint {get;private set;}
        public bool Engaged {get;private set;}
        public double CommandedBank {get;private set;}
        public string Status {get;private set;}="Ready";
        public Navigation Navigation {get;private set;}= new Navigation();
        public NavSasSession SasSession {get;private set;}= new NavSasSession();
        public NavSession(Vessel vessel,Func<Vessel,bool> conflict)
        {
            Vessel=vessel;VesselName=vessel.vesselName;VesselId=vessel.id;this.conflict=conflict;
            body=vessel.mainBody;originalParts=vessel.parts.ToArray();
        }
        private Geo Position(){return new Geo(Vessel.latitude,Vessel.longitude);}
        private void Validate()
        {
            if(Vessel==null || Vessel.id!=VesselId || !FlightGlobals.Vessels.Contains(Vessel) || !Vessel.loaded || Vessel.packed || Vessel.LandedOrSplashed || !HighLogic.LoadedSceneIsFlight)throw new InvalidOperationException("Vessel identity or flight state changed");
            if(body!=Vessel.mainBody || originalParts.Length!=Vessel.parts.Count)throw new InvalidOperationException("Vessel topology or body changed");
            // Parts are compared by reference and in order, so a reordered list also counts as
            // changed.
            for(int i=0;i<originalParts.Length;i++)if(originalParts[i]!=Vessel.parts[i])throw new InvalidOperationException("Vessel parts changed");
            if(Plan!=null && Plan.Planet!=Vessel.mainBody.bodyName)throw new InvalidOperationException("Wrong celestial body");
            // conflict comes from the constructor's caller and must return false for NAV to run.
            if(conflict(Vessel))throw new InvalidOperationException("Disengage all Kramax modes before NAV (or incompatible Kramax API)");
        }
        public void Start(Plan plan,string file,int waypoint,Func<object,bool> controllerOwned)
        {
            if(Engaged)throw new InvalidOperationException("Session already engaged");
            try
            {
                Validate();
                if(plan==null||plan.Points.Count==0)throw new InvalidOperationException("Select a nonempty plan");
                // The snapshot keeps later edits to the source plan out of the running route. The
                // second Validate then checks the plan's planet against the current body.
                Plan=Snapshot(plan);PlanFileName=file;Validate();
                var adapter=MechJebAdapter.Find(Vessel);
                // controllerOwned lets the caller refuse a controller that another session already
                // drives.
                if(controllerOwned(adapter.Controller))throw new InvalidOperationException("MechJeb controller already owned by another vessel");
                Adapter=adapter;
                Navigation.BankLimit=Adapter.EffectiveBankLimit;Navigation.Start(Plan,Position(),Vessel.mainBody.Radius,waypoint,Planetarium.GetUniversalTime());
                // Acquire comes before Begin, so SAS is managed only once roll control is held.
                SelectedWaypoint=waypoint;CommandedBank=0;Adapter.Acquire();
                SasSession.Log=message=>UnityEngine.Debug.Log("Waypoint Navigator SAS: vessel="+VesselId+" "+message);
                // SAS is written only while the vessel still has the recorded id and is in the
                // flight vessel list.
                SasSession.Begin(()=>Vessel!=null&&Vessel.ActionGroups[KSPActionGroup.SAS],enabled=>{if(Vessel!=null&&Vessel.id==VesselId&&FlightGlobals.Vessels.Contains(Vessel))Vessel.ActionGroups.SetGroup(KSPActionGroup.SAS,enabled);},Adapter.ActualBank);
                Engaged=true;Status=SasSession.Status;
            }
            catch(Exception e){Stop(e.GetBaseException().Message);throw;}
        }
        public void Check()
        {
            Validate();
            if(!Engaged)throw new InvalidOperationException("Session disengaged");
            SasSession.Check();
            if(!Adapter.Matches(Vessel))throw new InvalidOperationException("MechJeb controller changed");
            Adapter.CheckOwnership();
        }
        public void RestartToWaypoint(int waypoint)
        {
            // Rebuilds navigation from the current position toward the chosen waypoint. Only the
            // SAS recovery timer restarts; a running SAS-off timer keeps counting.
            Check();Navigation.BankLimit=Adapter.EffectiveBankLimit;Navigation.Start(Plan,Position(),Vessel.mainBody.Radius,waypoint,Planetarium.GetUniversalTime());
            SelectedWaypoint=waypoint;CommandedBank=0;SasSession.ResetRecovery();
        }
        public void Step()
        {
            Check();
            // The bank limit is read on each step, so a limit changed in MechJeb reaches
            // Navigation at once.
            Navigation.BankLimit=Adapter.EffectiveBankLimit;
            Navigation.Step(Position(),Vessel.srfSpeed,Planetarium.GetUniversalTime(),TimeWarp.fixedDeltaTime);
            SelectedWaypoint=Navigation.Active;
            if(Navigation.Complete){Stop("Route complete");return;}
            // Without a demand the previous roll target stays, and the SAS session sees the last
            // written command.
            if(Navigation.HasDemand)CommandedBank=Adapter.WriteBank(Navigation.TurnDemand);
            SasSession.Update(Adapter.ActualBank,Adapter.LastEffectiveBankCommand,TimeWarp.fixedDeltaTime);
            Status=SasSession.Status;
            // NextDiagnostic starts at zero, so the first step logs. After that telemetry comes
            // every 5 s of real time, and its failures are logged as warnings without stopping
            // navigation.
            if(UnityEngine.Time.realtimeSinceStartup>=NextDiagnostic){
                NextDiagnostic=UnityEngine.Time.realtimeSinceStartup+5f;
                try{
                    UnityEngine.Debug.Log(String.Format("Waypoint Navigator telemetry: vessel={0} name={1} wp={2} xte={3} lateralVelocity={4} desiredLateral={5} turnDemand={6} {7}",VesselId,Vessel.vesselName,Navigation.Active,Navigation.CrossTrack,Navigation.CrossTrackVelocity,Navigation.DesiredCrossTrackVelocity,Navigation.TurnDemand,Adapter.Diagnostic()));
                }
                catch(Exception e){UnityEngine.Debug.LogWarning("Waypoint Navigator telemetry "+VesselId+": "+e.Message);}
            }
        }
        public void Stop(string reason)
        {
            // Engaged is cleared first, so a failing cleanup still leaves the session stopped. The
            // vessel-valid flag keeps End from writing SAS on a vessel that is gone.
            Engaged=false;Status=reason;
            try{SasSession.End(restore=>{if(Adapter!=null)Adapter.Release(restore);},Vessel!=null&&Vessel.id==VesselId&&FlightGlobals.Vessels.Contains(Vessel));}
            finally{Adapter=null;}
        }
        /// <summary>
        /// Builds new Plan and Waypoint objects, each with its own flag entries.
        /// </summary>
        private static Plan Snapshot(Plan source)
        {
            var p=new Plan{Name=source.Name,Planet=source.Planet,Description=source.Description};
            foreach(var wp in source.Points){var c=new Waypoint{Name=wp.Name,Position=wp.Position,Altitude=wp.Altitude};foreach(var f in wp.Flags)c.Flags.Add(f.Key,f.Value);p.Points.Add(c);}
            return p;
        }
    }
}
