/*
 * Checks the great-circle bearing and distance helpers, the cross-track and progress figures, bank
 * demand under its limit, waypoint sequencing along a route, and the early-turn rule. All cases
 * use a sphere of 600 km radius. Routes run east along the equator, so expected values follow from
 * arc length: one degree is R·π/180 ≈ 10472 m.
 */
using System;
using WaypointNavigator;
using WaypointNavigator.KramaxPort;
using Xunit;

public class NavigationTests {
    const double Radius = 600000;

    /// <summary>
    /// Each waypoint is named WP plus its longitude and sits on the equator. For example, Route(0,
    /// 1) gives WP0 and WP1 one degree apart.
    /// </summary>
    static Plan Route(params double[] lons) {
        var plan = new Plan { Name = "East", Planet = "Kerbin" };
        foreach (var lon in lons) plan.Points.Add(new Waypoint { Name = "WP" + lon, Position = new Geo(0, lon) });
        return plan;
    }

    [Fact]
    public void GreatCircleCourseDistanceAndCrossTrack() {
        // Bearings are in degrees clockwise from north within [0, 360), so due west is 270 and not
        // −90.
        Assert.Equal(90.0, Sphere.Bearing(new Geo(0, 0), new Geo(0, 1)), 9);
        Assert.Equal(270.0, Sphere.Bearing(new Geo(0, 0), new Geo(0, -1)), 9);
        Assert.Equal(0.0, Sphere.Bearing(new Geo(0, 0), new Geo(1, 0)), 9);
        Assert.Equal(Radius * Math.PI / 180, Sphere.Distance(new Geo(0, 0), new Geo(1, 0), Radius), 6);
        // North of an eastbound leg is left; behind the origin is a negative distance flown.
        var status = new CourseStatus();
        CourseUtils.CrossTrackError(new Body { Radius = Radius }, 0, 0, 0, 1, 0.01, -0.5, status);
        // 0.01° north is about 105 m and comes out as −105 m. 0.5° behind the origin is about
        // −5236 m, and the fraction is that distance over the one-degree leg, −0.5.
        Assert.Equal(-Radius * 0.01 * Math.PI / 180, status.dXt, 0);
        Assert.Equal(-Radius * 0.5 * Math.PI / 180, status.distanceTraveled, 0);
        // Remaining distance is the leg minus the distance flown, so behind the origin it exceeds
        // the leg: 10472 + 5236 ≈ 15708 m.
        Assert.Equal(status.courseDistance - status.distanceTraveled, status.currentDistance, 6);
        Assert.Equal(-0.5, status.fraction, 3);
    }

    [Fact]
    public void RightOfTrackGivesALeftBankDemandWithinTheBankLimit() {
        var plan = Route(0, 1);
        plan.Points[1].Flags["FAF"] = "true";
        var nav = new Navigation();
        // The FAF leg starts at the previous waypoint, so the vessel south of it is right of track.
        nav.Start(plan, new Geo(-0.01, 0.2), Radius, 1, 0);
        nav.Step(new Geo(-0.01, 0.21), 100, 1, 1);
        double cross, distance;
        nav.ReadFlightData(new Geo(-0.01, 0.21), out cross, out distance);
        // 0.01° south of the eastbound leg is about 105 m right of track, which gives a positive
        // cross-track value.
        Assert.True(cross > 100);
        Assert.True(nav.HasDemand);
        // Right of track calls for a left bank, given as a negative value, at the default limit of
        // 30°.
        Assert.Equal(-30.0, nav.TurnDemand);
        nav.BankLimit = 10;
        // Lowering BankLimit clamps the same demand to −10.
        Assert.Equal(-10.0, nav.TurnDemand);
    }

    [Fact]
    public void WaypointsSequenceAlongTheRouteToCompletion() {
        var nav = new Navigation();
        nav.Start(Route(0, 0.1, 0.2), new Geo(0, 0), Radius, 0, 0);
        nav.Step(new Geo(0, 0.05), 100, 1, 1);
        Assert.Equal(1, nav.Active);
        // 0.0995° is 0.0005° × 10472 m ≈ 5 m short of the second waypoint, which is already close
        // enough to move on.
        nav.Step(new Geo(0, 0.0995), 100, 2, 1);
        Assert.Equal(2, nav.Active);
        nav.Step(new Geo(0, 0.15), 100, 3, 1);
        Assert.False(nav.Complete);
        nav.Step(new Geo(0, 0.2), 100, 4, 1);
        // Reaching the last waypoint completes the route, and progress then equals the total.
        Assert.True(nav.Complete);
        Assert.Equal(nav.Total, nav.Progress);
    }

    [Fact]
    public void ATurnSequencesEarlyExceptOnAnApproach() {
        var status = new CourseStatus { beenValid = true, courseBearing = 90, courseDistance = 20000, distanceTraveled = 15000, currentDistance = 5000 };
        // 5 km at 200 m/s is 25 s, fewer than a third of the 90 degree turn.
        Assert.True(Navigation.ShouldSequence(status, true, false, 180, 200));
        // On an approach the same turn is flown to the waypoint itself, with no early sequencing.
        Assert.False(Navigation.ShouldSequence(status, true, true, 180, 200));
        // A 10° turn needs far less lead than the 25 s left, so it does not sequence yet.
        Assert.False(Navigation.ShouldSequence(status, true, false, 100, 200));
    }
}
