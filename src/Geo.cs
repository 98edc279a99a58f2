/*
 * Holds a Lat/Lon pair and spherical helpers; Distance and Bearing both call
 * KramaxPort.CourseUtils.BearingAndDistance, and each keeps one of its two outputs.
 */
using System;

namespace WaypointNavigator {
    public struct Geo { public double Lat, Lon; public Geo(double lat, double lon){Lat=lat;Lon=lon;} }
    public static class Sphere {
        public const double Rad=Math.PI/180.0;
        public static double Clamp(double x,double lo,double hi){return Math.Max(lo,Math.Min(hi,x));}
        /// <summary>
        /// Maps an angle into [-180, 180). C#'s % keeps the dividend's sign, so 360 is added and
        /// the remainder is taken again; -190 becomes 170.
        /// </summary>
        public static double Wrap(double x){return (((x+180.0)%360.0)+360.0)%360.0-180.0;}
        public static double Distance(Geo a, Geo b, double radius){
            double course,dist;
            KramaxPort.CourseUtils.BearingAndDistance(new KramaxPort.Body{Radius=radius},a.Lat,a.Lon,b.Lat,b.Lon,out course,out dist);
            return dist;
        }
        public static double Bearing(Geo a, Geo b){
            double course,dist;
            KramaxPort.CourseUtils.BearingAndDistance(new KramaxPort.Body{Radius=1.0},a.Lat,a.Lon,b.Lat,b.Lon,out course,out dist);
            return course;
        }
    }
}
