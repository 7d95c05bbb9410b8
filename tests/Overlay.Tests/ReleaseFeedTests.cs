// Tests of the release feed rules in ReleaseFeed.Inspect.
using System;
using System.Linq;
using Xunit;

public sealed class ReleaseFeedTests
{
    /// <summary>
    /// The clock is fixed so publishedAt can be checked against it; the default Feed is published
    /// exactly at Now.
    /// </summary>
    private static readonly DateTimeOffset Now = new DateTimeOffset(2024, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static string Feed(string version = "1.3.0", string published = "2024-06-01T12:00:00Z", string notes = "\"Fixes\"")
    {
        return "{\"schemaVersion\":1,\"release\":{\"version\":\"" + version + "\",\"publishedAt\":\"" + published + "\",\"notes\":[" + notes + "]}}";
    }

    private static string Status(string body, Version running)
    {
        return ReleaseFeed.Inspect(body, running, Now).Status;
    }

    [Fact]
    public void FeedRules()
    {
        Version running = new Version(1, 2, 3);
        string longNote = "\"" + new string('n', 400) + "\"";
        // Each body breaks one rule. Schema version must be the number 1 and release an object.
        // Version needs three parts with no leading zeros, major and minor up to 255 and patch up
        // to 65535. publishedAt must parse and not be after Now. Notes must be 1 to 20 non-blank
        // strings of at most 400 characters.
        string[] broken =
        {
            Feed().Replace("schemaVersion\":1", "schemaVersion\":2"),
            Feed().Replace("schemaVersion\":1", "schemaVersion\":\"1\""),
            "{\"schemaVersion\":1}",
            "{\"schemaVersion\":1,\"release\":\"x\"}",
            Feed("1.3"),
            Feed("1.03.0"),
            Feed("256.0.0"),
            Feed("1.256.0"),
            Feed("1.3.65536"),
            Feed(published: "2024-06-01T12:00:01Z"),
            Feed(published: "soon"),
            Feed(notes: ""),
            Feed(notes: string.Join(",", Enumerable.Repeat("\"a\"", 21))),
            Feed(notes: "\" \""),
            Feed(notes: "\"" + new string('n', 401) + "\""),
        };
        foreach (string body in broken)
        {
            // The first 160 characters of the body identify which case failed.
            Assert.True(Status(body, running) == "unavailable", body.Substring(0, Math.Min(body.Length, 160)));
        }
        Assert.Equal("unavailable", Status(Feed(), null));
        Assert.Equal("no-release", Status("{\"schemaVersion\":1,\"release\":null}", running));
        // Every upper bound at once is still accepted.
        ReleaseCheck offer = ReleaseFeed.Inspect(Feed("255.255.65535", notes: string.Join(",", Enumerable.Repeat(longNote, 20))), running, Now);
        Assert.Equal("available", offer.Status);
        Assert.Equal("255.255.65535", offer.Release.version);
        Assert.Equal("current", Status(Feed("1.2.3"), running));
        // A two-part running version counts as equal to x.y.0.
        Assert.Equal("current", Status(Feed("1.3.0"), new Version(1, 3)));
    }
}
