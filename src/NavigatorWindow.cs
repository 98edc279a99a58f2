/*
 * Draws a per-vessel navigator window and drives every NavSession. Update polls all sessions
 * outside physics and then follows the active vessel, FixedUpdate steps them in physics, and
 * disabling or destroying the window stops them all. The plan, waypoint and status properties read
 * and write the VesselPlanSelection that the registry keeps per vessel, so switching vessels
 * restores each vessel's file, plan and target. The displayed status comes from that vessel's
 * session whenever one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WaypointNavigator {
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class NavigatorWindow : MonoBehaviour {
        Rect window = new Rect(220, 80, 413, 338);
        Vector2 contentScroll;
        GUIStyle wrappedLabel, wrappedButton;
        List<Plan> plans { get { return selection.Plans; } set { selection.Plans=value; } }
        Plan selected { get { return selection.PlanIndex<0||selection.PlanIndex>=plans.Count?null:plans[selection.PlanIndex]; }
            set { selection.PlanIndex=plans.IndexOf(value); } }
        int selectedWaypoint { get { return selection.WaypointIndex; } set { selection.WaypointIndex=value; } }
        string status { get { var s=registry.Find(uiVessel); return s==null?selection.Status:s.Status; }
            set { selection.Status=value; } }
        string fileName = "FlightPlans.cfg", folder;
        string[] files = new string[0];
        readonly NavSessionRegistry registry = new NavSessionRegistry();
        /// <summary>
        /// Used while the UI vessel has no session, so nav is never null. It is never started, so
        /// only its Plan, Active and StoredTotal are read.
        /// </summary>
        readonly Navigation emptyNav = new Navigation();
        VesselPlanSelection selection = new VesselPlanSelection();
        Vessel uiVessel;
        bool selector, show = true;
        NavSession current { get { return registry.Find(uiVessel); } }
        bool engaged { get { return current!=null && current.Engaged; } }
        Navigation nav { get { return current==null?emptyNav:current.Navigation; } }
        MechJebAdapter adapter { get { return current==null?null:current.Adapter; } }
        Vessel vessel { get { return uiVessel; } }
        double commandedBank { get { return current==null?0.0:current.CommandedBank; } }
        /// <summary>
        /// Runs every frame but acts only when the active vessel changes. It swaps in that vessel's
        /// stored selection, or a throwaway one when there is no vessel, and loads the file if the
        /// selection has no plans yet.
        /// </summary>
        void SyncVessel() {
            Vessel active=FlightGlobals.ActiveVessel;if(uiVessel==active)return;
            uiVessel=active;
            selection=active==null?new VesselPlanSelection():registry.Selection(active.id);
            fileName=selection.FileName;emptyNav.Plan=null;
            selector=false;if(active!=null&&plans.Count==0)LoadFile(fileName);
        }
        void Start() {
            folder=Path.Combine(KSPUtil.ApplicationRootPath,"GameData/MechJebWaypointNavigator");
            registry.Log=message=>UnityEngine.Debug.LogWarning(message);
            SyncVessel();Refresh();
        }
        void Refresh() {
            try {
                // Lists .cfg files case-insensitively, sorted by name, then reloads the current
                // file if it still exists, or the first file otherwise.
                var found=new List<string>();if(Directory.Exists(folder)) foreach(var f in Directory.GetFiles(folder)) if(string.Equals(Path.GetExtension(f),".cfg",StringComparison.OrdinalIgnoreCase)) found.Add(Path.GetFileName(f));
                found.Sort(StringComparer.OrdinalIgnoreCase);files=found.ToArray();
                if(files.Length==0){plans.Clear();selected=null;status="No CFG files in navigator folder";return;}
                if(Array.IndexOf(files,fileName)<0)fileName=files[0];LoadFile(fileName);
            } catch(Exception e){status="Cannot read CFG folder; see KSP log";UnityEngine.Debug.LogWarning("Waypoint Navigator: "+e);}
        }
        void LoadFile(string name) {
            // The plan name and waypoint survive only a reload of the same file. Reloading with
            // plan X at waypoint 3 reselects X and clamps 3 into its range, while another file
            // starts at its first plan and waypoint 0.
            bool sameFile=selection.FileName==name;
            string selectedName=sameFile&&selected!=null?selected.Name:null;
            int waypointIndex=sameFile?selectedWaypoint:0;
            fileName=name;selection.FileName=name;
            // Cleared before loading, so a failed load leaves an empty list rather than the old
            // plans.
            plans.Clear();selected=null;selectedWaypoint=0;
            try {
                string warning;plans=FlightPlans.Load(Path.Combine(folder,fileName),out warning);
                selected=plans.Count>0?plans[0]:null;
                if(selectedName!=null) foreach(var plan in plans) if(plan.Name==selectedName){selected=plan;break;}
                if(selected!=null)selectedWaypoint=Math.Max(0,Math.Min(waypointIndex,selected.Points.Count-1));
                status=warning.Length>0?warning:plans.Count+" plans loaded";
            } catch(Exception e){status="Cannot load "+fileName+"; see KSP log";UnityEngine.Debug.LogWarning("Waypoint Navigator: "+e);}
        }
        /// <summary>
        /// Reports a conflict for any loaded assembly whose name contains Kramax when its
        /// KramaxAutoPilot type or mainPilot field cannot be found. It also reports one when a
        /// pilot bound to this vessel, or to no readable vessel, has any of the three active flags
        /// set or missing. Pilots bound to another vessel and null pilots are skipped.
        /// </summary>
        bool Conflict(Vessel v) {
            foreach(var a in AppDomain.CurrentDomain.GetAssemblies())
                if(a.GetName().Name.IndexOf("Kramax",StringComparison.OrdinalIgnoreCase)>=0){
                    Type t=a.GetType("Kramax.KramaxAutoPilot");if(t==null)return true;
                    FieldInfo fi=t.GetField("mainPilot",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(fi==null)return true;
                    foreach(var obj in UnityEngine.Object.FindObjectsOfType(t)){
                        object pilot=fi.GetValue(obj);if(pilot==null)continue;
                        FieldInfo vesselField=pilot.GetType().GetField("vessel",BindingFlags.Instance|BindingFlags.Public);
                        if(vesselField!=null&&vesselField.FieldType==typeof(Vessel)){
                            Vessel other=vesselField.GetValue(pilot) as Vessel;if(other!=null&&other!=v)continue;
                        }
                        foreach(var name in new[]{"HrztActive","VertActive","ThrtActive"}){
                            FieldInfo f=pilot.GetType().GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                            if(f==null||(bool)f.GetValue(pilot))return true;
                        }
                    }
                }
            return false;
        }
        void Engage(bool restart=false) {
            if(uiVessel==null){status="No active vessel";return;}
            try {
                // Restart keeps the running session and moves it to the selected waypoint;
                // otherwise a new session is registered. Any failure stops the vessel's session
                // and shows the base message.
                if(restart)current.RestartToWaypoint(selectedWaypoint);
                else registry.Start(uiVessel,selected,fileName,selectedWaypoint,Conflict);
            } catch(Exception e){StopNav(e.GetBaseException().Message);}
        }
        void StopNav(string reason) {
            if(uiVessel!=null)registry.Stop(uiVessel.id,reason);
            status=reason;
        }
        void Update(){
            if(Input.GetKeyDown(KeyCode.F8))show=!show;
            registry.Run(false);SyncVessel();
        }
        void FixedUpdate(){registry.Run(true);}
        void OnDisable(){registry.StopAll("Navigator disabled");}
        void OnDestroy(){registry.StopAll("Left flight");}
        void OnGUI() {
            SyncVessel();
            if(!show)return;
            // Styles are built on the first draw because they copy GUI.skin, which is read here
            // inside OnGUI.
            if(wrappedLabel==null){
                wrappedLabel=new GUIStyle(GUI.skin.label){wordWrap=true};
                wrappedButton=new GUIStyle(GUI.skin.button){wordWrap=true};
            }
            window.width=413f;window.height=338f;
            window=GUILayout.Window(GetInstanceID(),window,Draw,"Waypoint Navigator (Press F8 to hide/show)",GUILayout.Width(413),GUILayout.Height(338));
            // Size is reset each frame. x keeps the whole width on screen, and y stops 40 pixels
            // above the bottom (at most 1040 on a 1080-pixel screen), so the title bar stays
            // reachable.
            window.x=Mathf.Clamp(window.x,0f,Mathf.Max(0f,Screen.width-window.width));
            window.y=Mathf.Clamp(window.y,0f,Mathf.Max(0,Screen.height-40));
        }
        void ChooseWaypoint(int index) {
            selectedWaypoint=index;
            // While engaged, choosing a waypoint restarts the running session there. Otherwise it
            // only records the target and clears nav.Plan, so no leg is shown as followed.
            if(engaged){Engage(true);return;}
            nav.Plan=null;status="Target selected: "+selected.Points[index].Name;
        }
        void Divider(){GUILayout.Box("", GUILayout.Width(363), GUILayout.Height(1));}
        void Label(string text){GUILayout.Label(text,wrappedLabel,GUILayout.Width(363));}
        void Draw(int id) {
            GUILayout.BeginHorizontal();
            if(GUILayout.Button(engaged?"NAV off":"NAV on")){if(engaged)StopNav("Disengaged");else Engage();}
            if(GUILayout.Button("Plans")) selector=!selector;
            GUILayout.EndHorizontal();
            contentScroll=GUILayout.BeginScrollView(contentScroll,GUILayout.Width(393),GUILayout.Height(278));
            Label("Active NAV sessions: "+registry.Count);
            Label(status);
            Label(current!=null?"Plan: "+current.Plan.Name:selected==null?"No plan":"Plan: "+selected.Name);
            Divider();
            if(selector){
                if(GUILayout.Button("Refresh CFG files",GUILayout.Width(363)))Refresh();
                Divider();Label("CFG files");
                foreach(var f in files){if(GUILayout.Button((f==fileName?"> ":"")+f,wrappedButton,GUILayout.Width(363)))LoadFile(f);}
                Divider();Label("Flight plans in "+fileName);
                // Picking a plan stops this vessel's session first, then selects the plan at
                // waypoint 0 and closes the list.
                foreach(var plan in plans){if(GUILayout.Button((plan==selected?"> ":"")+plan.Name,wrappedButton,GUILayout.Width(363))){StopNav("Plan selected");selected=plan;selectedWaypoint=0;selector=false;}}
                Divider();
            }
            Plan displayed=current==null?selected:current.Plan;
            if(displayed!=null && displayed.Points.Count>0){
                Vessel active=FlightGlobals.ActiveVessel;
                double radius=active!=null?active.mainBody.Radius:0.0;
                // Live figures are shown only when nav is following this exact plan for the UI
                // vessel, and that vessel is also the active one.
                bool followingActive=nav.Plan==displayed && active!=null && active==vessel;
                // Otherwise the stored waypoint is clamped: 9 on a 5-point plan shows point 5.
                int selectedIndex=followingActive?nav.Active:Math.Max(0,Math.Min(selectedWaypoint,displayed.Points.Count-1));
                Label("Active: "+(selectedIndex+1)+". "+displayed.Points[selectedIndex].Name);
                // The "+0;-0;0" format prints signed whole degrees, so 12.6 shows +13 and zero
                // shows 0.
                string targetBank=followingActive&&engaged?commandedBank.ToString("+0;-0;0")+"°":"—";
                string heading=active!=null?FlightGlobals.ship_heading.ToString("F0")+"°":"—";
                string waypointHeading="—";
                // A bearing is shown only for a plan on the vessel's current body, and only when
                // the target is more than 0.01 away.
                if(active!=null && displayed.Planet==active.mainBody.bodyName){
                    Geo target=displayed.Points[selectedIndex].Position;Geo position=new Geo(active.latitude,active.longitude);
                    if(Sphere.Distance(position,target,radius)>0.01)waypointHeading=Sphere.Bearing(position,target).ToString("F0")+"°";
                }
                string actualBank="—",maxBank="—";
                try{
                    // Reuses the session's adapter for the UI vessel and otherwise asks
                    // MechJebAdapter.Find; any exception leaves the bank fields as dashes.
                    MechJebAdapter adapter=active!=null?(active==vessel&&this.adapter!=null?this.adapter:MechJebAdapter.Find(active)):null;
                    if(adapter!=null){
                        maxBank="±"+adapter.EffectiveBankLimit.ToString("F0")+"° "+adapter.BankLimitSource;
                        double act=adapter.ActualBank;
                        if(!double.IsNaN(act)&&!double.IsInfinity(act))actualBank=act.ToString("+0;-0;0")+"°";
                    }
                }catch{}
                Label("WP direction: "+waypointHeading+" | Current Hdg: "+heading);
                Label("Target bank: "+targetBank+" | Current bank: "+actualBank+" | Limit: "+maxBank);
                if(followingActive){
                    double cross,remaining;
                    nav.ReadFlightData(new Geo(active.latitude,active.longitude),out cross,out remaining);
                    // Rounded before choosing a side, so -0.4 prints 0 with no side label.
                    double crossRounded=Math.Round(cross);
                    string dir=crossRounded>0.0?" (right)":crossRounded<0.0?" (left)":"";
                    Label("Course deviation: "+crossRounded.ToString("+0;-0;0")+" m"+dir);
                    Divider();
                    Label("WP "+(selectedIndex+1)+" remaining: "+(remaining/1000.0).ToString("F1")+" km");
                    Label("Route progress: "+(nav.Progress/1000.0).ToString("F0")+" / "+(nav.Total/1000.0).ToString("F0")+" km");
                } else {
                    Label("Course deviation: —");
                    Divider();
                    Label("WP "+(selectedIndex+1)+" remaining: —");
                    // Without live data, progress is 0 of the plan's length, measured with the
                    // current body's radius.
                    Label("Route progress: 0 / "+(nav.StoredTotal(displayed,radius)/1000.0).ToString("F0")+" km");
                }
                for(int i=0;i<displayed.Points.Count;i++){Waypoint wp=displayed.Points[i];
                    // "> " marks the waypoint nav is flying and "• " marks the stored selection;
                    // the two can differ while a session runs.
                    if(GUILayout.Button((nav.Plan==displayed&&nav.Active==i?"> ":"")+(i==selectedWaypoint?"• ":"")+(i+1)+". "+wp.Name+" | "+wp.Altitude.ToString("F0")+" m",wrappedButton,GUILayout.Width(363)))ChooseWaypoint(i);
                }
                if(!string.IsNullOrEmpty(displayed.Description))Label(displayed.Description);
            }
            Label("Altitude: display only.");
            GUILayout.EndScrollView();
            GUI.DragWindow(new Rect(0,0,10000,24));
        }
    }
}
