using System;

namespace WaypointNavigator.KramaxPort {
    /// <summary>
    /// Great-circle course geometry on a sphere. Angles are in degrees, bearings clockwise from north
    /// in [0, 360).
    /// </summary>
    public static class CourseUtils {
        /// <summary>
        /// Initial course from point 1 to point 2 and the great-circle distance, the central angle
        /// times body.Radius.
        /// </summary>
        public static void BearingAndDistance(Body body,double lat1,double lon1,double lat2,double lon2,out double course,out double distance){
            double p1=lat1*Sphere.Rad,p2=lat2*Sphere.Rad,dl=(lon2-lon1)*Sphere.Rad;
            double a=Math.Pow(Math.Sin((p2-p1)/2),2)+Math.Cos(p1)*Math.Cos(p2)*Math.Pow(Math.Sin(dl/2),2);
            distance=2*Math.Atan2(Math.Sqrt(a),Math.Sqrt(Math.Max(0.0,1-a)))*body.Radius;
            course=(Math.Atan2(Math.Sin(dl)*Math.Cos(p2),Math.Cos(p1)*Math.Sin(p2)-Math.Sin(p1)*Math.Cos(p2)*Math.Cos(dl))/Sphere.Rad+360.0)%360.0;
        }
        /// <summary>
        /// Fills the leg from origin to target and the position's place beside it: dXt is positive
        /// right of the course, distanceTraveled is negative behind the origin.
        /// </summary>
        public static void CrossTrackError(Body body,double originLat,double originLon,double targetLat,double targetLon,double lat,double lon,CourseStatus status){
            double fromOrigin,fromOriginBearing;
            BearingAndDistance(body,originLat,originLon,targetLat,targetLon,out status.courseBearing,out status.courseDistance);
            BearingAndDistance(body,lat,lon,targetLat,targetLon,out status.directBearing,out status.directDistance);
            BearingAndDistance(body,originLat,originLon,lat,lon,out fromOriginBearing,out fromOrigin);
            double angle=fromOrigin/body.Radius,offset=(fromOriginBearing-status.courseBearing)*Sphere.Rad;
            double cross=Math.Asin(Math.Sin(angle)*Math.Sin(offset));
            status.dXt=cross*body.Radius;
            // Napier's rule for the right triangle: tan(along) = tan(angle) * cos(offset).
            status.distanceTraveled=Math.Atan2(Math.Sin(angle)*Math.Cos(offset),Math.Cos(angle))*body.Radius;
            status.currentDistance=status.courseDistance-status.distanceTraveled;
            status.fraction=status.distanceTraveled/status.courseDistance;
        }
    }
}
