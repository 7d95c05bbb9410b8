// Unit tests of the HUD geometry and mining-scan state rules.
using System;
using System.Drawing;
using System.Linq;
using Xunit;

public sealed class HudGeometryTests
{
    // Reaches the protected ParseAccent; never created.
    private sealed class Accent : LayeredHud
    {
        private Accent() : base("", Size.Empty) { }
        internal static Color Of(string hex) { return ParseAccent(hex); }
        protected override void PaintLayer(Bitmap bitmap) { }
    }

    private static Rectangle R(int x, int y, int width, int height) => new Rectangle(x, y, width, height);

    private static MiningScanMatch M(int signature, int x, int y, int width, int height) => new MiningScanMatch(signature, R(x, y, width, height));

    [Fact]
    public void ParseAccentLightensDarkColoursAndRefusesOthers()
    {
        // The lightened values sit halfway to white: 32 + (255 − 32) / 2 ≈ 143, 64 → 159, 128 →
        // 191. #818181 is lightened but #838383 is kept as is. Malformed strings fall back to
        // (233, 174, 115).
        Assert.Equal(Color.FromArgb(143, 159, 191), Accent.Of("#204080"));
        Assert.Equal(Color.FromArgb(192, 192, 192), Accent.Of("#818181"));
        Assert.Equal(Color.FromArgb(131, 131, 131), Accent.Of("#838383"));
        foreach (string hex in new[] { null, "204080", "#20408", "#2040800", "#20408G" })
            Assert.Equal(Color.FromArgb(233, 174, 115), Accent.Of(hex));
    }

    [Fact]
    public void HudAnchorUsesFractionsOfTheTravelOrCornerMargins()
    {
        // Travel is 1600 x 1000.
        Rectangle area = R(100, 50, 1920, 1080);
        Size hud = new Size(320, 80);
        Func<string, HudAnchor?, Point> resolve = (corner, custom) => HudAnchor.Resolve(area, hud, corner, custom);
        // (500 − 100) / 1600 = 0.25 and (550 − 50) / 1000 = 0.5.
        HudAnchor anchor = HudAnchor.FromLocation(area, hud, new Point(500, 550));
        Assert.Equal(new[] { 0.25, 0.5 }, new[] { anchor.X, anchor.Y });
        // Points outside the area clamp the fractions to 0..1.
        anchor = HudAnchor.FromLocation(area, hud, new Point(5000, 0));
        Assert.Equal(new[] { 1.0, 0 }, new[] { anchor.X, anchor.Y });
        // 100 + 1600 × 2/3 ≈ 1166.7 rounds to 1167. Y = 2 clamps to 1, giving 50 + 1000.
        Assert.Equal(new Point(1167, 1050), resolve(null, new HudAnchor(2 / 3.0, 2)));
        // A custom anchor overrides the corner, and its fractions clamp to 0.
        Assert.Equal(new Point(100, 50), resolve("top-right", new HudAnchor(-1, -1)));
        Size big = new Size(2000, 2000);
        // A HUD larger than the area is pinned to the area's origin, and its fraction is 0.
        Assert.Equal(new Point(100, 50), HudAnchor.Clamp(area, big, new Point(900, 900)));
        Assert.Equal(0.0, HudAnchor.FromLocation(area, big, new Point(900, 900)).X);
        // Margins are 22: 100 + 22 = 122, 50 + 1080 − 80 − 22 = 1028, 100 + 1920 − 320 − 22 =
        // 1678. An unknown corner such as "centre" lands at top-right.
        Assert.Equal(new[] { new Point(122, 72), new Point(122, 1028), new Point(1678, 1028), new Point(1678, 72) },
            new[] { "top-left", "bottom-left", "bottom-right", "centre" }.Select(corner => resolve(corner, null)));
        // Here the travel is only 30 × 10, less than twice the margin, so the HUD sits in its
        // middle: 100 + 15, 50 + 5.
        Assert.Equal(new Point(115, 55), HudAnchor.Resolve(R(100, 50, 350, 90), hud, "bottom-right", null));
    }

    [Fact]
    public void StepButtonsSitBelowTheCardAtItsEdges()
    {
        // The expected heights fit the smaller of a tenth of the card width and the given height,
        // floored at 0.
        Assert.Equal(new[] { 76, 40, 0 }, new[] { FlightStepButton.RowHeight(760, 500), FlightStepButton.RowHeight(760, 40), FlightStepButton.RowHeight(760, -9) });
        Rectangle card = R(100, 200, 760, 144);
        Func<Rectangle, int, bool, Rectangle> place = FlightStepButton.Place;
        // Top is 344 + 10 = 354 and height is 76 − 10 = 66. The right button ends at the card
        // edge: 860 − 284 = 576.
        Assert.Equal(R(100, 354, 284, 66), place(card, 76, false));
        Assert.Equal(R(576, 354, 284, 66), place(card, 76, true));
        // With a 4-high row the gap shrinks to 1, leaving a height of 3. A 1-high row or a 1-wide
        // card gives no button.
        Assert.Equal(R(100, 345, 284, 3), place(card, 4, false));
        Assert.Equal(Rectangle.Empty, place(card, 1, true));
        Assert.Equal(Rectangle.Empty, place(R(0, 0, 1, 72), 38, true));
    }

