// Tests of the guide data update rules in CatalogUpdates: manifest, archive, download, trial and recovery.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class CatalogUpdatesTests : IDisposable
{
    /// <summary>
    /// Code page 28591 turns each char below 256 into one byte of the same value. This lets the
    /// escaped chars in Png and bodies.json reach the archive as exactly those bytes.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    /// <summary>
    /// Webp and Png hold only the leading bytes of each image, which is enough for the header
    /// checks in ArchiveRules.
    /// </summary>
    private const string Webp = "RIFF\0\0\0\0WEBP";
    private const string Png = "\u0089PNG\r\n\u001a\n\0\0\0\0";
    private const string BiomeIndex = "{\"bodies\":{\"A1/B\":{\"surface\":\"a1-b-surface.webp\",\"biome\":\"a1-b-biome.png\"}}}";
    /// <summary>
    /// Each test instance gets its own folder under the temp path, and Dispose deletes the whole
    /// folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "catalog-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Server server = new Server();

    /// <summary>
    /// The constructor lays out an installed app: web/app/index.html is the file that
    /// StagedDataIsTriedThenConfirmed expects to find again under a staged WebRoot.
    /// </summary>
    public CatalogUpdatesTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "app", "web", "src"));
        Directory.CreateDirectory(Path.Combine(root, "app", "web", "app"));
        File.WriteAllText(Path.Combine(root, "app", "web", "app", "index.html"), "<html></html>");
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private CatalogUpdates Launch()
    {
        // Every launch uses app version 1.0.0 and the same app and profile folders, so state
        // persists from one launch to the next. The catalog host is never resolved, because all
        // requests go to the Server handler.
        return new CatalogUpdates(Path.Combine(root, "app"), Path.Combine(root, "profile"), new Version(1, 0, 0), new Uri("http://catalog.test/data/"), server);
    }

    /// <summary>
    /// Files of a release that passes every rule, then changed by <paramref name="change"/>.
    /// </summary>
    private static Dictionary<string, string> Release(Action<Dictionary<string, string>> change = null)
    {
        // This release passes every check. Each broken case in ArchiveRules changes one file
        // through the callback so that exactly one rule fails.
        Dictionary<string, string> files = new Dictionary<string, string>
        {
            ["blueprints.json"] = "{\"items\":[]}",
            ["bodies.json"] = "\u00ef\u00bb\u00bf{\"a\":1}",
            ["catalog.json"] = "{\"systems\":[],\"locations\":[]}",
            ["collecting.json"] = "{\"entries\":[],\"locations\":[]}",
            ["commodities.json"] = "{\"commodities\":[],\"terminals\":[],\"quotes\":[]}",
            ["jump-gates.json"] = "[]",
            ["loot.json"] = "{\"items\":[],\"places\":[],\"pools\":[],\"profiles\":[]}",
            ["mining.json"] = "{\"entries\":[],\"locations\":[]}",
            ["mission-labels.json"] = "{\"schemaVersion\":1,\"build\":{},\"entries\":[1]}",
            ["off-map-space.json"] = "[]",
            ["off-map-surface.json"] = "[]",
            ["sights-surface.json"] = "[]",
            ["sights-urban.json"] = "[]",
            ["shops.json"] = "{\"schemaVersion\":1,\"source\":\"UEX\",\"channel\":\"LIVE\",\"items\":[],\"shops\":[],\"offers\":[]}",
            ["terrain/index.json"] = BiomeIndex,
            ["terrain/a1-b-surface.webp"] = Webp,
            ["terrain/a1-b-biome.png"] = Png,
        };
        change?.Invoke(files);
        return files;
    }

    /// <summary>
    /// Zips the files; loot.json gets <paramref name="attributes"/>.
    /// </summary>
    private static byte[] Zip(Dictionary<string, string> files, int attributes = 0)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                foreach (KeyValuePair<string, string> file in files)
                {
                    ZipArchiveEntry entry = zip.CreateEntry(file.Key);
                    // Only loot.json gets the given external attributes; every other entry gets 0.
                    entry.ExternalAttributes = file.Key == "loot.json" ? attributes : 0;
                    byte[] data = Latin1.GetBytes(file.Value);
                    using (Stream stream = entry.Open())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
            }
            return memory.ToArray();
        }
    }

    private static string Manifest(byte[] archive, long revision = 5, string minimum = "1.0.0")
    {
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes leaves
            // the 64 hex chars of the SHA-256.
            return "{\"schema\":1,\"revision\":" + revision + ",\"minAppVersion\":\"" + minimum + "\",\"sha256\":\"" + BitConverter.ToString(sha.ComputeHash(archive)).Replace("-", "") + "\",\"bytes\":" + archive.Length + "}";
        }
    }

    private void Publish(byte[] archive, long revision = 5, string minimum = "1.0.0")
    {
        server.Manifest = Manifest(archive, revision, minimum);
        server.Archive = archive;
        // The archive is served only at a path that contains the manifest's revision, so the
        // manifest and the download must name the same revision.
        server.ArchivePath = "/data/" + revision + "/catalogs.zip";
    }

    [Fact]
    public async Task ManifestRules()
    {
        // The valid manifest sits exactly at the accepted upper limits. The breaks below push
        // revision and bytes one past those limits, give revision zero, or corrupt single fields:
        // schema value or type, version text, hash length, hash characters, or an extra key.
        string valid = "{\"schema\":1,\"revision\":9007199254740991,\"minAppVersion\":\"1.0.0\",\"sha256\":\"" + new string('A', 64) + "\",\"bytes\":67108864}";
        string[][] breaks =
        {
            new[] { "}", ",\"extra\":1}" },
            new[] { "schema\":1", "schema\":2" },
            new[] { "schema\":1", "schema\":\"1\"" },
            new[] { "9007199254740991", "0" },
            new[] { "9007199254740991", "9007199254740992" },
            new[] { "67108864", "67108865" },
            new[] { "1.0.0", "one" },
            new[] { "1.0.0", "1.00.0" },
            new[] { new string('A', 64), new string('A', 63) },
            new[] { new string('A', 64), new string('G', 64) },
        };
        using (CatalogUpdates updates = Launch())
        {
            // No manifest has been set yet, so the handler answers 404 and the result is
            // no-release rather than unavailable.
            Assert.Equal("no-release", (await updates.CheckAsync(download: false)).Status);
            foreach (string[] change in breaks)
            {
                server.Manifest = valid.Replace(change[0], change[1]);
                // The manifest is passed as the assertion message, so a failure shows which break
                // was accepted.
                Assert.True("unavailable" == (await updates.CheckAsync(download: false)).Status, server.Manifest);
            }
            server.Manifest = valid;
            // With download false only the manifest is checked. The revision shows that the
            // largest accepted value passes through unchanged.
            CatalogUpdateResult offer = await updates.CheckAsync(download: false);
            Assert.Equal("available", offer.Status);
            Assert.Equal(9007199254740991, offer.Revision);
        }
    }

    [Fact]
    public async Task ArchiveRules()
    {
        // LastIndexOf finds the second copy of the name, the one in the central directory after
        // the local header. Webp is 12 bytes, so that entry's recorded size drops from 12 to 11
        // while its data stays 12 bytes.
        byte[] shrunk = Zip(Release());
        // The central directory records the uncompressed size 22 bytes before the entry's name.
        shrunk[Latin1.GetString(shrunk).LastIndexOf("terrain/a1-b-surface.webp", StringComparison.Ordinal) - 22]--;
        string surfaceOnly = "{\"bodies\":{\"A1/B\":{\"surface\":\"a1-b-surface.webp\"}}}";
        // The cases cover archive structure (trailing bytes, sizes, attributes), the terrain index
        // and the images it references, and the shape of each JSON catalog. unchecked is needed
        // because 0xA1FF0000 is above int.MaxValue.
        Dictionary<string, byte[]> broken = new Dictionary<string, byte[]>
        {
            ["byte after footer"] = Zip(Release()).Concat(new byte[1]).ToArray(),
            ["entry over 32 MiB"] = Zip(Release(f => f["terrain/a1-b-surface.webp"] = Webp.PadRight(33554433, '\0'))),
            ["recorded size short"] = shrunk,
            ["directory"] = Zip(Release(), 16),
            ["link"] = Zip(Release(), unchecked((int)0xA1FF0000)),
            ["missing catalog"] = Zip(Release(f => f.Remove("loot.json"))),
            ["no atlas bodies"] = Zip(Release(f => { f["terrain/index.json"] = "{\"bodies\":{}}"; f.Remove("terrain/a1-b-surface.webp"); f.Remove("terrain/a1-b-biome.png"); })),
            ["atlas body key"] = Zip(Release(f => f["terrain/index.json"] = BiomeIndex.Replace("A1/B", "a1/b"))),
            ["surface name"] = Zip(Release(f => { f["terrain/index.json"] = BiomeIndex.Replace("a1-b-s", "a1-c-s"); f["terrain/a1-c-surface.webp"] = Webp; f.Remove("terrain/a1-b-surface.webp"); })),
            ["referenced image missing"] = Zip(Release(f => f.Remove("terrain/a1-b-biome.png"))),
            ["image not referenced"] = Zip(Release(f => f["terrain/index.json"] = surfaceOnly)),
            ["surface header"] = Zip(Release(f => f["terrain/a1-b-surface.webp"] = Webp.Replace('W', 'V'))),
            ["biome header"] = Zip(Release(f => f["terrain/a1-b-biome.png"] = Webp)),
            ["object for array"] = Zip(Release(f => f["jump-gates.json"] = "{\"a\":1}")),
            ["empty object"] = Zip(Release(f => f["bodies.json"] = "{}")),
            ["missing list"] = Zip(Release(f => f["commodities.json"] = "{\"commodities\":[],\"terminals\":[]}")),
            ["shops source"] = Zip(Release(f => f["shops.json"] = f["shops.json"].Replace("UEX", "uex"))),
            ["no mission labels"] = Zip(Release(f => f["mission-labels.json"] = "{\"schemaVersion\":1,\"build\":{},\"entries\":[]}")),
            ["too many mission labels"] = Zip(Release(f => f["mission-labels.json"] = "{\"schemaVersion\":1,\"build\":{},\"entries\":[" + string.Join(",", Enumerable.Repeat("1", 10001)) + "]}")),
        };
        // One instance checks every case. All cases publish revision 5, so the final ready result
        // shows that a failed revision can still be staged later when its archive is valid.
        using (CatalogUpdates updates = Launch())
        {
            foreach (KeyValuePair<string, byte[]> archive in broken)
            {
                Publish(archive.Value);
                Assert.True("unavailable" == (await updates.CheckAsync()).Status, archive.Key);
            }
            Publish(Zip(Release()));
            Assert.Equal("ready", (await updates.CheckAsync()).Status);
        }
    }

    [Fact]
    public async Task FailedDownloadsLeaveNothingStaged()
    {
        byte[] archive = Zip(Release());
        // Without a Content-Length header the client learns the body length only by reading it.
        // The manifest's byte count and hash are then the only checks left.
        server.Unsized = true;
        using (CatalogUpdates updates = Launch())
        {
            // Each pass serves a body one byte short and then one byte long against a manifest
            // written for the full archive.
            foreach (byte[] body in new[] { archive.Take(archive.Length - 1).ToArray(), archive.Concat(new byte[1]).ToArray() })
            {
                Publish(archive);
                server.Archive = body;
                Assert.Equal("unavailable", (await updates.CheckAsync()).Status);
            }
            // The staging folder must exist, because Directory.GetFiles throws otherwise, but no
            // partial archive may remain in it.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "profile", "CatalogUpdates")));
            server.Archive = archive;
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // The handler calls Downloading before it checks the token, so the cancel lands
                // during the archive request.
                server.Downloading = cancel.Cancel;
                Assert.Equal("cancelled", (await updates.CheckAsync(cancellation: cancel.Token)).Status);
            }
        }
    }

    [Fact]
    public async Task StagedDataIsTriedThenConfirmed()
    {
        Publish(Zip(Release()));
        using (CatalogUpdates updates = Launch())
        {
            // The first check stages revision 5 but does not switch to it: ActiveRevision stays 0
            // until a later launch.
            CatalogUpdateResult staged = await updates.CheckAsync();
            Assert.Equal("ready", staged.Status);
            Assert.Equal(5, staged.Revision);
            Assert.Equal(0, updates.ActiveRevision);
            // Checking again while revision 5 is staged gives ready without downloading again, as
            // Downloads stays at 1.
            Assert.Equal("ready", (await updates.CheckAsync()).Status);
            Assert.Equal(1, server.Downloads);
        }
        string web;
        using (CatalogUpdates updates = Launch())
        {
            // The second launch runs the staged data on trial. Its WebRoot merges the data folder
            // with a copy of the app's web files.
            web = updates.WebRoot;
            Assert.True(updates.TestingCatalog);
            Assert.Equal(5, updates.ActiveRevision);
            Assert.True(File.Exists(Path.Combine(web, "data", "terrain", "a1-b-biome.png")));
            Assert.True(File.Exists(Path.Combine(web, "app", "index.html")));
            updates.ConfirmStartup();
            Assert.False(updates.TestingCatalog);
        }
        // The trial WebRoot is removed when its instance is disposed, even after confirmation.
        Assert.False(Directory.Exists(web));
        using (CatalogUpdates updates = Launch())
        {
            Assert.False(updates.TestingCatalog);
            Assert.Equal(5, updates.ActiveRevision);
            // Once confirmed, revision 5 is active and stays out of trial, so the same manifest
            // now reports current.
            Assert.Equal("current", (await updates.CheckAsync()).Status);
            // This manifest is for revision 5 again, but its hash and size fit neither the
            // installed data nor the served archive.
            server.Manifest = Manifest(new byte[1]);
            Assert.Equal("unavailable", (await updates.CheckAsync()).Status);
            // The app is at 1.0.0, so a minimum of 2.0.0 gives app-update-required. The result
            // still reports revision 6.
            Publish(Zip(Release()), 6, "2.0.0");
            CatalogUpdateResult newer = await updates.CheckAsync();
            Assert.Equal("app-update-required", newer.Status);
            Assert.Equal(6, newer.Revision);
        }
    }

    [Fact]
    public async Task FailedTrialIsRecoveredAndRejected()
    {
        Publish(Zip(Release()));
        using (CatalogUpdates updates = Launch())
        {
            // This launch stages revision 5, and the next two launches run it on trial without
            // confirming.
            Assert.Equal("ready", (await updates.CheckAsync()).Status);
        }
        using (CatalogUpdates updates = Launch())
        {
            Assert.True(updates.TestingCatalog);
            // CancelStartup ends this trial launch without rejecting the revision: the next launch
            // is still on trial.
            updates.CancelStartup();
        }
        using (CatalogUpdates updates = Launch())
        {
            Assert.True(updates.TestingCatalog);
        }
        // After a cancelled trial and an unconfirmed trial, this launch rejects revision 5 and
        // returns to revision 0.
        using (CatalogUpdates updates = Launch())
        {
            Assert.False(updates.TestingCatalog);
            Assert.Equal(0, updates.ActiveRevision);
            Assert.Equal(5, updates.RejectedRevision);
            CatalogUpdateResult rejected = await updates.CheckAsync();
            Assert.Equal("rejected", rejected.Status);
            Assert.Equal(5, rejected.Revision);
            // retryFailed stages the rejected revision again, which puts the next launch back on
            // trial.
            Assert.Equal("ready", (await updates.CheckAsync(retryFailed: true)).Status);
        }
        using (CatalogUpdates updates = Launch())
        {
            Assert.True(updates.TestingCatalog);
            // RecoverStartup rejects the trial at once, within the same launch. WebRoot goes back
            // to the installed app/web folder.
            Assert.True(updates.RecoverStartup());
            Assert.Equal(0, updates.ActiveRevision);
            Assert.Equal(5, updates.RejectedRevision);
            Assert.Equal(Path.Combine(root, "app", "web"), updates.WebRoot);
            Assert.Equal("rejected", (await updates.CheckAsync()).Status);
        }
    }

    /// <summary>
    /// Serves the manifest at /data/current.json and the archive at its revision's path; anything else is 404.
    /// </summary>
    private sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// Manifest is null until a test sets it, and ArchivePath is null until Publish. A null
        /// path never equals a request path, so the handler answers 404 until then.
        /// </summary>
        internal string Manifest;
        internal byte[] Archive;
        internal string ArchivePath;
        internal bool Unsized;
        /// <summary>
        /// Counts requests for the archive, including requests that are then cancelled.
        /// </summary>
        internal int Downloads;
        internal Action Downloading;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            HttpResponseMessage reply = new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request, Content = new ByteArrayContent(new byte[0]) };
            string path = request.RequestUri.AbsolutePath;
            if (path == "/data/current.json" && Manifest != null)
            {
                reply.StatusCode = HttpStatusCode.OK;
                reply.Content = new StringContent(Manifest);
            }
            else if (path == ArchivePath)
            {
                Downloads++;
                Downloading?.Invoke();
                token.ThrowIfCancellationRequested();
                reply.StatusCode = HttpStatusCode.OK;
                reply.Content = new ByteArrayContent(Archive);
                // Unsized drops Content-Length for FailedDownloadsLeaveNothingStaged.
                reply.Content.Headers.ContentLength = Unsized ? null : (long?)Archive.Length;
            }
            return Task.FromResult(reply);
        }
    }
}
