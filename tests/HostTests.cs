/*
 * Drives the example host through typed commands and reads the printed window text to test the
 * navigator add-on end to end. The tests cover hiding with F8, the plans selector and its load
 * reports, choosing plans and target waypoints, and the reasons NAV on is refused. They also cover
 * flying a route to completion, SAS handling, the guards that stop NAV, per-aircraft sessions,
 * shutdown, telemetry logging and Kramax conflicts. Helpers build a temporary game root, capture
 * console output and cut out the window printed last, since every command prints the window as
 * last drawn.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FlightHost;
using Xunit;

// The host and the KSP stand-in keep the scene in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HostTests {
    /// <summary>
    /// Climbs from the test binaries' folder until one holding GameData appears. Tests without
    /// their own root therefore read the shipped plans, among them KSC Coast Tour and Island
    /// Approach 09.
    /// </summary>
    static string RepoRoot() {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "GameData"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>
    /// A game root whose navigator folder holds the given files, name and text in turn.
    /// </summary>
    static string Root(params string[] files) {
        // A fresh GUID folder per call keeps tests from reading each other's plan files.
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string folder = Path.Combine(root, "GameData", "MechJebWaypointNavigator");
        Directory.CreateDirectory(folder);
        // Arguments come in name and text pairs, so Root("a.cfg", "x") writes one file named a.cfg
        // that holds x.
        for (int i = 0; i < files.Length; i += 2) File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
        return root;
    }

    static string Capture(Action action) {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // Console.Out is put back in finally, so a failing action still leaves later output going
        // to the real console.
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    static Host Enter(string root = null) {
        Host host = null;
        // The constructor prints the opening window. It is captured and dropped, so each test sees
        // only what its own commands print.
        Capture(() => host = new Host(root ?? RepoRoot()));
        return host;
    }

    /// <summary>
    /// Runs the commands; returns all they printed.
    /// </summary>
    static string Run(Host host, params string[] commands) { return Capture(() => { foreach (var c in commands) host.Execute(c); }); }

    /// <summary>
    /// Runs the commands; returns the window printed last.
    /// </summary>
    static string Window(Host host, params string[] commands) {
        string output = Run(host, commands);
        // Every print either starts with "=== " or is "(window hidden)", so the later of the two
        // last positions is where the final print begins. For example, output ending in "===
        // A\n(window hidden)\n" gives "(window hidden)\n", which is why the F8 test trims the
        // result.
        int last = Math.Max(output.LastIndexOf("=== "), output.LastIndexOf("(window hidden)"));
        return output.Substring(last);
    }

    /// <summary>
    /// One waypoint on Kerbin just east of the aircraft, which start at longitude -74.56.
    /// </summary>
    const string Hop = "WayPoint\n{\nname = A\nlat = 0\nlon = -74\nalt = 500\n}\n";

    const string Title = "=== Waypoint Navigator (Press F8 to hide/show)";

    /// <summary>
    /// An empty waypoints string gives a plan with no points, which the loader reports as Empty
    /// plan.
    /// </summary>
    static string Plan(string name, string planet, string waypoints) {
        return "FlightPlan\n{\nname = " + name + "\nplanet = " + planet + "\nWayPoints\n{\n" + waypoints + "}\n}\n";
    }

    [Fact]
    public void F8HidesAndShowsTheWindowWhileNavGoesOn() {
        var host = Enter();
        // Without a root, the shipped plans load with the first one selected, so NAV on engages at
        // once.
        Assert.StartsWith(Title, Window(host, "click NAV on"));
        // F8 reaches the add-on as a key press in the next frame. After hiding, the second flown
        // still has roll hold on, so hiding stops drawing but not steering.
        Assert.Equal("(window hidden)", Window(host, "key F8", "fly 1").Trim());
        Assert.True(host.Aircraft[0].Core.Airplane.RollHoldEnabled);
        string shown = Window(host, "key F8");
        Assert.StartsWith(Title, shown);
        // The session counter shows NAV survived the hide and the show.
        Assert.Contains("Active NAV sessions: 1", shown);
    }

    [Fact]
    public void ThePlansSelectorListsCfgFilesAndReportsEachLoad() {
        // The root holds two .cfg files with different letter case, one file whose brace never
        // closes, and a .txt file that must not be listed.
        string root = Root("FlightPlans.cfg", Plan("Hop", "Kerbin", Hop),
            "extra.CFG", Plan("Bad", "Kerbin", "") + Plan("Good", "Kerbin", Hop),
            "broken.cfg", "FlightPlan\n{\n", "notes.txt", "");
        var host = Enter(root);
        string window = Window(host, "click Plans");
        // At first only FlightPlans.cfg is loaded, and it holds one plan.
        Assert.Contains("1 plans loaded", window);
        // Files are listed in case-insensitive name order without the .txt file, and > marks the
        // file in use.
        Assert.Contains("[broken.cfg]\n[extra.CFG]\n[> FlightPlans.cfg]\n\nFlight plans in FlightPlans.cfg", window);
        // Choosing the unbalanced file gives a report that it could not be loaded.
        Assert.Contains("Cannot load broken.cfg; see KSP log", Window(host, "click broken.cfg"));
        // In extra.CFG the empty Bad plan is skipped with its reason, while Good still loads.
        Assert.Contains("Skipped Bad: Empty plan\n", Window(host, "click extra.CFG"));
        // With every file deleted, refreshing the list reports that none are left.
        foreach (var file in Directory.GetFiles(Path.Combine(root, "GameData", "MechJebWaypointNavigator"))) File.Delete(file);
        Assert.Contains("No CFG files in navigator folder", Window(host, "click Refresh CFG files"));
    }

    [Fact]
    public void AChosenPlanShowsItsRouteAndAWaypointBecomesTheTarget() {
        var host = Enter();
        // Plans opens the selector, and the second click picks a plan by its caption.
        string window = Window(host, "click Plans", "click Island Approach 09");
        Assert.Contains("Plan: Island Approach 09", window);
        // The bullet marks the target, which is at first the first waypoint. Each entry shows the
        // number, name and target altitude, and the plan's description follows the list.
        Assert.Contains("[• 1. Coast | 1500 m]\n[2. IAF | 1200 m]\n[3. FAF | 600 m]\n[4. RW09 | 70 m]\nDown the coast", window);
        Assert.Contains("Route progress: 0 / 21 km", window);
        // Clicking a waypoint's caption makes it the target even before NAV is on.
        Assert.Contains("Target selected: FAF", Window(host, "click 3. FAF | 600 m"));
        // NAV on starts from the chosen target, and > marks the leg being flown.
        Assert.Contains("[> • 3. FAF | 600 m]", Window(host, "click NAV on"));
        // While NAV runs, clicking another waypoint moves the active leg to that waypoint.
        Assert.Contains("[> • 4. RW09 | 70 m]", Window(host, "click 4. RW09 | 70 m"));
        window = Window(host, "click Plans", "click KSC Coast Tour");
        // Choosing another plan ends the running session first.
        Assert.Contains("Active NAV sessions: 0\nPlan selected\nPlan: KSC Coast Tour", window);
    }

    [Fact]
    public void NavOnIsRefusedWithItsReason() {
        // The file's first plan is on the Mun, so it is selected by default while both aircraft
        // are on Kerbin.
        var host = Enter(Root("FlightPlans.cfg", Plan("Mun Hop", "Mun", Hop) + Plan("Hop", "Kerbin", Hop), "empty.cfg", ""));
        var first = host.Aircraft[0];
        Assert.Contains("Wrong celestial body", Window(host, "click NAV on"));
        Run(host, "click Plans", "click Hop");
        // Each refusal is caused by breaking one condition, which is put right before the next one
        // is tried.
        first.Core.Airplane.Enabled = false;
        Assert.Contains("Enable MechJeb Aircraft Autopilot first", Window(host, "click NAV on"));
        first.Core.Airplane.Enabled = true;
        // Emptying the only module list leaves the vessel with no MechJeb core.
        first.Vessel.parts[0].Modules.Clear();
        Assert.Contains("No compatible MechJeb aircraft controller on this vessel", Window(host, "click NAV on"));
        first.Vessel.parts[0].Modules.Add(first.Core);
        // The second aircraft gets the first one's core ahead of its own. Once the first aircraft
        // has NAV on, the second finds that core already taken.
        host.Aircraft[1].Vessel.parts[0].Modules.Insert(0, first.Core);
        string window = Window(host, "click NAV on", "switch", "click Plans", "click Hop", "click NAV on");
        Assert.Contains("MechJeb controller already owned by another vessel", window);
        // empty.cfg holds no plans, so no plan with waypoints is selected.
        Assert.Contains("Select a nonempty plan", Window(host, "click Plans", "click empty.cfg", "click NAV on"));
    }

    [Fact]
    public void NavFliesTheShippedPlanWithinTheBankLimitToRouteComplete() {
        var host = Enter();
        var autopilot = host.Aircraft[0].Core.Airplane;
        // A bank angle of 20 narrows the limit below the 30 shown by default.
        autopilot.BankAngle = 20;
        Run(host, "click NAV on");
        // NAV steers through roll hold and takes heading hold away from MechJeb.
        Assert.False(autopilot.HeadingHoldEnabled);
        Assert.True(autopilot.RollHoldEnabled);
        double widest = 0;
        // Sixty one-second steps sample the roll target. The widest sample must reach the limit
        // but never pass it.
        for (int i = 0; i < 60; i++) { Run(host, "fly 1"); widest = Math.Max(widest, Math.Abs(autopilot.RollTarget)); }
        Assert.Equal(20.0, widest);
        // Another 600 seconds fly the shipped route to its end.
        string window = Window(host, "fly 600");
        Assert.Contains("Active NAV sessions: 0\nRoute complete", window);
        Assert.True(autopilot.HeadingHoldEnabled);
        // Heading hold comes back targeting the heading the aircraft ended on, compared to whole
        // degrees.
        Assert.Equal(host.Aircraft[0].Core.VesselState.currentHeading, autopilot.HeadingTarget, 0);
    }

    [Fact]
    public void TheWindowReadsOutTheLegBeingFlown() {
        var host = Enter();
        // Thirty seconds into the shipped route the aircraft is still turning at the full 30°
        // limit.
        string window = Window(host, "click NAV on", "fly 30");
        // A negative course deviation reads as left of track, and the shipped route is 15 km long.
        Assert.Matches(@"WP direction: \d+° \| Current Hdg: \d+°\nTarget bank: -30° \| Current bank: -\d+° \| Limit: ±30° \(MechJeb Bank\)\nCourse deviation: -\d+ m \(left\)\n\nWP 2 remaining: \d+\.\d km\nRoute progress: \d+ / 15 km", window);
    }

    [Fact]
    public void SasGoesOffInATurnAndThePilotsSasStopsNav() {
        var host = Enter();
        var sas = host.Aircraft[0].Vessel.ActionGroups;
        // SAS OFF is printed once the bank has lasted long enough within the 30 seconds flown.
        Assert.Contains("SAS OFF", Run(host, "click NAV on", "fly 30"));
        Assert.False(sas[KSPActionGroup.SAS]);
        // The sas command switches SAS back on as a pilot would, and NAV stops, naming the
        // override.
        Assert.Contains("Active NAV sessions: 0\nNAV disengaged: external SAS override", Window(host, "sas"));
        // The pilot's SAS setting of on is kept after NAV stops.
        Assert.True(sas[KSPActionGroup.SAS]);
    }

    [Fact]
    public void GuardsStopNavWithTheirMessages() {
        var host = Enter();
        var first = host.Aircraft[0];
        Run(host, "click NAV on");
        // Each guard is tripped by changing MechJeb or the vessel from outside, and NAV is turned
        // on again after each stop. 0.1 s is five frames of 0.02 s.
        first.Core.Airplane.EnableHeadingHold();
        Assert.Contains("MechJeb horizontal mode changed; NAV released", Window(host, "fly 0.1"));
        Run(host, "click NAV on");
        first.Core.running = false;
        Assert.Contains("MechJeb disabled", Window(host, "fly 0.1"));
        first.Core.running = true;
        Run(host, "click NAV on");
        first.Core.Attitude.Enabled = true;
        Assert.Contains("Disengage other MechJeb attitude control before NAV", Window(host, "fly 0.1"));
        first.Core.Attitude.Enabled = false;
        Run(host, "click NAV on");
        // Removing one of the three parts counts as a change of vessel topology.
        first.Vessel.parts.RemoveAt(2);
        Assert.Contains("Vessel topology or body changed", Window(host, "fly 0.1"));
    }

    [Fact]
    public void NavOffDisengagesAndHandsMechJebBack() {
        var host = Enter();
        // Once NAV is engaged, the button caption flips to NAV off.
        Assert.Contains("[NAV off]", Window(host, "click NAV on", "fly 2"));
        Assert.Contains("[NAV on]\n[Plans]\nActive NAV sessions: 0\nDisengaged", Window(host, "click NAV off"));
        // NAV off hands heading hold back to MechJeb.
        Assert.True(host.Aircraft[0].Core.Airplane.HeadingHoldEnabled);
    }

    [Fact]
    public void EachAircraftKeepsItsOwnPlanAndSession() {
        var host = Enter();
        // Aircraft 2's window shows the default plan and no session of its own, yet its count
        // includes Aircraft 1's session.
        string other = Window(host, "click NAV on", "switch");
        Assert.Contains("[NAV on]\n[Plans]\nActive NAV sessions: 1\n2 plans loaded\nPlan: KSC Coast Tour", other);
        Assert.Contains("Active NAV sessions: 2", Window(host, "click Plans", "click Island Approach 09", "click NAV on", "fly 5"));
        double longitude = host.Aircraft[0].Vessel.longitude;
        // Aircraft 1 kept flying east under NAV while Aircraft 2 was the active vessel.
        string first = Window(host, "fly 5", "switch");
        Assert.True(host.Aircraft[0].Vessel.longitude > longitude);
        Assert.True(host.Aircraft[0].Core.Airplane.RollHoldEnabled);
        // Back on Aircraft 1, its own plan and its engaged status are shown.
        Assert.Contains("[NAV off]\n[Plans]\nActive NAV sessions: 2\nNAV engaged — SAS stabilizing\nPlan: KSC Coast Tour", first);
        // Each aircraft keeps its own chosen plan across switches.
        Assert.Contains("Plan: Island Approach 09", Window(host, "switch"));
    }

    [Fact]
    public void LeavingFlightStopsEverySession() {
        var host = Enter();
        // quit runs Leave, which sends OnDisable and OnDestroy to the add-on. Each vessel's
        // session is then stopped with its own log line.
        string log = Run(host, "click NAV on", "switch", "click NAV on", "quit");
        Assert.Contains("name=Aircraft 1: Navigator disabled", log);
        Assert.Contains("name=Aircraft 2: Navigator disabled", log);
        Assert.True(host.Aircraft.All(a => a.Core.Airplane.HeadingHoldEnabled));
    }

    [Fact]
    public void TelemetryIsLoggedAtMostEveryFiveRealSeconds() {
        var host = Enter();
        string log = Run(host, "click NAV on", "fly 20");
        // Twenty game seconds are flown in a single command, and only one telemetry line is
        // expected from them.
        Assert.Single(Regex.Matches(log, "Waypoint Navigator telemetry: .* actualBank="));
    }

    [Fact]
    public void AKramaxModeOnThisAircraftRefusesAndStopsNavButNotOnAnother() {
        const string refused = "Disengage all Kramax modes before NAV (or incompatible Kramax API)";
        var host = Enter();
        // kramax toggles horizontal mode on the active vessel's Kramax autopilot, which is created
        // on first use. With that mode on, NAV on is refused.
        Assert.Contains(refused, Window(host, "kramax", "click NAV on"));
        // Toggling the mode off lets NAV engage.
        Assert.Contains("[NAV off]", Window(host, "kramax", "click NAV on"));
        // Turning the mode on while NAV runs stops the session with the same reason.
        Assert.Contains("Active NAV sessions: 0\n" + refused, Window(host, "kramax"));
        // Kramax goes off here and on for Aircraft 2, then NAV is engaged back on Aircraft 1 and
        // stays engaged through a frame.
        string window = Window(host, "kramax", "switch", "kramax", "switch", "click NAV on", "fly 1");
        Assert.Contains("[NAV off]\n[Plans]\nActive NAV sessions: 1", window);
        // quit runs Leave, which also destroys the Kramax autopilots the host created.
        Run(host, "quit");
    }
}
