/*
 * Static helpers that set response headers: one asks search engines not to index, follow or
 * archive, and the other forbids caching. IsNoCachePath decides which requests get the no-cache
 * set.
 */
using Microsoft.AspNetCore.Http;

namespace ServerSDK;

public static class SearchEngineExclusionHeaders
{
    public static void Apply(HttpResponse response) =>
        response.Headers["X-Robots-Tag"] = "noindex, nofollow, noarchive";
}

/// <summary>The portal page and the API answers must never come from a cache.</summary>
public static class NoCacheResponseHeaders
{
    private static readonly string[] NoCachePrefixes = ["/portal", "/auth", "/licensing", "/user-accesses", "/heartbeat"];

    /// <summary>
    /// Matching works by path segment, so '/auth/login' matches but '/authx' does not.
    /// </summary>
    public static bool IsNoCachePath(PathString path) =>
        NoCachePrefixes.Any(prefix => path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase));

    public static void Apply(HttpResponse response)
    {
        response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        response.Headers.Pragma = "no-cache";
        response.Headers.Expires = "0";
    }
}