    [Fact]
    public void MiningEstimateGoesBelowElseAboveTheTarget()
    {
        Rectangle area = R(50, 0, 1000, 600), target = R(500, 300, 40, 20), low = R(500, 550, 40, 20), none = Rectangle.Empty;
        Size size = new Size(232, 40);
        Func<Rectangle, Rectangle, Rectangle> place = (anchor, obstruction) => MiningHud.Place(anchor, area, size, 10, obstruction);
        // Centred on the target, 520 − 116 = 404, and below it, 300 + 20 + 10 = 330. Near the
        // edges it clamps into the area.
        Assert.Equal(R(404, 330, 232, 40), place(target, none));
        Assert.Equal(R(50, 330, 232, 40), place(R(100, 300, 40, 20), none));
        Assert.Equal(R(818, 330, 232, 40), place(R(1000, 300, 40, 20), none));
        // An area narrower than the estimate shrinks its width to 100.
        Assert.Equal(R(50, 330, 100, 40), MiningHud.Place(R(100, 300, 40, 20), R(50, 0, 100, 600), size, 10, none));
        // An obstruction in the lower slot moves the estimate above: 300 − 10 − 40 = 250.
        Assert.Equal(R(404, 250, 232, 40), place(target, R(404, 335, 10, 10)));
        // Below would end at 620, past the area's 600, so it goes above: 550 − 10 − 40 = 500.
        Assert.Equal(R(404, 500, 232, 40), place(low, none));
        // Blocked both below and above, or with the target or size outside the area, there is no
        // placement.
        Assert.Equal(none, place(low, R(630, 520, 5, 5)));
        Assert.Equal(none, place(R(1040, 300, 40, 20), none));
        Assert.Equal(none, MiningHud.Place(target, area, new Size(232, 601), 10, none));
    }

    [Fact]
    public void ScanMatchesAreOneTargetWithinTheLabelHeight()
    {
        // Centres 18 apart on each axis, the taller height.
        MiningScanMatch match = M(7, 100, 100, 60, 14), near = M(7, 118, 116, 60, 18);
        // Centres (130, 107) and (148, 125) are 18 apart, equal to the taller height of 18, so
        // they still count as one target.
        Assert.True(match.SameTarget(near) && near.SameTarget(match));
        Assert.False(match.SameTarget(M(7, 119, 116, 60, 18)));
        Assert.False(match.SameTarget(M(7, 118, 117, 60, 18)));
        // A different signature or a zero-width match is never the same target.
        Assert.False(match.SameTarget(new MiningScanMatch(8, near.Bounds)));
        Assert.False(match.SameTarget(M(7, 100, 100, 0, 14)));
        // With labels 2 high, centres 6 apart still match, so the allowed distance has a floor
        // above the height.
        Assert.True(M(7, 0, 0, 10, 2).SameTarget(M(7, 6, 6, 10, 2)));
    }

    [Fact]
    public void ScanTrackerConfirmsASecondSightingInTime()
    {
        MiningScanTracker tracker = new MiningScanTracker();
        // Only the differences from this fixed base time matter.
        Func<double, DateTime> at = seconds => new DateTime(2024, 1, 1).AddSeconds(seconds);
        MiningScanMatch target = M(7, 100, 100, 60, 15), other = M(8, 400, 100, 60, 15);
        // An empty match is ignored. A repeat 2.8 s after the first sighting does not confirm; one
        // at 5.5 s does.
        Assert.False(tracker.Observe(default(MiningScanMatch), at(0)) || tracker.Observe(target, at(0)) || tracker.Observe(target, at(2.8)));
        Assert.True(tracker.Observe(target, at(5.5)));
        // Fresh: only refreshes; bounds follow moves over a third of the height.
        Assert.False(tracker.Observe(M(7, 104, 100, 60, 15), at(8)));
        Assert.Equal(target.Bounds, tracker.Current.Bounds);
        // After the refresh at 8 s, freshness lasts between 2.7 and 2.8 s.
        Assert.True(tracker.IsFresh(at(10.7)) && !tracker.IsFresh(at(10.8)));
        // A 6-pixel move is over 15 / 3 = 5, so the bounds follow it.
        Assert.False(tracker.Observe(M(7, 106, 100, 60, 15), at(9)));
        Assert.Equal(R(106, 100, 60, 15), tracker.Current.Bounds);
        // Another signature does not replace a fresh target.
        Assert.False(tracker.Observe(other, at(9.5)));
        Assert.True(tracker.Clear(false) && !tracker.Current.IsValid);
        // After Clear(false), other confirms at 10 s, following its sighting at 9.5 s.
        Assert.True(tracker.Observe(other, at(10)));
        Assert.False(tracker.Observe(target, at(10.5)));
        Assert.True(tracker.Clear(true));
        // After Clear(true), target at 11 s does not confirm, and a second clear finds nothing to
        // clear.
        Assert.False(tracker.Observe(target, at(11)) || tracker.Clear(true));
    }
}
