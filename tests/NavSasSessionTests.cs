/*
 * Checks the SAS timing of a NAV session through delegates that read and write a plain field. SAS
 * goes off after three seconds banked and comes back after five seconds level. A pilot's change
 * during the session is reported as an override and kept, and a pilot's SAS off stays off when no
 * turn happened.
 */
using System;
using WaypointNavigator;
using Xunit;

public class NavSasSessionTests {
    /// <summary>
    /// xUnit makes a new instance for each test, so this field starts true in every test.
    /// </summary>
    bool sas = true;

    [Fact]
    public void SasGoesOffAfterThreeSecondsBankedAndBackOnAfterFiveLevel() {
        var session = new NavSasSession();
        session.Begin(() => sas, on => sas = on, 0);
        // 149 steps of 0.02 s come to 2.98 s. The 150th step reaches 3.0 s and, though its first
        // argument falls to 2, still turns SAS off.
        for (int i = 0; i < 149; i++) session.Update(10, 10, 0.02);
        Assert.True(sas);
        session.Update(2, 10, 0.02);
        Assert.False(sas);
        // 249 level steps come to 4.98 s, and the 250th reaches the 5 s that turns SAS back on.
        for (int i = 0; i < 249; i++) session.Update(0, 0, 0.02);
        Assert.False(sas);
        session.Update(0, 0, 0.02);
        Assert.True(sas);
    }

    [Fact]
    public void APilotsSasChangeIsAnOverrideThatKeepsThePilotsSetting() {
        var session = new NavSasSession();
        session.Begin(() => sas, on => sas = on, 0);
        for (int i = 0; i < 150; i++) session.Update(10, 10, 0.02);
        sas = true;
        // The pilot set SAS on after the session had turned it off, so Check throws with the
        // override reason.
        var e = Assert.Throws<InvalidOperationException>(() => session.Check());
        Assert.Equal("NAV disengaged: external SAS override", e.Message);
        bool? restore = null;
        sas = false;
        // End is expected to report the pilot's current setting, false, as the value to restore.
        session.End(r => restore = r);
        Assert.False(restore);
        Assert.False(sas);
    }

    [Fact]
    public void SasThePilotHadOffStaysOffWhenNavStopsBeforeAnyTurn() {
        sas = false;
        var session = new NavSasSession();
        session.Begin(() => sas, on => sas = on, 0);
        session.Update(0, 0, 0.02);
        // The session never turned SAS on or off here, so the pilot's off is still in place after
        // End.
        session.End(r => { });
        Assert.False(sas);
    }
}
