/*
 * Tests the Estate's pure logic: an Outbox's replay for a reopened link, a Puller driven through
 * canned HTTP replies, RemotePath's checks and mapping, and ListingPages' save and load. The pull
 * test sets the static EstateLink.SendOverride hook and clears it in finally, so the tests after
 * it send as usual.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using MIREBEX.Agent.Estate;

namespace Agent.Tests;

/// <summary>The Estate's pure logic: a loan's outbox and its pull, paths from another PC, and a listing on disk.</summary>
public sealed class EstateTests
{
    [Fact]
    public void AReopenedLinkIsToldItsBoxTheHeadAndOnlyTheKeptLinesAfterWhatItHeard()
    {
        var box = new Outbox(LoanTiming.Default with { Keep = 3 }, "b1");
        box.Push(new JsonObject { ["hello"] = 1 }, isHead: true);
        for (var i = 1; i <= 4; i++) box.Push(new JsonObject { ["i"] = i });
        Assert.Equal(["{\"box\":\"b1\"}\n", "{\"head\":{\"hello\":1}}\n", "{\"n\":4,\"line\":{\"i\":3}}\n", "{\"n\":5,\"line\":{\"i\":4}}\n"],
            box.Opening("b1", 3));
        // Another box's reader hears every line still kept, from the oldest.
        Assert.Equal(5, box.Opening("b0", 4).Count);
    }

    [Fact]
    public async Task APullHandsOnEachLineOnceAndEndsWithTheLendersSignOffOrRefusal()
    {
        var replies = new Queue<HttpResponseMessage>([
            new(HttpStatusCode.OK) { Content = new StringContent("{\"box\":\"b1\"}\n{\"n\":1,\"line\":{\"a\":1}}\n{\"n\":1,\"line\":{\"a\":1}}\n{\"n\":2,\"li") },
            new(HttpStatusCode.OK) { Content = new StringContent("{\"n\":2,\"line\":{\"a\":2}}\n{\"end\":\"done\"}\n{\"n\":3,\"line\":{}}\n") },
            new(HttpStatusCode.Conflict) { Content = new StringContent("{\"error\":\"its NPU is working for another PC\",\"code\":\"busy\"}") },
        ]);
        var asked = new List<string>();
        // Locked because the Puller may send from a thread other than the test's.
        EstateLink.SendOverride = (request, _) => { lock (asked) asked.Add(request.RequestUri!.ToString()); return Task.FromResult(replies.Dequeue()); };
        try
        {
            var lines = new List<long>();
            var over = new TaskCompletionSource<LoanOver>();
            var timing = LoanTiming.Default with { Retry = TimeSpan.FromMilliseconds(10) };
            // Start returns at once; lines and the end arrive only through the callbacks.
            new Puller(timing, "/api/peers/p/agents/talvevo/r/out?loan=l", (_, n, _) => lines.Add(n), o => over.SetResult(o)).Start();
            Assert.Equal("done", (await over.Task.WaitAsync(TimeSpan.FromSeconds(10))).End);
            Assert.Equal([1, 2], lines);
            // The second pull names the box it heard and the last line it got.
            Assert.Equal("/api/peers/p/agents/talvevo/r/out?loan=l&box=b1&after=1", asked[1]);

            var refused = new TaskCompletionSource<LoanOver>();
            new Puller(timing, "/in?box=b2", (_, _, _) => { }, o => refused.SetResult(o)).Start();
            var o = await refused.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((409, "busy"), (o.Refused, o.Code));
            // A new Puller that has heard nothing adds after=0 to a path that already names its
            // box.
            Assert.Equal("/in?box=b2&after=0", asked[2]);
        }
        finally { EstateLink.SendOverride = null; }
    }

    [Fact]
    public void APeersPathIsValidOnlyBeneathItsRootAndMapsBackOutOfTheMirror()
    {
        Assert.True(RemotePath.Valid(@"C:\Games\a.txt", @"C:\Games\"));
        // The root itself is not beneath it, and neither is a sibling whose name only begins with
        // the root's.
        Assert.False(RemotePath.Valid(@"C:\Games", @"C:\Games"));
        Assert.False(RemotePath.Valid(@"C:\GamesOld\a.txt", @"C:\Games"));
        Assert.False(RemotePath.Valid(@"C:\Games\..\Windows\a.txt", @"C:\Games"));
        Assert.False(RemotePath.Valid(@"C:\Games\a.txt ", @"C:\Games"));
        Assert.False(RemotePath.Valid(@"C:\Games\\a.txt", @"C:\Games"));
        Assert.False(RemotePath.Valid("/games/a.txt", "/games"));
        // The first folder under the mirror names the drive: /m\D maps to D:\, and a two-letter
        // folder such as CD maps to nothing.
        Assert.Equal(@"D:\x\y.jpg", RemotePath.Original(@"/m", @"/m\D\x\y.jpg"));
        Assert.Equal(@"D:\", RemotePath.Original("/m", @"/m\D"));
        Assert.Null(RemotePath.Original("/m", @"/m\CD\x"));
    }

    [Fact]
    public void AListingSavedIsLoadedWholeAndATornOneIsNoListing()
    {
        var file = Path.GetTempFileName();
        try
        {
            // Holds an empty root and a non-ASCII file name, so the round trip has to keep both.
            var listing = new RemoteListing(ListingPages.Version, "b7", "s1", [
                new ListedRoot(@"C:\Photos", "r1", [new(@"C:\Photos\a.jpg", 10, 1000), new(@"C:\Photos\é b.jpg", 20, 2000)]),
                new ListedRoot(@"D:\", "r2", []),
                new ListedRoot(@"E:\Music", "r3", [new(@"E:\Music\c.mp3", 30, 3000)]),
            ]);
            ListingPages.Save(listing, file);
            var back = ListingPages.Load(file)!;
            Assert.Equal(("b7", "s1"), (back.Build, back.Stamp));
            Assert.Equal(listing.Roots.SelectMany(r => r.Files), back.Roots.SelectMany(r => r.Files));
            Assert.Equal(["r1", "r2", "r3"], back.Roots.Select(r => r.Stamp));
            Assert.Equal("s1", ListingPages.StampOf(file));

            var lines = File.ReadAllLines(file, Encoding.UTF8);
            // Dropping the last line or repeating it both make Load return null, so the saved line
            // count has to match.
            File.WriteAllLines(file, lines[..^1]);
            Assert.Null(ListingPages.Load(file));
            File.WriteAllLines(file, [.. lines, lines[^1]]);
            Assert.Null(ListingPages.Load(file));
        }
        finally { File.Delete(file); }
    }
}
