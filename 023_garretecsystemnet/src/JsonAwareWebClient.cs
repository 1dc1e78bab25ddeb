/*
 * Gives derived classes protected helpers that send GET, POST, PUT and DELETE requests to URLs
 * relative to BaseAddress and move JSON in and out. Each helper logs the call, writes a
 * Content-Type into the shared Headers collection, sends the body through the inherited WebClient
 * download or upload methods, and in most cases turns the reply into T through JsonTranslate<T>.
 * The two protected flags decide whether dates are read or written through
 * MicrosoftJsonDateFormatConverter, so a subclass sets them before calling the helpers. On a
 * WebException every helper first logs the server's error body, then rethrows the same exception.
 */
namespace garretec.system.net
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using garretec.log;

    /// <summary>
    /// Cookie storage, the timeout and the user agent come from the base class; these helpers only
    /// add the JSON and form handling on top.
    /// </summary>
    public class JsonAwareWebClient : CookieAwareWebClient
    {
        /// <summary>
        /// The deserialize in Microsoft date format
        /// </summary>
        protected bool DeserializeInMicrosoftDateFormat = false;

        /// <summary>
        /// The serialize in Microsoft date format
        /// </summary>
        protected bool SerializeInMicrosoftDateFormat = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonAwareWebClient" /> class.
        /// </summary>
        /// <param name="baseAddress">The base address.</param>
        public JsonAwareWebClient(string baseAddress)
        {
            this.BaseAddress = baseAddress;

            // Makes DownloadString decode and UploadString encode text as UTF-8.
            this.Encoding = Encoding.UTF8;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonAwareWebClient" /> class.
        /// </summary>
        public JsonAwareWebClient()
        {
            this.Encoding = Encoding.UTF8;
        }

        /// <summary>
        /// Returns the reply body as raw text with no JSON parsing and sets no Content-Type header
        /// of its own.
        /// </summary>
        protected string Get(string requestRelativeUrl, bool logResponse = true)
        {
            try
            {
                Log.Method("Get " + requestRelativeUrl, 3);

                string result = this.DownloadString(requestRelativeUrl);

                return result;
            }
            catch (WebException webException)
            {
                // The error body is read and logged before the rethrow, because the caller only
                // gets the exception object.
                LogWebException(webException);
                // A bare throw keeps the original stack trace and exception type for the caller.
                throw;
            }
        }

        [return: MaybeNull]
        protected T Get<T>(string requestRelativeUrl, bool logResponse = true)
            where T : class
        {
            try
            {
                // nameof(T) yields the literal text "T", so a call for "items" logs "Get<T> items"
                // whatever T is.
                Log.Method($"Get<{nameof(T)}> {requestRelativeUrl}", 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";

                string result = this.DownloadString(requestRelativeUrl);

                // When T is string the body is returned untouched, which skips JSON parsing
                // entirely.
                if (typeof(T) == typeof(string))
                {
                    // The cast goes through object because the compiler cannot convert string to
                    // an open T directly.
                    return (T)(object)result;
                }

                // An empty reply body gives null here instead of a parse error.
                return JsonTranslate<T>(result);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        [return: MaybeNull]
        protected T Post<T>(string requestRelativeUrl, System.Collections.Specialized.NameValueCollection parameters)
            where T : class
        {
            try
            {
                Log.Method($"Post<{nameof(T)}> {requestRelativeUrl}", 3);

                // Matches the URL-encoded "a=1&b=2" form body that UploadValues builds from the
                // name/value pairs.
                Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                byte[] data;

                // Locking on the instance keeps two threads from running an upload on the same
                // client at once.
                lock (this)
                {
                    data = UploadValues(requestRelativeUrl, "POST", parameters);
                }

                // The reply bytes are decoded as UTF-8 here, independent of the Encoding property,
                // before being parsed as JSON.
                var result = new UTF8Encoding().GetString(data);

                return JsonTranslate<T>(result);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        protected string Post(string requestRelativeUrl, object obj)
        {
            try
            {
                Log.Method("Post " + requestRelativeUrl, 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";

                // The object is written as indented JSON; indentation only changes whitespace, not
                // what the server reads.
                string request = JsonTranslate(obj, true);

                string response;

                lock (this)
                {
                    // Returns the server's reply text as is, without parsing it.
                    response = UploadString(requestRelativeUrl, "POST", request);
                }

                return response;
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        [return: MaybeNull]
        protected T Post<T>(string requestRelativeUrl, object obj)
            where T : class
        {
            try
            {
                Log.Method($"Post<{nameof(T)}> {requestRelativeUrl}", 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";

                string request = JsonTranslate(obj, true);

                string response;

                lock (this)
                {
                    response = UploadString(requestRelativeUrl, "POST", request);
                }

                // Same flow as the untyped Post, with the reply parsed into T, so an empty reply
                // yields null.
                return JsonTranslate<T>(response);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        protected string Put(string requestRelativeUrl, object obj, string baseUri = null)
        {
            try
            {
                Log.Method("Put " + requestRelativeUrl, 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";

                if (baseUri != null)
                {
                    // The new base address stays on this instance, so later calls that pass no
                    // base URI also go to it.
                    BaseAddress = baseUri;
                }

                string request = JsonTranslate(obj, true);

                // Unlike the POST helpers, the PUT upload runs outside the instance lock.
                return UploadString(requestRelativeUrl, "PUT", request);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        [return: MaybeNull]
        protected T Put<T>(string requestRelativeUrl, object obj, string baseUri = null)
            where T : class
        {
            try
            {
                Log.Method($"Put<{nameof(T)}> {requestRelativeUrl}", 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";

                if (baseUri != null)
                {
                    BaseAddress = baseUri;
                }

                string request = JsonTranslate(obj, true);

                string response = UploadString(requestRelativeUrl, "PUT", request);

                return JsonTranslate<T>(response);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        [return: MaybeNull]
        protected T Delete<T>(string requestRelativeUrl)
            where T : class
        {
            try
            {
                Log.Method($"Delete<{nameof(T)}> {requestRelativeUrl}", 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";
                // An empty string is sent as the DELETE body, so the request carries no payload.
                string response = UploadString(requestRelativeUrl, "DELETE", "");

                return JsonTranslate<T>(response);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        [return: MaybeNull]
        protected string Delete(string requestRelativeUrl, object obj)
        {
            try
            {
                Log.Method("Delete " + requestRelativeUrl, 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";

                string request = JsonTranslate(obj, true);

                // Sends the serialized object as the body of the DELETE request and returns the
                // reply text.
                return UploadString(requestRelativeUrl, "DELETE", request);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        [return: MaybeNull]
        protected string Delete(string requestRelativeUrl)
        {
            try
            {
                Log.Method("Delete " + requestRelativeUrl, 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";
                // Returns the reply text unparsed; an empty reply gives an empty string, not null.
                return UploadString(requestRelativeUrl, "DELETE", "");
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        [return: MaybeNull]
        protected T Delete<T>(string requestRelativeUrl, object obj)
            where T : class
        {
            try
            {
                Log.Method($"Delete<{nameof(T)}> {requestRelativeUrl}", 3);

                Headers[HttpRequestHeader.ContentType] = "application/json";

                string request = JsonTranslate(obj, true);

                string response = UploadString(requestRelativeUrl, "DELETE", request);

                // The reply is parsed into T, and an empty reply yields null.
                return JsonTranslate<T>(response);
            }
            catch (WebException webException)
            {
                LogWebException(webException);
                throw;
            }
        }

        /// <summary>
        /// Interprets the json string into an object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        [return: MaybeNull]
        protected T JsonTranslate<T>(string data)
            where T : class
        {
            // Null or empty input returns null rather than letting the serializer throw on missing
            // JSON.
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }

            // Options are built anew on each call; case-insensitive matching lets a JSON key
            // "name" fill a property Name.
            var serializer = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            if (this.DeserializeInMicrosoftDateFormat)
            {
                // Added only when the subclass turns on the flag, so by default dates are read in
                // the serializer's normal format.
                serializer.Converters.Add(new garretec.system.text.json.Serialization.MicrosoftJsonDateFormatConverter());
            }

            // Lets enum properties be read from their names, for example "Active"; numeric values
            // are still accepted too.
            serializer.Converters.Add(new JsonStringEnumConverter());

            // A JSON body of null also deserializes to null, so callers must handle null from both
            // paths.
            return JsonSerializer.Deserialize<T>(data, serializer);
        }

        /// <summary>
        /// Converts an object to json
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="indented">if set to <c>true</c> [indented].</param>
        /// <returns>
        /// A json formated string
        /// </returns>
        protected string JsonTranslate(object obj, bool indented = true)
        {
            // No enum converter is added on this side, so enum values are written as numbers, for
            // example 1 rather than "Active".
            var serializer = new JsonSerializerOptions
            {
                WriteIndented = indented
            };

            if (this.SerializeInMicrosoftDateFormat)
            {
                serializer.Converters.Add(new garretec.system.text.json.Serialization.MicrosoftJsonDateFormatConverter());
            }

            // Property names are written exactly as declared, because no naming policy is set.
            return JsonSerializer.Serialize(obj, serializer);
        }

        /// <summary>
        /// Forwards to the base, which applies the timeout, cookie container and user agent to each
        /// request.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            return base.GetWebRequest(address);
        }

        private void LogWebException(WebException webException)
        {
            // Response is null when no reply came back, such as on a connection failure; the
            // null-conditional then gives a null stream and nothing is logged.
            using (Stream stream = webException.Response?.GetResponseStream())
            {
                if (stream == null)
                {
                    return;
                }

                // Reads the whole error body into one string so the server's message ends up in
                // the error log.
                string responseFromServer = new StreamReader(stream).ReadToEnd();

                Log.Error("WebException.ResponseStream : " + responseFromServer);
            }
        }
    }
}
