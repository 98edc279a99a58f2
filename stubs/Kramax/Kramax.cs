// Stand-in for the Kramax autopilot add-on, which NavigatorWindow finds only by reflection: its
// autopilot object and the pilot's vessel and mode flags.
using UnityEngine;

namespace Kramax {
    public sealed class KramaxAutoPilot : MonoBehaviour { public readonly Pilot mainPilot = new Pilot(); }

    public sealed class Pilot {
        public Vessel vessel;
        public bool HrztActive, VertActive, ThrtActive;
    }
}
