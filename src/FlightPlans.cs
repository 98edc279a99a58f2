/*
 * Reads flight plans from a config file into Plan objects and writes one plan back out. Load
 * parses the file with ConfigNode, then Walk searches the node tree depth-first for FlightPlan
 * nodes. Each one becomes a Plan, or a line in the warning text if any check fails, so one bad
 * plan doesn't stop the others from loading. Store builds a nesting that Walk can find again and
 * writes doubles in round-trip form, so a saved plan reads back with the same numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WaypointNavigator
{
    public static class FlightPlans
    {
        /// <summary>
        /// Throws only for a missing or unparsable file. Problems in a single plan go into warning,
        /// which stays empty when every plan loaded.
        /// </summary>
        public static List<Plan> Load(string path,out string warning)
        {
            warning="";
            var plans=new List<Plan>();
            if(!File.Exists(path))throw new IOException("File not found: "+path);
            var root=ConfigNode.Load(path);
            if(root==null)throw new FormatException("Cannot parse configuration");
            Walk(root,plans,ref warning);
            return plans;
        }
        /// <summary>
        /// A missing key gives a null value, which TryParse rejects, so absent and malformed
        /// numbers both end as a FormatException naming the key. NaN and infinity are refused as
        /// well.
        /// </summary>
        private static double Number(ConfigNode n,string key)
        {
            double v;
            const NumberStyles real=NumberStyles.Float|NumberStyles.AllowLeadingWhite|NumberStyles.AllowTrailingWhite;
            if(!double.TryParse(n.GetValue(key),real,CultureInfo.InvariantCulture,out v)||double.IsNaN(v)||double.IsInfinity(v))throw new FormatException("Invalid "+key);
            return v;
        }
        private static void Walk(ConfigNode node,List<Plan> plans,ref string warning)
        {
            if(node.name=="FlightPlan")
            {
                try
                {
                    var p=new Plan{Name=node.GetValue("name") ?? "Unnamed",Planet=node.GetValue("planet") ?? "Kerbin",Description=node.GetValue("description") ?? ""};
                    var wps=node.GetNode("WayPoints");
                    if(wps==null)throw new FormatException("Missing WayPoints");
                    foreach(var n in wps.GetNodes("WayPoint"))
                    {
                        double lat=Number(n,"lat");
                        double lon=Number(n,"lon");
                        if(lat<-90||lat>90)throw new FormatException("Latitude out of range");
                        var wp=new Waypoint{Name=n.GetValue("name") ?? "Waypoint",Position=new Geo(lat,Sphere.Wrap(lon)),Altitude=Number(n,"alt")};
                        // Every other key on the waypoint is kept as a flag, so custom settings
                        // survive a load and store.
                        foreach(var v in n.values)
                        {
                            string k=v.name;
                            if(k!="name" && k!="lat" && k!="lon" && k!="alt")wp.Flags[k]=v.value;
                        }
                        p.Points.Add(wp);
                    }
                    if(p.Points.Count==0)throw new FormatException("Empty plan");
                    // Legs are measured on a unit sphere, so the distance is an angle in radians;
                    // within 1e-5 rad of pi the two ends are nearly antipodal. On a body of radius
                    // 600,000 m that margin is 6 m.
                    for(int i=1;i<p.Points.Count;i++)if(Sphere.Distance(p.Points[i-1].Position,p.Points[i].Position,1d)>Math.PI-1e-5)throw new FormatException("Antipodal leg is ambiguous");
                    plans.Add(p);
                }
                catch(Exception e){ warning += "Skipped " + node.GetValue("name") + ": " + e.Message + "\n"; }
                // Nodes inside a FlightPlan are not searched for further plans.
                return;
            }
            foreach(var child in node.nodes)Walk(child,plans,ref warning);
        }
        public static void Store(Plan p,string path)
        {
            // An existing file is never overwritten.
            if(File.Exists(path))throw new IOException("Destination exists; choose another filename");
            var root=new ConfigNode();
            var plans=root.AddNode("KramaxAutoPilotPlans");
            var body=plans.AddNode(p.Planet);
            var node=body.AddNode("FlightPlan");
            node.AddValue("planet",p.Planet);
            node.AddValue("name",p.Name);
            node.AddValue("description",p.Description);
            var wps=node.AddNode("WayPoints");
            foreach(var w in p.Points)
            {
                var n=wps.AddNode("WayPoint");
                n.AddValue("name",w.Name);
                n.AddValue("lat",w.Position.Lat.ToString("R",CultureInfo.InvariantCulture));
                n.AddValue("lon",w.Position.Lon.ToString("R",CultureInfo.InvariantCulture));
                n.AddValue("alt",w.Altitude.ToString("R",CultureInfo.InvariantCulture));
                foreach(var f in w.Flags)n.AddValue(f.Key,f.Value);
            }
            if(!root.Save(path))throw new IOException("KSP could not save the selected plan");
        }
    }
}
