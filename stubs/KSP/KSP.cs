// Plain stand-in for the part of Kerbal Space Program's API that the add-on uses. The game is the
// host and is not rebuilt: these hold the state that the example host (stubs/FlightHost) sets.
using System;
using System.Collections.Generic;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute {
    public enum Startup { Flight }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum KSPActionGroup { SAS }

public sealed class ActionGroupList {
    readonly HashSet<KSPActionGroup> on = new HashSet<KSPActionGroup>();
    public bool this[KSPActionGroup group] { get { return on.Contains(group); } }
    public void SetGroup(KSPActionGroup group, bool active) { if (active) on.Add(group); else on.Remove(group); }
}

public class PartModule {}

public sealed class Part { public readonly List<PartModule> Modules = new List<PartModule>(); }

public sealed class CelestialBody {
    public string bodyName;
    public double Radius;
}

public sealed class Vessel {
    public Guid id = Guid.NewGuid();
    public string vesselName;
    public CelestialBody mainBody;
    public double latitude, longitude, srfSpeed;
    public bool loaded = true, packed, LandedOrSplashed;
    public readonly List<Part> parts = new List<Part>();
    public readonly ActionGroupList ActionGroups = new ActionGroupList();
}

public static class FlightGlobals {
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static float ship_heading;
}

public static class HighLogic { public static bool LoadedSceneIsFlight; }

public static class Planetarium {
    public static double UniversalTime;
    public static double GetUniversalTime() { return UniversalTime; }
}

/// <summary>
/// In the game, fixedDeltaTime is a property that grows under physics warp. Here it is a field
/// fixed at 0.02 s, so fly 1 runs 50 frames.
/// </summary>
public static class TimeWarp { public static float fixedDeltaTime = 0.02f; }

public static class KSPUtil { public static string ApplicationRootPath = ""; }
