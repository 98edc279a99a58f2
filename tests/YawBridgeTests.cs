/*
 * Checks the Harmony transpiler that sends the yaw gate of MechJeb's airplane autopilot through
 * MechJebYawBridge, and the bridge's rule for when yaw is enabled. It also checks that starting a
 * NAV session attaches the bridge only when the controller type is already patched. Instruction
 * lists are built by hand in the shape the transpiler accepts. Private static fields are read or
 * set by reflection to reach the owner table and the installed type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MuMech;
using WaypointNavigator;
using Xunit;

public class YawBridgeTests {
    static readonly FieldInfo HeadingHold = typeof(MechJebModuleAirplaneAutopilot).GetField("HeadingHoldEnabled");

    /// <summary>
    /// Drive's shape: one heading-hold read for the roll target, then the yaw gate.
    /// </summary>
    static List<CodeInstruction> Drive(int gates, OpCode branch) {
        var code = new List<CodeInstruction>();
        // Each gate is ldarg.0, then ldfld HeadingHoldEnabled, then a branch. The first branch is
        // brtrue.s and later ones use the given opcode. A default Label operand is enough, since
        // this code is never run.
        for (int i = 0; i < gates; i++) {
            code.Add(new CodeInstruction(OpCodes.Ldarg_0));
            code.Add(new CodeInstruction(OpCodes.Ldfld, HeadingHold));
            code.Add(new CodeInstruction(i == 0 ? OpCodes.Brtrue_S : branch, default(Label)));
        }
        code.Add(new CodeInstruction(OpCodes.Ret));
        return code;
    }

    static Plan Hop() {
        var plan = new Plan { Name = "Hop", Planet = "Kerbin" };
        plan.Points.Add(new Waypoint { Name = "A", Position = new Geo(0, -74) });
        return plan;
    }

    [Fact]
    public void TranspileTurnsOnlyTheYawGateIntoTheBridgeAndRefusesOtherShapes() {
        // In two gates the instructions run ldarg, ldfld, brtrue, ldarg, ldfld, brfalse, ret. The
        // first field read, at index 1, stays as it is, and the second, at index 4, becomes a call
        // to YawEnabled that takes the autopilot from the ldarg.0 before it.
        var code = HarmonyYawPatch.Transpile(Drive(2, OpCodes.Brfalse_S)).ToList();
        Assert.Equal(OpCodes.Ldfld, code[1].opcode);
        Assert.Equal(OpCodes.Call, code[4].opcode);
        Assert.Equal(typeof(MechJebYawBridge).GetMethod("YawEnabled"), code[4].operand);
        // Three gates, or a second gate that branches with brtrue, are refused. ToList forces the
        // whole sequence, so a lazily produced result still throws inside the lambda.
        Assert.Throws<InvalidOperationException>(() => HarmonyYawPatch.Transpile(Drive(3, OpCodes.Brfalse_S)).ToList());
        Assert.Throws<InvalidOperationException>(() => HarmonyYawPatch.Transpile(Drive(2, OpCodes.Brtrue_S)).ToList());
    }

    [Fact]
    public void YawIsEnabledUnderHeadingHoldOrWhileItsOwnerSaysSo() {
        // owners maps an autopilot instance to a delegate saying whether its owner wants yaw
        // enabled.
        var owners = (Dictionary<object, Func<bool>>)typeof(MechJebYawBridge).GetField("owners", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var autopilot = new MechJebCore().Airplane;
        autopilot.HeadingHoldEnabled = true;
        // Heading hold alone enables yaw. With heading hold off, the owner's delegate decides, and
        // a delegate that throws counts as false.
        Assert.True(MechJebYawBridge.YawEnabled(autopilot));
        autopilot.HeadingHoldEnabled = false;
        Assert.False(MechJebYawBridge.YawEnabled(autopilot));
        owners[autopilot] = () => true;
        Assert.True(MechJebYawBridge.YawEnabled(autopilot));
        owners[autopilot] = () => false;
        Assert.False(MechJebYawBridge.YawEnabled(autopilot));
        owners[autopilot] = () => { throw new InvalidOperationException(); };
        Assert.False(MechJebYawBridge.YawEnabled(autopilot));
        // Detach is called last so the entry added here does not stay in the static table for
        // later tests.
        MechJebYawBridge.Detach(autopilot);
    }

    [Fact]
    public void NavOnWithAnUnverifiedMechJebGoesOnWithoutTheBridge() {
        // Building a Host enters flight and fills the static flight state; the plan is handed to
        // Start directly, so the root needs no plan files.
        var aircraft = new FlightHost.Host(Environment.CurrentDirectory).Aircraft[0];
        var session = new NavSessionRegistry().Start(aircraft.Vessel, Hop(), "FlightPlans.cfg", 0, v => false);
        Assert.True(session.Engaged);
        // The installed field is still null, so the session runs without the bridge.
        Assert.False(session.Adapter.YawBridgeActive);
        // Installing onto this controller type is refused, yet the session above stayed engaged.
        Assert.Throws<UnsupportedYawBridgeException>(() => HarmonyYawPatch.Install(typeof(MechJebModuleAirplaneAutopilot)));
        // With no owner registered and heading hold not on, yaw stays disabled.
        Assert.False(MechJebYawBridge.YawEnabled(aircraft.Core.Airplane));
    }

    [Fact]
    public void NavOnAttachesTheBridgeToAControllerTypeAlreadyPatched() {
        var installed = typeof(HarmonyYawPatch).GetField("installed", BindingFlags.NonPublic | BindingFlags.Static);
        var aircraft = new FlightHost.Host(Environment.CurrentDirectory).Aircraft[0];
        // Setting the private field makes the registry treat the type as already patched without
        // running Harmony, and finally resets it for other tests.
        installed.SetValue(null, typeof(MechJebModuleAirplaneAutopilot));
        try {
            var registry = new NavSessionRegistry();
            var session = registry.Start(aircraft.Vessel, Hop(), "FlightPlans.cfg", 0, v => false);
            Assert.True(session.Adapter.YawBridgeActive);
            // The session registers as the owner, so its delegate enables yaw.
            Assert.True(MechJebYawBridge.YawEnabled(aircraft.Core.Airplane));
            registry.Stop(aircraft.Vessel.id, "Disengaged");
            // Stopping hands heading hold back, which alone would enable yaw. The test turns it
            // off to show that no owner remains.
            aircraft.Core.Airplane.HeadingHoldEnabled = false;
            Assert.False(MechJebYawBridge.YawEnabled(aircraft.Core.Airplane));
        } finally { installed.SetValue(null, null); }
    }
}
