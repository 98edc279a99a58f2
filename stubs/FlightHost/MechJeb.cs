// Stand-in for MechJeb, another add-on that the navigator reaches only by reflection: the core part
// module and its aircraft autopilot, with just the members MechJebAdapter uses, and Drive, one
// frame of the autopilot's work on the aircraft's bank.
using System;

namespace MuMech {
    public sealed class MechJebCore : PartModule {
        public bool running = true;
        public readonly MechJebModuleAttitudeController Attitude = new MechJebModuleAttitudeController();
        public readonly VesselState VesselState = new VesselState();
        public readonly MechJebModuleAirplaneAutopilot Airplane;
        public MechJebCore MasterMechJeb { get { return this; } }
        public MechJebCore() { Airplane = new MechJebModuleAirplaneAutopilot(this); }
    }

    public sealed class MechJebModuleAttitudeController { public bool Enabled; }

    /// <summary>
    /// currentRoll is negative with the right wing down.
    /// </summary>
    public sealed class VesselState { public double currentHeading, currentRoll; }

    public sealed class MechJebModuleAirplaneAutopilot {
        // Degrees of bank a second the aircraft rolls at most, and of bank per degree of heading error.
        const double RollRate = 10, HeadingGain = 2;
        readonly MechJebCore core;
        public bool Enabled, HeadingHoldEnabled, RollHoldEnabled;
        public double HeadingTarget, RollTarget, BankAngle = 30, RollLimit = 35;
        public double RealRollTarget, RollErr, RollAct, CurrYaw, RealYawTarget, YawAct;
        public MechJebModuleAirplaneAutopilot(MechJebCore core) { this.core = core; }

        public void EnableHeadingHold() { HeadingHoldEnabled = true; RollHoldEnabled = true; }

        /// <summary>
        /// Heading hold banks towards HeadingTarget within BankAngle, roll hold alone towards
        /// RollTarget within RollLimit; neither keeps the bank. Yaw is coordinated under heading hold.
        /// </summary>
        public void Drive(double dt) {
            if (!core.running || !Enabled) return;
            double bank = -core.VesselState.currentRoll;
            double headingError = ((HeadingTarget - core.VesselState.currentHeading) % 360 + 540) % 360 - 180;
            RealRollTarget = HeadingHoldEnabled ? Limit(HeadingGain * headingError, BankAngle) : RollHoldEnabled ? Limit(RollTarget, RollLimit) : bank;
            RollErr = RealRollTarget - bank;
            RollAct = Limit(RollErr / RollRate, 1);
            double rolled = Limit(RollErr, RollRate * dt);
            core.VesselState.currentRoll = -(bank + rolled);
            // Rolling yaws the nose against the turn.
            CurrYaw = -0.1 * rolled / dt;
            if (HeadingHoldEnabled) ComputeYaw();
            else { RealYawTarget = 0; YawAct = 0; }
        }

        void ComputeYaw() {
            RealYawTarget = 0;
            YawAct = Limit((RealYawTarget - CurrYaw) / 2, 1);
            CurrYaw += 2 * YawAct;
        }

        static double Limit(double value, double limit) { return Math.Max(-limit, Math.Min(limit, value)); }
    }
}
