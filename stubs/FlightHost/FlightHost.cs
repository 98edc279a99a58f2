// The example host: a console program doing Kerbal Space Program's part for the add-on, which the
// game can't do here. It builds a flight scene with two aircraft, creates the add-on's
// [KSPAddon(Flight)] classes, sends their Unity messages frame by frame, flies the aircraft, and
// takes typed commands: click CAPTION, key F8, fly SECONDS, switch, sas, kramax, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Kramax;
using MuMech;
using UnityEngine;
using WaypointNavigator;

namespace FlightHost {
    public sealed class Aircraft {
        public Vessel Vessel;
        public MechJebCore Core;
    }

    public sealed class Host {
        const double Gravity = 9.81;
        public readonly List<Aircraft> Aircraft = new List<Aircraft>();
        readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();
        readonly Dictionary<Vessel, KramaxAutoPilot> kramax = new Dictionary<Vessel, KramaxAutoPilot>();
        bool left;

        public static void Main(string[] args) {
            var host = new Host(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            string line;
            while (!host.left && (line = Console.ReadLine()) != null) host.Execute(line);
            host.Leave();
        }

        /// <summary>
        /// Enters flight with ROOT as the game's root folder.
        /// </summary>
        public Host(string root) {
            KSPUtil.ApplicationRootPath = root;
            HighLogic.LoadedSceneIsFlight = true;
            Planetarium.UniversalTime = 0;
            FlightGlobals.Vessels.Clear();
            var kerbin = new CelestialBody { bodyName = "Kerbin", Radius = 600000 };
            Aircraft.Add(Build("Aircraft 1", kerbin, -0.097, -74.56));
            Aircraft.Add(Build("Aircraft 2", kerbin, -0.067, -74.56));
            FlightGlobals.ActiveVessel = Aircraft[0].Vessel;
            FlightGlobals.ship_heading = 90;
            foreach (var type in typeof(NavigatorWindow).Assembly.GetTypes()) {
                var addon = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon));
                if (addon != null && addon.startup == KSPAddon.Startup.Flight) addons.Add((MonoBehaviour)Activator.CreateInstance(type));
            }
            // Unity would raise Awake and OnEnable on each behaviour before Start, but the host
            // sends only Start.
            Send("Start");
            Frame();
            Print();
        }

        Aircraft Build(string name, CelestialBody body, double lat, double lon) {
            var core = new MechJebCore();
            core.Airplane.Enabled = true;
            core.Airplane.HeadingTarget = core.VesselState.currentHeading = 90;
            core.Airplane.EnableHeadingHold();
            var vessel = new Vessel { vesselName = name, mainBody = body, latitude = lat, longitude = lon, srfSpeed = 150 };
            for (int i = 0; i < 3; i++) vessel.parts.Add(new Part());
            vessel.parts[0].Modules.Add(core);
            vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            FlightGlobals.Vessels.Add(vessel);
            return new Aircraft { Vessel = vessel, Core = core };
        }

        void Send(string message) { foreach (var addon in addons) addon.SendMessage(message); }

        Aircraft Active { get { return Aircraft.Find(a => a.Vessel == FlightGlobals.ActiveVessel); } }

        /// <summary>
        /// One frame: physics, the autopilots and the aircraft's motion, then Update and OnGUI. A
        /// pressed button acts in the first OnGUI; the second one draws the result.
        /// </summary>
        void Frame() {
            // Unity raises OnGUI at least twice every frame, once for layout and once for repaint.
            // The host sends it once, and adds a second pass only after a click.
            double dt = TimeWarp.fixedDeltaTime;
            Send("FixedUpdate");
            foreach (var a in Aircraft) {
                a.Core.Airplane.Drive(dt);
                Move(a, dt);
            }
            Planetarium.UniversalTime += dt;
            Send("Update");
            Input.Down = null;
            string pressed = GUILayout.Pressed;
            GUILayout.Drawn.Clear();
            Send("OnGUI");
            if (pressed == null) return;
            if (GUILayout.Pressed != null) Console.WriteLine("No button \"" + pressed + "\"");
            GUILayout.Pressed = null;
            GUILayout.Drawn.Clear();
            Send("OnGUI");
        }

