/*
 * Declares the radius holder and the mutable record that course calculations fill in and
 * navigation reads back.
 */
using UnityEngine;

namespace WaypointNavigator.KramaxPort {
    public class Body { public double Radius; }
    public class CourseStatus {
        public bool beenValid;
        /// <summary>
        /// Every figure starts as NaN, which callers treat as not yet computed.
        /// </summary>
        public double courseBearing=double.NaN,courseDistance=double.NaN,currentBearing=double.NaN,currentDistance=double.NaN,directBearing=double.NaN,directDistance=double.NaN,distanceTraveled=double.NaN,dXt=double.NaN,dVt=double.NaN,currentAltitude=double.NaN,courseSlope=double.NaN,fraction=double.NaN,vXt=double.NaN,vC=double.NaN,timestamp=double.NaN;
    }
}
