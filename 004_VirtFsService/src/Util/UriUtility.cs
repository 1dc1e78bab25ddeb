using System;

namespace VirtFsService.Util
{
    public static class UriUtility
    {
        /// <summary>
        /// The uri with the password of its user info replaced: "https://u:secret@host/x" with
        /// "&lt;masked&gt;" gives "https://u:&lt;masked&gt;@host/x". A uri with no password is returned
        /// as given.
        /// </summary>
        public static string HidePassword(string uri, string mask)
        {
            var schemeEnd = uri.IndexOf("://", StringComparison.Ordinal);
            var start = schemeEnd < 0 ? 0 : schemeEnd + 3;
            var at = uri.IndexOf('@', start);
            if (at < 0)
            {
                return uri;
            }
            var colon = uri.IndexOf(':', start);
            if (colon < 0 || colon > at)
            {
                return uri;
            }
            return uri.Substring(0, colon + 1) + mask + uri.Substring(at);
        }
    }
}
