namespace garretec.system.net
{
    using System.Net;
    using System.Reflection;

    /// <summary>
    /// Http web client with cookies support.
    /// </summary>
    public class CookieAwareWebClient : WebClient
    {
        /// <summary>
        /// Gets or sets the cookies.
        /// </summary>
        /// <value>
        /// The cookies.
        /// </value>
        public CookieContainer Cookies { get; set; } = new CookieContainer();

        /// <summary>
        /// Get or sets the web client timeout.
        /// </summary>
        /// <value>
        /// The timeout.
        /// </value>
        public int Timeout { get; set; }

        /// <summary>
        /// Builds each request with the optional timeout, the shared cookie container and a user
        /// agent that carries the assembly version.
        /// </summary>
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            var request = base.GetWebRequest(address);

            // A Timeout of zero or less leaves the request's own default in place.
            if (Timeout > 0)
            {
                request.Timeout = Timeout;
            }

            HttpWebRequest webRequest = request as HttpWebRequest;

            if (webRequest != null)
            {
                // A container already set on the request is kept, so the shared Cookies is only a
                // fallback.
                if (webRequest.CookieContainer == null)
                    webRequest.CookieContainer = Cookies;

                var versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                webRequest.UserAgent = "FlexAppPackagingAutomation_" + versionString;
            }

            return request;
        }

        /// <summary>
        /// Cookies are taken only from HTTP responses; other response types pass through untouched.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);

            if (!(response is HttpWebResponse))
                return response;

            // Capture cookies carried in response
            var cookieHeader = response.Headers[HttpResponseHeader.SetCookie];
            // SetCookies files the cookies under the response URI, so after a redirect they belong
            // to the final host.
            if (cookieHeader != null)
                Cookies.SetCookies(response.ResponseUri, cookieHeader);

            return response;
        }
    }
}
