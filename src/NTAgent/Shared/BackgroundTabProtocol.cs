/*
 * Defines the protocol version shared by the host and the service, and checks for HTTPS URLs and
 * browser keys.
 */
using System;

namespace NTAgent.Shared
{
    internal static class BackgroundTabProtocol
    {
        public const int Version = 1;
        public const int MaximumUrlLength = 2048;

        /// <summary>
        /// Accepts only absolute https URLs of at most MaximumUrlLength characters that carry no
        /// user info part.
        /// </summary>
        public static bool IsValidHttpsUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumUrlLength)
            {
                return false;
            }
            Uri parsed;
            return Uri.TryCreate(value, UriKind.Absolute, out parsed)
                && string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty(parsed.UserInfo);
        }

        /// <summary>
        /// Null becomes empty, and " Edge " maps to "msedge". Any key other than chrome or msedge
        /// yields an empty string.
        /// </summary>
        public static string NormalizeBrowserKey(string value)
        {
            string normalized = (value ?? "").Trim().ToLowerInvariant();
            if (normalized == "edge")
            {
                return "msedge";
            }
            return (normalized == "chrome" || normalized == "msedge") ? normalized : "";
        }
    }
}
