/*
 * Keeps one NavSession per vessel id, plus a per-vessel plan selection that outlives the session.
 * Run steps or checks every session and stops any that disengage or throw. Stop always drops the
 * entry and stores the reason in the vessel's selection; when the file and plan still match, it
 * also stores the waypoint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaypointNavigator {
    public sealed class VesselPlanSelection {
        public string FileName = "FlightPlans.cfg";
        public List<Plan> Plans = new List<Plan>();
        public int PlanIndex = -1;
        public int WaypointIndex;
        public string Status = "";
    }

    public sealed class NavSessionRegistry {
        private readonly Dictionary<Guid, NavSession> sessions = new Dictionary<Guid, NavSession>();
        public readonly Dictionary<Guid, VesselPlanSelection> Selections = new Dictionary<Guid, VesselPlanSelection>();
        public Action<string> Log = message => {};
        /// <summary>
        /// Logging failures are swallowed, so Report can run inside Stop's finally block without
        /// masking cleanup.
        /// </summary>
        private void Report(string message) { try { Log(message); } catch {} }
        public int Count { get { return sessions.Count; } }
        public VesselPlanSelection Selection(Guid id) {
            VesselPlanSelection selection;
            if (!Selections.TryGetValue(id, out selection)) {
                selection = new VesselPlanSelection();
                Selections.Add(id, selection);
            }
            return selection;
        }
        public NavSession Find(Vessel vessel) {
            if (vessel == null) return null;
            NavSession session;
            if (!sessions.TryGetValue(vessel.id, out session)) return null;
            // A session whose stored Vessel is a different object with the same id is stopped and
            // treated as absent.
            if (!ReferenceEquals(session.Vessel, vessel)) { Stop(session.VesselId, "Stale vessel reference"); return null; }
            return session;
        }
        public NavSession Start(Vessel vessel, Plan plan, string file, int waypoint, Func<Vessel, bool> conflict) {
            if (vessel == null) throw new InvalidOperationException("No vessel");
            if (sessions.ContainsKey(vessel.id)) throw new InvalidOperationException("Vessel already navigating");
            var s = new NavSession(vessel, conflict);
            // The callback passed in reports whether any already registered session's adapter uses
            // the given controller.
            s.Start(plan, file, waypoint, controller => {
                foreach (var other in sessions.Values) if (other.Adapter.Controller == controller) return true;
                return false;
            });
            sessions.Add(s.VesselId, s);
            return s;
        }
        public void Stop(Guid id, string reason) {
            NavSession s;
            if (!sessions.TryGetValue(id, out s)) return;
            try { s.Stop(reason); }
            catch (Exception e) { Report("Waypoint Navigator cleanup " + id + ": " + e); }
            finally {
                // Removal happens in finally, so a failing session Stop still frees the vessel for
                // a new Start.
                sessions.Remove(id);
                var selected = Selection(id);
                // The position is kept only when the selected file and plan name still match, and
                // it is clamped to the plan: SelectedWaypoint 7 on a 5-point plan stores 4.
                if (selected.FileName == s.PlanFileName && selected.PlanIndex >= 0 && selected.PlanIndex < selected.Plans.Count) {
                    var plan = selected.Plans[selected.PlanIndex];
                    if (plan.Name == s.Plan.Name) selected.WaypointIndex = Math.Max(0, Math.Min(s.SelectedWaypoint, plan.Points.Count - 1));
                }
                selected.Status = reason;
                Report("Waypoint Navigator stopped " + id + " name=" + s.VesselName + ": " + reason);
            }
        }
        public void Run(bool physics) {
            // Iterates over a copy because Stop removes entries from the dictionary during the
            // loop; an exception in one session stops only that session.
            foreach (var s in new List<NavSession>(sessions.Values)) {
                try { if (physics) s.Step(); else s.Check(); if (!s.Engaged) Stop(s.VesselId, s.Status); }
                catch (Exception e) { Stop(s.VesselId, e.GetBaseException().Message); }
            }
        }
        public void StopAll(string reason) { foreach (var s in new List<NavSession>(sessions.Values)) Stop(s.VesselId, reason); }
    }
}
