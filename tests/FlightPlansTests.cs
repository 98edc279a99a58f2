/*
 * Checks how flight plans are read from and written to cfg text. A plan is found at any depth and
 * takes its planet from the node that encloses it. An invalid plan is skipped and its reason is
 * added to the warning, while the rest of the file still loads. A missing file raises IOException.
 * A stored plan loads back equal, and a second store onto the same path is refused. Each test uses
 * its own temporary file with a GUID name.
 */
using System;
using System.IO;
using WaypointNavigator;
using Xunit;

public class FlightPlansTests {
    /// <summary>
    /// The GUID name keeps tests from sharing a file. With no text, only a path is returned and no
    /// file is created, which is what the missing-file and store tests need.
    /// </summary>
    static string TempFile(string text = null) {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void LoadFindsPlansAtAnyDepthAndSkipsABadOneWithItsReason() {
        // Good sits inside a Kerbin node and has no planet value of its own. Its first WayPoint
        // opens a brace and sets a value on the same line. Bad sits directly under the top node,
        // and its latitude 95 is outside ±90.
        string path = TempFile(@"// plans
KramaxAutoPilotPlans
{
    Kerbin
    {
        FlightPlan
        {
            name = Good
            WayPoints
            {
                WayPoint { name = A
                    lat = 0
                    lon = 190
                    alt = 500
                    RW = True
                }
            }
        }
    }
    FlightPlan
    {
        name = Bad
        WayPoints
        {
            WayPoint
            {
                lat = 95
                lon = 0
                alt = 0
            }
        }
    }
}");
        string warning;
        var plans = FlightPlans.Load(path, out warning);
        // Assert.Single fails unless exactly one plan survives the load.
        var plan = Assert.Single(plans);
        Assert.Equal("Good", plan.Name);
        Assert.Equal("Kerbin", plan.Planet);
        // 190 is outside [-180, 180), so it comes back wrapped as 190 − 360 = −170.
        Assert.Equal(-170.0, plan.Points[0].Position.Lon);
        // The value RW = True is read as a flag on the waypoint.
        Assert.True(plan.Points[0].HasFlag("RW"));
        // The warning has one line per skipped plan, giving its name and reason, and ends with a
        // newline.
        Assert.Equal("Skipped Bad: Latitude out of range\n", warning);
    }

    [Fact]
    public void LoadRefusesAMissingFile() {
        string warning;
        // An unwritten temporary path has no file, so Load is expected to throw and not to return
        // an empty list.
        Assert.Throws<IOException>(() => FlightPlans.Load(TempFile(), out warning));
    }

    [Fact]
    public void StoreWritesWhatLoadReadsBackAndRefusesToOverwrite() {
        // The values are chosen to expose lossy text: a fractional altitude, a latitude with nine
        // decimals and a flag added by hand.
        var plan = new Plan { Name = "Loop", Planet = "Kerbin", Description = "Round the KSC" };
        plan.Points.Add(new Waypoint { Name = "One", Position = new Geo(-0.1, -74.5), Altitude = 1000.5 });
        plan.Points.Add(new Waypoint { Name = "Two", Position = new Geo(0.123456789, -74.1), Altitude = 800 });
        plan.Points[1].Flags["FAF"] = "true";
        string path = TempFile();
        FlightPlans.Store(plan, path);
        string warning;
        var back = Assert.Single(FlightPlans.Load(path, out warning));
        // A load with nothing skipped leaves the warning as an empty string, not null.
        Assert.Equal("", warning);
        Assert.Equal(plan.Description, back.Description);
        for (int i = 0; i < 2; i++) {
            Assert.Equal(plan.Points[i].Name, back.Points[i].Name);
            // Load wraps the longitude into [-180, 180), which may move it by a rounding step.
            Assert.Equal(plan.Points[i].Position.Lat, back.Points[i].Position.Lat);
            Assert.Equal(plan.Points[i].Position.Lon, back.Points[i].Position.Lon, 12);
            Assert.Equal(plan.Points[i].Altitude, back.Points[i].Altitude);
            // Flags are compared as whole dictionaries, so FAF must come back with the same key
            // and text.
            Assert.Equal(plan.Points[i].Flags, back.Points[i].Flags);
        }
        // Storing again onto the file just written must throw and leave that file in place.
        Assert.Throws<IOException>(() => FlightPlans.Store(plan, path));
    }
}
