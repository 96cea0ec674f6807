/*
 * Downloads and validates a small JSON release feed listing a bug-fix and a feature version, and
 * tells whether a version string is newer than the fixed version 2.2.34. Check fetches without
 * caching, redirects or cookies, caps the body at 4096 bytes, and hands it to Parse, which throws
 * InvalidDataException on malformed JSON or on versions outside the accepted 2.2.x form.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class ReleaseUpdates
{
    private static readonly Uri Feed = new Uri(
        "https://www.outnet.example/releases.json");
    private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
    { AllowAutoRedirect = false, UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 4096 };

    internal static async Task<ReleaseFeed> Check()
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, Feed))
        {
            request.Headers.CacheControl =
                new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using (HttpResponseMessage response = await Client.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                return Parse(await response.Content.ReadAsStringAsync());
            }
        }
    }

    /// <summary>
    /// Either version may be null or empty; a present one must pass TryVersion or the whole feed is
    /// rejected.
    /// </summary>
    internal static ReleaseFeed Parse(string json)
    {
        ReleaseFeed feed;
        try
        {
            feed = new JavaScriptSerializer().Deserialize<ReleaseFeed>(json);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("Invalid OutNet release feed.", ex);
        }
        catch (InvalidOperationException ex)
        {
            throw new InvalidDataException("Invalid OutNet release feed.", ex);
        }
        Version version;
        if (feed == null ||
            (!string.IsNullOrEmpty(feed.BugFix) && !TryVersion(feed.BugFix, out version)) ||
            (!string.IsNullOrEmpty(feed.Feature) && !TryVersion(feed.Feature, out version)))
            throw new InvalidDataException("Invalid OutNet release version.");
        return feed;
    }

    /// <summary>
    /// Returns null for unparsable or non-2.2.x input; 2.2.35 is returned, 2.2.34 is not.
    /// </summary>
    internal static Version NewerVersion(string candidate)
    {
        Version version;
        return TryVersion(candidate, out version) && version > new Version(2, 2, 34)
            ? version : null;
    }

    private static bool TryVersion(string value, out Version version)
    {
        return Version.TryParse(value, out version) && version.Major == 2 &&
            version.Minor == 2 && version.Build >= 0 && version.Revision == -1;
    }
}
