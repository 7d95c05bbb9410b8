/*
 * Fetches a JSON release manifest over HTTP and reduces the result to a status: "no-release",
 * "unavailable", "current" or "available", the last one carrying the parsed release. CheckAsync
 * fetches the feed with one shared HttpClient and passes the body to Inspect. Inspect parses the
 * manifest, validates it with TryValidate and compares it with the running version. The network,
 * timeout, format and validation failures it catches all become "unavailable".
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Lower-case property names match the manifest keys so the deserializer can bind them.
/// </summary>
internal sealed class PublicRelease {
    public string version { get; set; }
    public string publishedAt { get; set; }
    public string[] notes { get; set; }
}

internal sealed class ReleaseCheck {
    public string Status { get; private set; }
    public PublicRelease Release { get; private set; }

    internal ReleaseCheck(string status, PublicRelease release = null) {
        Status = status;
        Release = release;
    }
}

internal static class ReleaseFeed {
    internal const string DownloadPage = "https://overlay-downloads.example/game-overlay#download";
    /// <summary>
    /// An environment variable can override the feed address.
    /// </summary>
    private static readonly string FeedUrl = Environment.GetEnvironmentVariable("OVERLAY_RELEASE_FEED") ?? "https://overlay-downloads.example/downloads/sc-gps/manual-release.json";
    private const int ManifestLimit = 65536;
    /// <summary>
    /// One client, with redirects off and a size cap, is shared by every check.
    /// </summary>
    private static readonly HttpClient client = CreateClient();

    internal static async Task<ReleaseCheck> CheckAsync(Version running,
        CancellationToken cancellation = default(CancellationToken)) {
        try {
            using (HttpResponseMessage response = await client.GetAsync(FeedUrl, cancellation).ConfigureAwait(false)) {
                // A 404 means no release is published, which differs from a failed fetch.
                if (response.StatusCode == HttpStatusCode.NotFound) return new ReleaseCheck("no-release");
                if (!response.IsSuccessStatusCode) return new ReleaseCheck("unavailable");
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Inspect(body, running, DateTimeOffset.UtcNow);
            }
        } catch (HttpRequestException) {
            return new ReleaseCheck("unavailable");
        } catch (TaskCanceledException) {
            return new ReleaseCheck("unavailable");
        }
    }

    /// <summary>
    /// Takes the current time as a parameter; publish dates after it are rejected.
    /// </summary>
    internal static ReleaseCheck Inspect(string body, Version running, DateTimeOffset now) {
        if (string.IsNullOrEmpty(body) || body.Length > ManifestLimit || running == null)
            return new ReleaseCheck("unavailable");
        PublicRelease release;
        try {
            JavaScriptSerializer serializer = new JavaScriptSerializer {
                MaxJsonLength = ManifestLimit,
                RecursionLimit = 12
            };
            var root = serializer.DeserializeObject(body) as System.Collections.Generic.Dictionary<string, object>;
            object schema, raw;
            if (root == null || !root.TryGetValue("schemaVersion", out schema) || !Equals(schema, 1) ||
                !root.TryGetValue("release", out raw)) return new ReleaseCheck("unavailable");
            // An explicit null release means none is published; a missing key was already rejected
            // above.
            if (raw == null) return new ReleaseCheck("no-release");
            if (!(raw is System.Collections.Generic.Dictionary<string, object>))
                return new ReleaseCheck("unavailable");
            // Round-trips the generic dictionary through JSON to bind it to the typed properties.
            release = serializer.Deserialize<PublicRelease>(serializer.Serialize(raw));
        } catch (ArgumentException) {
            return new ReleaseCheck("unavailable");
        } catch (InvalidOperationException) {
            return new ReleaseCheck("unavailable");
        } catch (FormatException) {
            return new ReleaseCheck("unavailable");
        } catch (OverflowException) {
            return new ReleaseCheck("unavailable");
        }

        Version version;
        if (!TryValidate(release, now, out version)) return new ReleaseCheck("unavailable");
        // The running version is cut to three parts with a missing build treated as 0; e.g.
        // running 1.4 becomes 1.4.0, so a release of 1.4.1 is "available".
        Version installed = new Version(running.Major, running.Minor, Math.Max(0, running.Build));
        return version <= installed ? new ReleaseCheck("current") : new ReleaseCheck("available", release);
    }

    private static bool TryValidate(PublicRelease release, DateTimeOffset now, out Version version) {
        version = null;
        if (release == null || !Version.TryParse(release.version, out version) ||
            version.Build < 0 || version.Revision >= 0 || version.Major > 255 || version.Minor > 255 ||
            version.Build > 65535 || release.version != version.ToString(3))
            return false;
        DateTimeOffset published;
        // Timestamps without an offset are read as UTC.
        if (!DateTimeOffset.TryParse(release.publishedAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out published) || published > now) return false;
        // Requires 1 to 20 notes, each non-blank and at most 400 characters.
        return release.notes != null && release.notes.Length > 0 && release.notes.Length <= 20 &&
            release.notes.All(note => !String.IsNullOrWhiteSpace(note) && note.Length <= 400);
    }

    private static HttpClient CreateClient() {
        HttpClient result = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        result.Timeout = TimeSpan.FromSeconds(8);
        // Response buffering is capped at the same 64 KiB limit as the manifest.
        result.MaxResponseContentBufferSize = ManifestLimit;
        return result;
    }
}
