/*
 * Keeps a versioned game-data catalog up to date. It fetches a small JSON manifest from a remote
 * root, downloads the zip archive that manifest describes, checks the archive's size and SHA-256
 * and every entry's name, size and content shape, and stores it as a pending package in the
 * profile folder. At construction, a newer compatible pending package is extracted as a trial into
 * a fresh session folder, next to copies of the bundled app and src trees, and WebRoot points
 * there; otherwise the confirmed package or the bundled web folder is served. A trial marker is
 * written before loading, so a launch that dies midway makes the next construction skip that
 * revision. The host settles a trial with ConfirmStartup, RecoverStartup or CancelStartup, and
 * Close or Dispose removes the session folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Manifest state is changed both by CheckAsync and by the startup methods; checkGate serializes
/// only CheckAsync calls, not the startup methods.
/// </summary>
internal sealed class CatalogUpdates : IDisposable
{
    /// <summary>
    /// Size caps in bytes: the manifest is limited to 8 KiB, the downloaded archive to 64 MiB, the
    /// total uncompressed payload to 128 MiB and any single entry to 32 MiB; an archive holds at
    /// most 2048 entries.
    /// </summary>
    private const int ManifestLimit = 8192;
    private const int ArchiveLimit = 67108864;
    private const int PayloadLimit = 134217728;
    private const int EntryLimit = 33554432;
    private const int EntryCountLimit = 2048;
    /// <summary>
    /// Largest accepted revision, which is 2^53 − 1.
    /// </summary>
    private const long RevisionLimit = 9007199254740991;
    private const string ShopsFile = "shops.json";
    /// <summary>
    /// Strict UTF-8: invalid byte sequences throw instead of becoming replacement characters, so a
    /// corrupt manifest or catalog fails to parse.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Exactly 64 hex digits. \A and \z anchor the whole string, so a trailing newline does not
    /// pass.
    /// </summary>
    private static readonly Regex HashFormat = new Regex("\\A[a-fA-F0-9]{64}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only lower-case, dash-separated terrain image names ending in one of two fixed suffixes are
    /// accepted, for example terrain/ab1-c2-surface.webp. No accepted name can contain a parent
    /// segment.
    /// </summary>
    private static readonly Regex AtlasImage = new Regex("\\Aterrain/[a-z0-9]+-[a-z0-9]+-(surface\\.webp|biome\\.png)\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Body keys in terrain/index.json: two upper-case alphanumeric parts joined by a single slash,
    /// for example AB1/C2.
    /// </summary>
    private static readonly Regex AtlasBody = new Regex("\\A[A-Z0-9]+/[A-Z0-9]+\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Every archive must contain all of these files; shops.json is the only optional JSON file.
    /// </summary>
    private static readonly string[] RootFiles = new string[] { "blueprints.json", "bodies.json", "catalog.json", "collecting.json", "commodities.json", "jump-gates.json", "loot.json", "mining.json", "mission-labels.json", "off-map-space.json", "off-map-surface.json", "sights-surface.json", "sights-urban.json", "terrain/index.json" };
    private static readonly HashSet<string> Required = new HashSet<string>(RootFiles, StringComparer.Ordinal);
    /// <summary>
    /// Files whose top-level JSON value must be an array; every other root file must be a non-empty
    /// object.
    /// </summary>
    private static readonly HashSet<string> Arrays = new HashSet<string>(new string[] { "jump-gates.json", "off-map-space.json", "off-map-surface.json", "sights-surface.json", "sights-urban.json" }, StringComparer.Ordinal);

    /// <summary>
    /// The web folder shipped beside the application. It is served when no downloaded catalog is
    /// loaded, and its app and src trees are copied into each session.
    /// </summary>
    private readonly string bundledWeb;
    /// <summary>
    /// Absolute catalog folder under the profile; every manifest, package, part file and session
    /// folder lives beneath it.
    /// </summary>
    private readonly string store;
    /// <summary>
    /// pending.json names the newest verified download waiting for the next construction. Its name
    /// carries no app version, so every app version shares it.
    /// </summary>
    private readonly string pendingPath;
    /// <summary>
    /// The confirmed and trial manifest files carry the three-part app version in their names, so
    /// each app version keeps its own confirmed catalog and its own trial marker.
    /// </summary>
    private readonly string confirmedPath;
    private readonly string trialPath;
    private readonly string sessions;
    private readonly Version appVersion;
    private readonly Uri resourceRoot;
    private readonly HttpClient http;
    /// <summary>
    /// Starts with one free slot; CheckAsync takes it without waiting.
    /// </summary>
    private readonly SemaphoreSlim checkGate = new SemaphoreSlim(1);
    /// <summary>
    /// Caps JSON text at the per-entry size limit and nesting at 128 levels, both for manifests and
    /// for catalog files.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = EntryLimit, RecursionLimit = 128 };
    /// <summary>
    /// Manifest of the catalog being served. It is null when the bundled web folder is served
    /// without a compatible baseline.
    /// </summary>
    private Manifest activeManifest;
    /// <summary>
    /// Comes from catalog-baseline.json in the app folder and is kept only when compatible. Its
    /// revision is the floor that pending and downloaded revisions must exceed.
    /// </summary>
    private readonly Manifest baselineManifest;
    private Manifest confirmedManifest;
    /// <summary>
    /// Set only by a successful trial TryLoad, and cleared by ConfirmStartup or RecoverStartup.
    /// </summary>
    private Manifest trialManifest;
    /// <summary>
    /// The manifest that passed the last CheckAsync checks. A later call with useOffer reuses it
    /// instead of fetching current.json again.
    /// </summary>
    private Manifest offeredManifest;
    /// <summary>
    /// Session folder created by the latest TryLoad; RemoveSession deletes it and resets this to
    /// null.
    /// </summary>
    private string session;
    /// <summary>
    /// Starts at the bundled web folder and is switched to a session's web folder only after a
    /// complete TryLoad.
    /// </summary>
    internal string WebRoot { get; private set; }
    internal long ActiveRevision { get; private set; }
    /// <summary>
    /// True from a successful trial load until ConfirmStartup or RecoverStartup ends the trial.
    /// </summary>
    internal bool TestingCatalog { get { return trialManifest != null; } }
    internal string RecoveryNotice { get; private set; }
    /// <summary>
    /// Both this and RecoveryNotice are set only by ReportRecovery, and nothing here clears them.
    /// </summary>
    internal long RejectedRevision { get; private set; }

    /// <summary>
    /// Uses OVERLAY_CATALOG_ROOT when it is set, otherwise a fixed remote root. The handler turns
    /// off redirects, so a redirect arrives as a non-200 reply that ValidateResponse rejects. It
    /// also turns off transparent decompression, so a compressed body keeps its Content-Encoding
    /// header, which is rejected too.
    /// </summary>
    internal CatalogUpdates(string appFolder, string profileFolder, Version appVersion)
        : this(appFolder, profileFolder, appVersion, new Uri(Environment.GetEnvironmentVariable("OVERLAY_CATALOG_ROOT") ?? "https://catalog-host.example/downloads/game-overlay-data/"), new HttpClientHandler {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            UseDefaultCredentials = false
        })
    {
    }

    /// <summary>
    /// Works out every store path, reads the baseline, confirmed and pending manifests, and decides
    /// what to serve. A newer, compatible, untried pending package is loaded as a trial. Otherwise
    /// recovery is reported when that pending package was skipped, and the confirmed catalog or the
    /// bundled folder is restored.
    /// </summary>
    internal CatalogUpdates(string appFolder, string profileFolder, Version appVersion, Uri resourceRoot, HttpMessageHandler handler)
    {
        bundledWeb = Path.Combine(appFolder, "web");
        WebRoot = bundledWeb;
        this.appVersion = appVersion;
        this.resourceRoot = resourceRoot;
        // The client has no timeout of its own; CheckAsync bounds each check with a 60-second
        // cancellation.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        store = Path.GetFullPath(Path.Combine(profileFolder, "CatalogUpdates"));
        pendingPath = Path.Combine(store, "pending.json");
        confirmedPath = Path.Combine(store, "confirmed-" + appVersion.ToString(3) + ".json");
        trialPath = Path.Combine(store, "trial-" + appVersion.ToString(3) + ".json");
        sessions = Path.Combine(store, "sessions");
        // A missing, oversized or malformed baseline yields null, and the bundled data then counts
        // as revision 0.
        Manifest baseline = TryReadManifest(appFolder, Path.Combine(appFolder, "catalog-baseline.json"));
        if (baseline != null && Compatible(baseline))
        {
            baselineManifest = baseline;
        }
        confirmedManifest = TryReadManifest(store, confirmedPath);
        Manifest pending = TryPending();
        long highest = baselineManifest == null ? 0 : baselineManifest.revision;
        long highestConfirmed = confirmedManifest != null && Compatible(confirmedManifest) ? confirmedManifest.revision : 0;
        // Pending must be newer than both the baseline and a compatible confirmed manifest.
        // Example: with baseline 10, confirmed 12 and pending 15, revision 15 starts a trial; with
        // pending 12, pending is ignored and confirmed 12 loads instead.
        if (pending != null && pending.revision > Math.Max(highest, highestConfirmed) && Compatible(pending))
        {
            // A trial marker for the same revision and package means an earlier launch already
            // tried it, so it is not loaded again.
            if (!WasTried(pending) && TryLoad(pending, true))
            {
                return;
            }
            // Reached when pending was already tried or when its trial load failed; the confirmed
            // catalog is then restored below.
            ReportRecovery(pending);
        }
        RestoreConfirmed();
    }

    /// <summary>
    /// Fetches and vets the remote manifest. When download is true it also downloads, verifies and
    /// stages the archive as pending; the new data is used only after the next construction.
    /// Recoverable failures return a cancelled or unavailable status instead of throwing, and so
    /// does a revision whose package changed after publication.
    /// </summary>
    internal async Task<CatalogUpdateResult> CheckAsync(IProgress<CatalogTransferProgress> progress = null, CancellationToken cancellation = default(CancellationToken), bool download = true, bool useOffer = false, bool retryFailed = false)
    {
        // A zero-timeout wait, so an overlapping call returns checking at once instead of
        // queueing.
        if (!await checkGate.WaitAsync(0).ConfigureAwait(false))
        {
            return Result("checking", ActiveRevision, "A catalog check is already running.");
        }
        string incoming = null;
        try
        {
            using (CancellationTokenSource tokens = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // This also cancels on timeout. A timeout leaves the caller's token uncancelled,
                // so it ends as unavailable rather than cancelled.
                tokens.CancelAfter(TimeSpan.FromSeconds(60));
                CancellationToken token = tokens.Token;
                token.ThrowIfCancellationRequested();
                Manifest manifest = useOffer ? offeredManifest : null;
                if (manifest == null)
                {
                    string text = await ReadManifestAsync(tokens.Token).ConfigureAwait(false);
                    if (text != null)
                    {
                        manifest = ParseManifest(text);
                    }
                }
                // Cleared before the checks below, so a manifest that turns out current,
                // incompatible or rejected is not offered again; it is set again only after those
                // checks pass.
                offeredManifest = null;
                if (manifest == null)
                {
                    return Result("no-release", ActiveRevision, "No catalog refresh is available.");
                }
                // The same revision number with a different hash, size or minimum version means
                // the published release was altered. The exception is caught below and reported as
                // unavailable.
                if (activeManifest != null && manifest.revision == ActiveRevision && !SamePackage(activeManifest, manifest))
                {
                    throw new InvalidDataException("A catalog revision changed after publication.");
                }
                if (manifest.revision <= ActiveRevision)
                {
                    return Result("current", ActiveRevision, "Game data is current.");
                }
                if (!Compatible(manifest))
                {
                    return Result("app-update-required", manifest.revision, "This data refresh requires a newer JumpGuide Game Overlay.");
                }
                // A revision that already failed a trial on this app version is offered again only
                // when retryFailed is set.
                bool tried = WasTried(manifest);
                if (tried && !retryFailed)
                {
                    return Result("rejected", manifest.revision, "This data refresh could not start. Your previous guide data is still available.");
                }
                offeredManifest = manifest;
                Manifest pending = TryPending();
                // Applies the same republication check to the stored pending manifest.
                if (pending != null && pending.revision == manifest.revision && !SamePackage(pending, manifest))
                {
                    throw new InvalidDataException("A catalog revision changed after publication.");
                }
                // A pending package at this revision or a newer one that still verifies on disk
                // makes the download unnecessary.
                if (pending != null && pending.revision >= manifest.revision && Compatible(pending) && !WasTried(pending) && PackageMatches(pending))
                {
                    return Result("ready", pending.revision, "Game data is ready for the next JumpGuide launch.");
                }
                if (!download)
                {
                    return Result("available", manifest.revision, tried ? "Retry the last guide data refresh." : "New guide data is available.");
                }
                Directory.CreateDirectory(store);
                // Refuses a store folder that is a reparse point before anything is written into
                // it.
                RejectLink(store);
                // The part file gets a unique name inside the store, so MoveIntoPlace stays within
                // one folder.
                incoming = Path.Combine(store, ".incoming-" + Guid.NewGuid().ToString("N") + ".part");
                await DownloadAsync(manifest, incoming, tokens.Token, progress).ConfigureAwait(false);
                tokens.Token.ThrowIfCancellationRequested();
                if (progress != null)
                {
                    progress.Report(new CatalogTransferProgress("verifying", manifest.bytes, manifest.bytes));
                }
                // A validation-only pass: with no destination, ReadArchive checks the zip layout,
                // the JSON shapes and the image headers without extracting anything.
                using (FileStream file = OpenVerified(manifest, incoming))
                {
                    ReadArchive(file, null);
                }
                tokens.Token.ThrowIfCancellationRequested();
                string package = PackagePath(manifest);
                // The package is moved into place before pending.json is rewritten, so pending
                // never names a package that is not yet on disk.
                MoveIntoPlace(incoming, package);
                SaveManifest(manifest, pendingPath);
                // Deleting the trial marker lets the next construction try the retried revision
                // again.
                if (tried)
                {
                    File.Delete(trialPath);
                }
                // The superseded pending package is deleted unless the confirmed catalog still
                // uses that revision.
                if (pending != null && pending.revision != manifest.revision)
                {
                    if (confirmedManifest == null || pending.revision != confirmedManifest.revision)
                    {
                        TryDeleteFile(PackagePath(pending));
                    }
                }
                return Result("ready", manifest.revision, "Game data is ready for the next JumpGuide launch.");
            }
        }
        catch (Exception error)
        {
            // Unrecognized exception types propagate; the finally block still deletes the part
            // file and releases the gate.
            if (!Recoverable(error))
            {
                throw;
            }
            // Only the caller's token tells a user cancel apart from the internal timeout.
            if (cancellation.IsCancellationRequested)
            {
                return Result("cancelled", ActiveRevision, "The data download was cancelled.");
            }
            return Result("unavailable", ActiveRevision, "The data refresh could not be verified. Your current data is still available.");
        }
        finally
        {
            if (incoming != null)
            {
                // After a successful move the part file is already gone, and File.Delete ignores a
                // missing file.
                TryDeleteFile(incoming);
            }
            checkGate.Release();
        }
    }

    /// <summary>
    /// True when this app version's trial marker names the same revision and package. A missing or
    /// unreadable marker counts as not tried.
    /// </summary>
    private bool WasTried(Manifest candidate)
    {
        Manifest tried = TryReadManifest(store, trialPath);
        return tried != null && tried.revision == candidate.revision && SamePackage(tried, candidate);
    }

    /// <summary>
    /// Drops any session and falls back to the baseline revision with the bundled web folder. It
    /// then loads the confirmed catalog when that is newer and compatible; if that load fails, the
    /// bundled folder stays in use.
    /// </summary>
    private void RestoreConfirmed()
    {
        RemoveSession();
        activeManifest = baselineManifest;
        ActiveRevision = baselineManifest == null ? 0 : baselineManifest.revision;
        WebRoot = bundledWeb;
        if (confirmedManifest != null && confirmedManifest.revision > ActiveRevision && Compatible(confirmedManifest))
        {
            TryLoad(confirmedManifest, false);
        }
    }

    /// <summary>
    /// Extracts a verified package into a new session folder and makes it the active catalog. It
    /// returns false after a recoverable failure, leaving the previous active state untouched apart
    /// from the session being removed.
    /// </summary>
    private bool TryLoad(Manifest manifest, bool trial)
    {
        try
        {
            if (trial)
            {
                // The marker is written before anything else, so a crash during extraction or
                // later startup leaves it behind, and WasTried then skips this revision.
                SaveManifest(manifest, trialPath);
            }
            string folder = Path.Combine(sessions, "session-" + Guid.NewGuid().ToString("N"));
            string web = Path.Combine(folder, "web");
            // The stream checked by OpenVerified stays open with read-only sharing during
            // extraction, so no other writer can change the package between hashing and
            // extracting.
            using (FileStream file = OpenVerified(manifest, PackagePath(manifest)))
            {
                Directory.CreateDirectory(sessions);
                RejectLink(sessions);
                Directory.CreateDirectory(folder);
                // Recorded before extraction, so a failure midway lets RemoveSession delete the
                // partial folder.
                session = folder;
                ReadArchive(file, Path.Combine(web, "data"));
                // The session web folder combines the downloaded data with copies of the bundled
                // app and src trees.
                CopyTree(Path.Combine(bundledWeb, "app"), Path.Combine(web, "app"));
                CopyTree(Path.Combine(bundledWeb, "src"), Path.Combine(web, "src"));
            }
            // The active state changes only after every step above has succeeded.
            activeManifest = manifest;
            ActiveRevision = manifest.revision;
            WebRoot = web;
            if (trial)
            {
                trialManifest = manifest;
            }
            return true;
        }
        catch (Exception error)
        {
            if (!Recoverable(error))
            {
                throw;
            }
            // The trial marker written above is kept on failure, so WasTried rejects this revision
            // next time.
            RemoveSession();
            return false;
        }
    }

    /// <summary>
    /// Promotes a running trial to the confirmed catalog for this app version, removes the trial
    /// marker and deletes the previously confirmed package file. A recoverable failure leaves the
    /// files as they were, but the trial still ends in memory.
    /// </summary>
    internal void ConfirmStartup()
    {
        if (!TestingCatalog)
        {
            return;
        }
        try
        {
            SaveManifest(trialManifest, confirmedPath);
            Manifest previous = confirmedManifest;
            confirmedManifest = trialManifest;
            TryDeleteFile(trialPath);
            if (previous != null && previous.revision != confirmedManifest.revision)
            {
                // The old package is deleted only when it belongs to a different revision.
                TryDeleteFile(PackagePath(previous));
            }
        }
        catch (Exception error)
        {
            if (!Recoverable(error))
            {
                throw;
            }
        }
        finally
        {
            trialManifest = null;
        }
    }

    /// <summary>
    /// Abandons a running trial: it records the failure notice and falls back to the confirmed
    /// catalog or the bundled folder. It returns false when no trial is active. The trial marker is
    /// kept, so later constructions skip this revision.
    /// </summary>
    internal bool RecoverStartup()
    {
        if (!TestingCatalog)
        {
            return false;
        }
        ReportRecovery(trialManifest);
        trialManifest = null;
        RestoreConfirmed();
        return true;
    }

    /// <summary>
    /// Deletes the trial marker without confirming, so the next construction treats the pending
    /// revision as untried and loads it again. The trial state in memory is not changed.
    /// </summary>
    internal void CancelStartup()
    {
        if (TestingCatalog)
        {
            TryDeleteFile(trialPath);
        }
    }

    private void ReportRecovery(Manifest failed)
    {
        RejectedRevision = failed.revision;
        RecoveryNotice = "The new guide data could not start. JumpGuide is using the previous data.";
    }

    /// <summary>
    /// Fetches current.json under the resource root. A 404 means nothing is published and yields
    /// null; any other non-200 reply, a compressed body or a body over 8 KiB throws.
    /// </summary>
    private async Task<string> ReadManifestAsync(CancellationToken token)
    {
        using (HttpResponseMessage reply = await FetchAsync(new Uri(resourceRoot, "current.json"), token).ConfigureAwait(false))
        {
            if (reply.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            ValidateResponse(reply, ManifestLimit, null);
            using (Stream stream = await reply.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream buffer = new MemoryStream())
            {
                await CopyNetworkAsync(stream, buffer, ManifestLimit, token).ConfigureAwait(false);
                // Strict decoding throws on invalid UTF-8, and the exception is treated as
                // recoverable.
                return Utf8.GetString(buffer.ToArray());
            }
        }
    }

    /// <summary>
    /// Streams the revision's catalogs.zip to a new file and requires the body to be exactly the
    /// manifest's byte count.
    /// </summary>
    private async Task DownloadAsync(Manifest manifest, string file, CancellationToken token, IProgress<CatalogTransferProgress> progress)
    {
        // Example: revision 42 resolves to 42/catalogs.zip under the resource root.
        Uri source = new Uri(resourceRoot, manifest.revision.ToString(CultureInfo.InvariantCulture) + "/catalogs.zip");
        using (HttpResponseMessage reply = await FetchAsync(source, token).ConfigureAwait(false))
        {
            ValidateResponse(reply, ArchiveLimit, manifest.bytes);
            using (Stream stream = await reply.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (FileStream output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                Action<long> reportBytes = null;
                if (progress != null)
                {
                    progress.Report(new CatalogTransferProgress("downloading", 0, manifest.bytes));
                    Stopwatch interval = Stopwatch.StartNew();
                    // Reports are throttled to at most one every 125 ms, and the final full-size
                    // report is left to the code after the flush. Example: with the timer started
                    // at 0, a read at 300 ms reports and restarts the timer, while a read at 350
                    // ms is skipped.
                    reportBytes = delegate (long received)
                    {
                        if (received >= manifest.bytes || interval.ElapsedMilliseconds < 125)
                        {
                            return;
                        }
                        interval.Restart();
                        progress.Report(new CatalogTransferProgress("downloading", received, manifest.bytes));
                    };
                }
                // The limit is the manifest size, so an oversized body throws while copying, and
                // the check below catches a short one.
                long copied = await CopyNetworkAsync(stream, output, manifest.bytes, token, reportBytes).ConfigureAwait(false);
                if (copied != manifest.bytes)
                {
                    throw new InvalidDataException("Catalog download length differs from its manifest.");
                }
                // Flushed to disk before verification and before the move into place.
                output.Flush(true);
                if (progress != null)
                {
                    progress.Report(new CatalogTransferProgress("downloading", copied, manifest.bytes));
                }
            }
        }
    }

    /// <summary>
    /// Reads headers only, so the body can be streamed afterwards. The reply's request URI must
    /// equal the one requested; on a mismatch the reply is disposed and an exception is thrown.
    /// </summary>
    private async Task<HttpResponseMessage> FetchAsync(Uri uri, CancellationToken token)
    {
        HttpResponseMessage reply = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (reply.RequestMessage == null || reply.RequestMessage.RequestUri != uri)
        {
            reply.Dispose();
            throw new InvalidDataException("Unexpected source for catalog content.");
        }
        return reply;
    }

    /// <summary>
    /// Accepts only status 200 with no Content-Encoding. A missing Content-Length passes and leaves
    /// the copy loop to enforce the limit; a declared length must be within 1..limit and, when
    /// exact is given, equal to it.
    /// </summary>
    private static void ValidateResponse(HttpResponseMessage reply, long limit, long? exact)
    {
        long? length = reply.Content.Headers.ContentLength;
        if (reply.StatusCode != HttpStatusCode.OK || reply.Content.Headers.ContentEncoding.Count != 0 || (length.HasValue && (length.Value <= 0 || length.Value > limit || (exact.HasValue && length.Value != exact.Value))))
        {
            throw new InvalidDataException("Unexpected catalog response.");
        }
    }

    /// <summary>
    /// Copies until the end of the stream and returns the byte count. The limit is checked before
    /// each chunk is written, so the output never holds more than limit bytes; reportBytes receives
    /// the running total after each write.
    /// </summary>
    private static async Task<long> CopyNetworkAsync(Stream input, Stream output, long limit, CancellationToken token, Action<long> reportBytes = null)
    {
        byte[] buffer = new byte[65536];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > limit)
            {
                throw new InvalidDataException("Catalog response exceeds its size limit.");
            }
            await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
            if (reportBytes != null)
            {
                reportBytes(total);
            }
        }
        return total;
    }

    /// <summary>
    /// A missing or invalid pending.json reads as null.
    /// </summary>
    private Manifest TryPending()
    {
        return TryReadManifest(store, pendingPath);
    }

    /// <summary>
    /// Returns null instead of throwing for a missing, empty, oversized or malformed file and for a
    /// linked folder or file; only unrecognized exception types escape.
    /// </summary>
    private Manifest TryReadManifest(string folder, string path)
    {
        try
        {
            RejectLink(folder);
            RejectLink(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length <= 0 || stream.Length > ManifestLimit)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream, Utf8))
                {
                    return ParseManifest(reader.ReadToEnd());
                }
            }
        }
        catch (Exception error)
        {
            if (!Recoverable(error))
            {
                throw;
            }
            return null;
        }
    }

    /// <summary>
    /// Accepts only the exact five-field manifest shape and returns a normalized copy; anything
    /// else throws InvalidDataException.
    /// </summary>
    private Manifest ParseManifest(string text)
    {
        Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(text);
        long schema;
        long revision;
        long bytes;
        // A count of 5 together with the five named keys allows no extra keys. schema accepts only
        // 1, because its maximum is 1 and WholeNumber requires a value above zero.
        if (data == null || data.Count != 5 || !WholeNumber(data, "schema", 1, out schema) || !WholeNumber(data, "revision", RevisionLimit, out revision) || !WholeNumber(data, "bytes", ArchiveLimit, out bytes))
        {
            throw new InvalidDataException("Invalid catalog manifest.");
        }
        string versionText = StringValue(data, "minAppVersion");
        string hash = StringValue(data, "sha256");
        Version minimum;
        if (!Version.TryParse(versionText, out minimum) || minimum.Build < 0 || minimum.Revision != -1 || versionText != minimum.ToString(3) || hash == null || !HashFormat.IsMatch(hash))
        {
            throw new InvalidDataException("Invalid catalog manifest.");
        }
        // The hash is stored in lower case, so SamePackage and the package file name do not depend
        // on the case used when publishing.
        return new Manifest { schema = 1, revision = revision, bytes = bytes, minAppVersion = versionText, sha256 = hash.ToLowerInvariant() };
    }

    /// <summary>
    /// Only int or long JSON values count, so fractional, string and boolean values fail, and the
    /// result must lie in 1..max.
    /// </summary>
    private static bool WholeNumber(Dictionary<string, object> data, string key, long max, out long number)
    {
        number = 0;
        object value;
        if (!data.TryGetValue(key, out value) || (!(value is int) && !(value is long)))
        {
            return false;
        }
        number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
        return number > 0 && number <= max;
    }

    /// <summary>
    /// Example: a minimum of 2.4.0 accepts app version 2.4.0 and later.
    /// </summary>
    private bool Compatible(Manifest manifest)
    {
        return appVersion >= new Version(manifest.minAppVersion);
    }

    /// <summary>
    /// The revision and hash in the file name keep different revisions and republished content
    /// apart, for example catalogs-42-&lt;hash&gt;.zip in the store.
    /// </summary>
    private string PackagePath(Manifest manifest)
    {
        return Path.Combine(store, "catalogs-" + manifest.revision.ToString(CultureInfo.InvariantCulture) + "-" + manifest.sha256 + ".zip");
    }

    /// <summary>
    /// True only when the stored package file exists, is not a link, and matches the manifest's
    /// size and hash.
    /// </summary>
    private bool PackageMatches(Manifest manifest)
    {
        try
        {
            using (OpenVerified(manifest, PackagePath(manifest)))
            {
                return true;
            }
        }
        catch (Exception error)
        {
            if (!Recoverable(error))
            {
                throw;
            }
            return false;
        }
    }

    /// <summary>
    /// Checks the file's length and SHA-256 against the manifest and returns the stream rewound to
    /// 0; the caller owns it and must dispose it. On any failure the stream is disposed before the
    /// exception propagates.
    /// </summary>
    private static FileStream OpenVerified(Manifest manifest, string path)
    {
        RejectLink(path);
        FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        try
        {
            if (stream.Length != manifest.bytes)
            {
                throw new InvalidDataException("The catalog archive size does not match.");
            }
            using (SHA256 hash = SHA256.Create())
            {
                // BitConverter produces upper-case hex with dashes; removing the dashes and
                // comparing without regard to case matches the lower-case manifest hash.
                string value = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(value, manifest.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The catalog archive checksum does not match.");
                }
            }
            stream.Position = 0;
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks a whole catalog archive: footer, entry names and sizes, required files, JSON shapes
    /// and atlas image references. With a destination it extracts every entry; with null it only
    /// validates. The stream must be seekable, and it is left open.
    /// </summary>
    private void ReadArchive(Stream file, string destination)
    {
        // The raw footer's entry count is compared with what ZipArchive reports, so an archive
        // whose footer and central directory disagree is rejected.
        int expected = ReadZipCount(file);
        using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Read, true, Utf8))
        {
            if (archive.Entries.Count != expected)
            {
                throw new InvalidDataException("Wrong number of catalog archive entries.");
            }
            Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName;
                // Rejects unknown names, duplicates, empty or oversized entries, entries flagged
                // as directories or reparse points, and entries whose upper attribute bits carry
                // one specific masked file-type value.
                if (!(Required.Contains(name) || name == ShopsFile || AtlasImage.IsMatch(name)) || entries.ContainsKey(name) || entry.Length <= 0 || entry.Length > EntryLimit || (entry.ExternalAttributes & (int)(FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || ((entry.ExternalAttributes >> 16) & 61440) == 40960)
                {
                    throw new InvalidDataException("Unexpected file in the catalog archive.");
                }
                // The sum uses the recorded uncompressed lengths; CopyEntry enforces each of them
                // while reading.
                total += entry.Length;
                if (total > PayloadLimit)
                {
                    throw new InvalidDataException("The catalog archive expands past its limit.");
                }
                entries.Add(name, entry);
            }
            foreach (string name in RootFiles)
            {
                if (!entries.ContainsKey(name))
                {
                    throw new InvalidDataException("A catalog snapshot is incomplete.");
                }
            }
            // Every atlas image in the archive must be named by the index, and every image the
            // index names must be present.
            HashSet<string> images = ReferencedImages(ReadJson(entries["terrain/index.json"]));
            foreach (KeyValuePair<string, ZipArchiveEntry> pair in entries)
            {
                string name = pair.Key;
                ZipArchiveEntry entry = pair.Value;
                bool root = Required.Contains(name) || name == ShopsFile;
                if (root)
                {
                    // The index was already parsed above for its image references.
                    if (name != "terrain/index.json")
                    {
                        CheckCatalog(name, ReadJson(entry));
                    }
                }
                else if (!images.Remove(name))
                {
                    throw new InvalidDataException("An atlas image is not referenced.");
                }
                if (destination != null)
                {
                    // Names are limited to the fixed list and the atlas pattern, so every target
                    // resolves beneath destination.
                    string target = Path.Combine(destination, name.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // CreateNew refuses to overwrite a file that already exists.
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        CopyEntry(entry, output);
                    }
                }
                else if (!root)
                {
                    using (Stream stream = entry.Open())
                    {
                        byte[] header = new byte[12];
                        ReadExactly(stream, header);
                        CheckImageHeader(header, name);
                    }
                    CopyEntry(entry, Stream.Null);
                }
            }
            if (images.Count != 0)
            {
                throw new InvalidDataException("A referenced atlas image is missing.");
            }
        }
    }

    /// <summary>
    /// The entry length is at most 32 MiB, so the int buffer size fits. A leading byte-order-mark
    /// character is trimmed before parsing.
    /// </summary>
    private object ReadJson(ZipArchiveEntry entry)
    {
        using (MemoryStream stream = new MemoryStream((int)entry.Length))
        {
            CopyEntry(entry, stream);
            return json.DeserializeObject(Utf8.GetString(stream.GetBuffer(), 0, (int)stream.Length).TrimStart('\uFEFF'));
        }
    }

    /// <summary>
    /// Checks only the top-level shape of each JSON file, not its contents: arrays for the array
    /// files, and for the others a non-empty object with the required list keys. shops.json and
    /// mission-labels.json need fixed header fields as well.
    /// </summary>
    private static void CheckCatalog(string file, object data)
    {
        if (Arrays.Contains(file))
        {
            if (!(data is object[]))
            {
                throw new InvalidDataException("A catalog has invalid entries.");
            }
            return;
        }
        Dictionary<string, object> map = data as Dictionary<string, object>;
        if (map == null || map.Count == 0)
        {
            throw new InvalidDataException("A catalog has an invalid schema.");
        }
        switch (file)
        {
            case "catalog.json":
                RequireArrays(map, "systems", "locations");
                break;
            case "mining.json":
            case "collecting.json":
                RequireArrays(map, "entries", "locations");
                break;
            case "blueprints.json":
                RequireArrays(map, "items");
                break;
            case "commodities.json":
                RequireArrays(map, "commodities", "terminals", "quotes");
                break;
            case "loot.json":
                RequireArrays(map, "items", "places", "pools", "profiles");
                break;
        }
        if (file == ShopsFile)
        {
            long schema;
            object source, channel, items, shops, offers;
            // schemaVersion must be 1. source and channel must equal fixed strings, and items,
            // shops and offers must all be arrays.
            if (!WholeNumber(map, "schemaVersion", 1, out schema) || !map.TryGetValue("source", out source) || !Equals(source, "UEX") || !map.TryGetValue("channel", out channel) || !Equals(channel, "LIVE") || !map.TryGetValue("items", out items) || !(items is object[]) || !map.TryGetValue("shops", out shops) || !(shops is object[]) || !map.TryGetValue("offers", out offers) || !(offers is object[]))
            {
                throw new InvalidDataException("The shops catalog has an invalid schema.");
            }
        }
        if (file == "mission-labels.json")
        {
            long schema;
            object build, entries;
            // schemaVersion must be 1, build must be an object, and entries must hold between 1
            // and 10000 items.
            if (!WholeNumber(map, "schemaVersion", 1, out schema) || !map.TryGetValue("build", out build) || !(build is Dictionary<string, object>) || !map.TryGetValue("entries", out entries) || !(entries is object[]) || ((object[])entries).Length == 0 || ((object[])entries).Length > 10000)
            {
                throw new InvalidDataException("Mission labels have an invalid schema.");
            }
        }
    }

    /// <summary>
    /// Each named key must be present and hold a JSON array; the first key that fails is named in
    /// the exception message.
    /// </summary>
    private static void RequireArrays(Dictionary<string, object> map, params string[] keys)
    {
        foreach (string key in keys)
        {
            object value;
            if (!map.TryGetValue(key, out value) || !(value is object[]))
            {
                throw new InvalidDataException("A catalog is missing the " + key + " list.");
            }
        }
    }

    /// <summary>
    /// Builds the set of image paths that terrain/index.json requires. Example: body AB1/C2 becomes
    /// stem ab1-c2, which requires terrain/ab1-c2-surface.webp and, when a biome key is present,
    /// terrain/ab1-c2-biome.png.
    /// </summary>
    private static HashSet<string> ReferencedImages(object value)
    {
        Dictionary<string, object> index = value as Dictionary<string, object>;
        object bodies;
        Dictionary<string, object> map = index != null && index.TryGetValue("bodies", out bodies) ? bodies as Dictionary<string, object> : null;
        if (map == null || map.Count == 0)
        {
            throw new InvalidDataException("Invalid atlas index.");
        }
        HashSet<string> expected = new HashSet<string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, object> body in map)
        {
            if (!AtlasBody.IsMatch(body.Key))
            {
                throw new InvalidDataException("Invalid atlas body.");
            }
            Dictionary<string, object> data = body.Value as Dictionary<string, object>;
            string stem = body.Key.ToLowerInvariant().Replace('/', '-');
            string surface = StringValue(data, "surface");
            string biome = StringValue(data, "biome");
            // surface is required; biome is optional, but a biome key that is present must name
            // the matching png. A body value that is not an object gives a null surface and fails
            // before the biome test.
            if (surface != stem + "-surface.webp" || !expected.Add("terrain/" + surface) || (data.ContainsKey("biome") && (biome != stem + "-biome.png" || !expected.Add("terrain/" + biome))))
            {
                throw new InvalidDataException("Invalid atlas image reference.");
            }
        }
        return expected;
    }

    /// <summary>
    /// Returns null for a null map, a missing key or a non-string value.
    /// </summary>
    private static string StringValue(Dictionary<string, object> data, string key)
    {
        object value;
        if (data == null || !data.TryGetValue(key, out value))
        {
            return null;
        }
        return value as string;
    }

    /// <summary>
    /// Treats the last 22 bytes as the zip end record, so the archive cannot end with a trailing
    /// comment. It checks a fixed signature, single-disk fields, an entry count between the 14
    /// required files and 2048, and that the central directory ends exactly where the record
    /// starts. It then rewinds to 0 for ZipArchive.
    /// </summary>
    private static int ReadZipCount(Stream file)
    {
        byte[] footer = new byte[22];
        if (file.Length < footer.Length)
        {
            throw new InvalidDataException("Invalid catalog archive footer.");
        }
        file.Position = file.Length - footer.Length;
        ReadExactly(file, footer);
        int count = BitConverter.ToUInt16(footer, 10);
        if (BitConverter.ToUInt32(footer, 0) != 101010256 || BitConverter.ToUInt32(footer, 4) != 0 || BitConverter.ToUInt16(footer, 8) != count || count < Required.Count || count > EntryCountLimit || BitConverter.ToUInt16(footer, 20) != 0 || (long)((ulong)BitConverter.ToUInt32(footer, 16) + (ulong)BitConverter.ToUInt32(footer, 12)) != file.Length - footer.Length)
        {
            throw new InvalidDataException("Invalid catalog archive footer.");
        }
        file.Position = 0;
        return count;
    }

    /// <summary>
    /// Fills the whole buffer, looping over short reads, and throws when the stream ends first.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] bytes)
    {
        int offset = 0;
        while (offset < bytes.Length)
        {
            int read = stream.Read(bytes, offset, bytes.Length - offset);
            if (read == 0)
            {
                throw new InvalidDataException("Truncated catalog archive.");
            }
            offset += read;
        }
    }

    /// <summary>
    /// Compares leading bytes with fixed constants: eight bytes for .png names, and bytes 0–3 and
    /// 8–11 for .webp names. Entries shorter than 12 bytes have already failed in ReadExactly.
    /// </summary>
    private static void CheckImageHeader(byte[] header, string name)
    {
        if (name.EndsWith(".png", StringComparison.Ordinal))
        {
            if (BitConverter.ToUInt64(header, 0) != 727905341920923785)
            {
                throw new InvalidDataException("Invalid biome image.");
            }
        }
        else if (BitConverter.ToUInt32(header, 0) != 1179011410 || BitConverter.ToUInt32(header, 8) != 1346520407)
        {
            throw new InvalidDataException("Invalid terrain image.");
        }
    }

    /// <summary>
    /// Copies one entry while enforcing its recorded uncompressed length: producing more throws at
    /// once, and producing less throws at the end.
    /// </summary>
    private static void CopyEntry(ZipArchiveEntry entry, Stream destination)
    {
        int read;
        long total = 0;
        byte[] bytes = new byte[65536];
        using (Stream input = entry.Open())
        {
            while ((read = input.Read(bytes, 0, bytes.Length)) > 0)
            {
                total += read;
                if (total > entry.Length)
                {
                    throw new InvalidDataException("A catalog entry expands beyond its recorded size.");
                }
                destination.Write(bytes, 0, read);
            }
        }
        if (total != entry.Length)
        {
            throw new InvalidDataException("A catalog entry is truncated.");
        }
    }

    /// <summary>
    /// Compares hash, size and minimum version, but not revision; callers check the revision
    /// themselves.
    /// </summary>
    private static bool SamePackage(Manifest a, Manifest b)
    {
        return a.sha256 == b.sha256 && a.bytes == b.bytes && a.minAppVersion == b.minAppVersion;
    }

    /// <summary>
    /// Writes the manifest as JSON to a unique temp file in the store, flushes it to disk, and then
    /// moves it over the destination. The finally block removes the temp file if the move never
    /// happened.
    /// </summary>
    private void SaveManifest(Manifest manifest, string destination)
    {
        RejectLink(store);
        string temp = Path.Combine(store, ".manifest-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            byte[] data = Utf8.GetBytes(json.Serialize(manifest));
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
            MoveIntoPlace(temp, destination);
        }
        finally
        {
            TryDeleteFile(temp);
        }
    }

    /// <summary>
    /// Uses File.Replace when the target exists and File.Move otherwise; a linked destination is
    /// refused first.
    /// </summary>
    private static void MoveIntoPlace(string source, string destination)
    {
        RejectLink(destination);
        if (File.Exists(destination))
        {
            File.Replace(source, destination, null);
        }
        else
        {
            File.Move(source, destination);
        }
    }

    /// <summary>
    /// Recursive copy that refuses linked source folders and files. File.Copy does not overwrite,
    /// so an existing target throws.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        RejectLink(source);
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            RejectLink(file);
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }
        foreach (string folder in Directory.EnumerateDirectories(source))
        {
            CopyTree(folder, Path.Combine(destination, Path.GetFileName(folder)));
        }
    }

    /// <summary>
    /// Throws when the path is a reparse point. A missing file or folder passes, so paths can be
    /// checked before they are created; other exceptions propagate.
    /// </summary>
    private static void RejectLink(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Redirected catalog paths are unsupported.");
            }
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    private static CatalogUpdateResult Result(string status, long revision, string message)
    {
        return new CatalogUpdateResult(status, revision, message);
    }

    /// <summary>
    /// Exception types treated as expected I/O, network, parsing or cancellation failures; callers
    /// catch these and fall back, and let all others propagate. TaskCanceledException derives from
    /// OperationCanceledException, and strict UTF-8 decoding errors derive from ArgumentException.
    /// </summary>
    private static bool Recoverable(Exception error)
    {
        return error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is HttpRequestException || error is OperationCanceledException || error is ArgumentException || error is InvalidOperationException || error is System.Security.SecurityException || error is FormatException;
    }

    /// <summary>
    /// Ignores deletion failures caused by I/O or access errors.
    /// </summary>
    private static void TryDeleteFile(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Removes the current session folder; the HTTP client stays usable until Dispose.
    /// </summary>
    internal void Close()
    {
        RemoveSession();
    }

    /// <summary>
    /// Deletes the session folder only when its parent is exactly the sessions folder (full paths
    /// compared without regard to case) and none of store, sessions or the session folder is a
    /// reparse point. session is reset to null even when deletion fails.
    /// </summary>
    private void RemoveSession()
    {
        if (session == null)
        {
            return;
        }
        try
        {
            if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(session)), sessions, StringComparison.OrdinalIgnoreCase))
            {
                RejectLink(store);
                RejectLink(sessions);
                RejectLink(session);
                Directory.Delete(session, true);
            }
        }
        catch (Exception error)
        {
            if (!Recoverable(error))
            {
                throw;
            }
        }
        finally
        {
            session = null;
        }
    }

    public void Dispose()
    {
        Close();
        http.Dispose();
    }

    /// <summary>
    /// The lower-case property names are the JSON keys that SaveManifest writes and ParseManifest
    /// requires.
    /// </summary>
    public sealed class Manifest
    {
        public int schema { get; set; }
        public long revision { get; set; }
        public string minAppVersion { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
    }
}
