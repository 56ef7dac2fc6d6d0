/*
 * Reduces an ETag to a comparable core: it trims whitespace, drops a weak W/ prefix and strips one
 * pair of surrounding quotes. For example, W/"abc" becomes abc, so weak and strong forms compare
 * equal, and blank input gives an empty string.
 */
using System;

namespace GameLauncher
{
    public static class EtagNormalizer
    {
        public static string Normalize(string etag)
        {
            if (string.IsNullOrWhiteSpace(etag))
            {
                return string.Empty;
            }

            var normalized = etag.Trim();

            if (normalized.StartsWith("W/", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(2);
            }

            if (normalized.Length >= 2
                && normalized.StartsWith("\"", StringComparison.Ordinal)
                && normalized.EndsWith("\"", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(1, normalized.Length - 2);
            }

            return normalized;
        }
    }
}