        /// <summary>
        /// Turns at g*tan(bank)/speed and moves along the heading on the sphere.
        /// </summary>
        static void Move(Aircraft a, double dt) {
            var v = a.Vessel;
            var state = a.Core.VesselState;
            double bank = -state.currentRoll * Math.PI / 180;
            double heading = state.currentHeading + Gravity * Math.Tan(bank) / v.srfSpeed * dt * 180 / Math.PI;
            state.currentHeading = (heading % 360 + 360) % 360;
            double course = state.currentHeading * Math.PI / 180, d = v.srfSpeed * dt / v.mainBody.Radius;
            double lat = v.latitude * Math.PI / 180, lon = v.longitude * Math.PI / 180;
            double lat2 = Math.Asin(Math.Sin(lat) * Math.Cos(d) + Math.Cos(lat) * Math.Sin(d) * Math.Cos(course));
            lon += Math.Atan2(Math.Sin(course) * Math.Sin(d) * Math.Cos(lat), Math.Cos(d) - Math.Sin(lat) * Math.Sin(lat2));
            v.latitude = lat2 * 180 / Math.PI;
            v.longitude = lon * 180 / Math.PI;
            if (v == FlightGlobals.ActiveVessel) FlightGlobals.ship_heading = (float)state.currentHeading;
        }

        /// <summary>
        /// Runs one command, then prints the window as last drawn.
        /// </summary>
        public void Execute(string line) {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0]) {
                case "click": GUILayout.Pressed = argument; Frame(); break;
                case "key": Input.Down = (KeyCode)Enum.Parse(typeof(KeyCode), argument); Frame(); break;
                case "fly":
                    int frames = (int)Math.Round(double.Parse(argument, CultureInfo.InvariantCulture) / TimeWarp.fixedDeltaTime);
                    for (int i = 0; i < frames; i++) Frame();
                    break;
                case "switch":
                    FlightGlobals.ActiveVessel = Aircraft[(Aircraft.IndexOf(Active) + 1) % Aircraft.Count].Vessel;
                    FlightGlobals.ship_heading = (float)Active.Core.VesselState.currentHeading;
                    Frame();
                    break;
                case "sas":
                    var groups = FlightGlobals.ActiveVessel.ActionGroups;
                    groups.SetGroup(KSPActionGroup.SAS, !groups[KSPActionGroup.SAS]);
                    Frame();
                    break;
                case "kramax":
                    KramaxAutoPilot autopilot;
                    if (!kramax.TryGetValue(FlightGlobals.ActiveVessel, out autopilot)) {
                        autopilot = kramax[FlightGlobals.ActiveVessel] = new KramaxAutoPilot();
                        autopilot.mainPilot.vessel = FlightGlobals.ActiveVessel;
                    }
                    autopilot.mainPilot.HrztActive = !autopilot.mainPilot.HrztActive;
                    Frame();
                    break;
                case "quit": Leave(); return;
                default: Console.WriteLine("Unknown command: " + line); return;
            }
            Print();
        }

        void Print() {
            Console.WriteLine(GUILayout.Drawn.Count == 0 ? "(window hidden)" : "=== " + string.Join("\n", GUILayout.Drawn));
        }

        /// <summary>
        /// Leaves flight: the add-on is disabled and destroyed.
        /// </summary>
        public void Leave() {
            if (left) return;
            left = true;
            // In Unity, Destroy itself raises OnDisable and OnDestroy on a component, but the host
            // sends both messages explicitly first.
            Send("OnDisable");
            Send("OnDestroy");
            foreach (var addon in addons) UnityEngine.Object.Destroy(addon);
            foreach (var autopilot in kramax.Values) UnityEngine.Object.Destroy(autopilot);
            HighLogic.LoadedSceneIsFlight = false;
        }
    }
}
