/*
 * Posts process DTOs as JSON to a license server. Connection strings are held only as read-only
 * SecureStrings, and each send picks one at random and converts it back to text. The user name and
 * password are taken from the URI's user-info and sent with Basic authentication to the string's
 * "/api/flexapp/stats" path. Any failure, including a non-success status, is logged and yields
 * null.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using VirtFsService.Extensions;
using VirtFsService.Model;
using VirtFsService.Util;

namespace VirtFsService.Notification
{
    public class ProcessDataClient : IProcessDataClient
    {
        private static readonly ILog Logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaced as a whole by the ConnectionStrings setter and read by SendProcessDtosAsync.
        /// </summary>
        private readonly List<SecureString> _connectionStrings = new List<SecureString>();

        /// <summary>
        /// Write-only. Setting it discards earlier entries and copies each string char by char into
        /// a sealed SecureString. An empty list leaves none, so every later send returns null.
        /// </summary>
        public List<string> ConnectionStrings
        {
            set
            {
                _connectionStrings.Clear();

                foreach (var str in value)
                {
                    var secureString = new SecureString();
                    foreach (var c in str)
                    {
                        secureString.AppendChar(c);
                    }

                    secureString.MakeReadOnly();
                    _connectionStrings.Add(secureString);
                }
            }
        }

        public async Task<ResponseData> SendProcessDtosAsync(List<ProcessDto> toSend)
        {
            Logger.Debug($"Sending: {toSend?.Count} Dtos to license service.");

            // An empty list returns null before any network work.
            if (toSend?.Count == 0)
            {
                Logger.Error("No Dtos provided in order to send.");
                return null;
            }

            var message = new FaStatMessage
            {
                Entities = toSend
            };

            try
            {
                //Pick a connection string at random when sending the process Dtos.
                var connectionString = EnumerableExtensions.Shuffle(_connectionStrings).FirstOrDefault();
                if (connectionString == null)
                {
                    Logger.Error("Failed to get a connection string to use to send process Dtos.");
                    return null;
                }

                var str = GetConnectionString(connectionString);
                Logger.Debug($"Using connection string: {UriUtility.HidePassword(str!, "<masked>")}.");
                var s = JsonConvert.SerializeObject(message);

                var connection = new Uri($"{str}/api/flexapp/stats");
                // User-info must have a colon after at least one character. "user:pass" gives 4
                // and passes, while ":pass" gives 0 and "user" gives -1, and both are rejected.
                var separatorIndex = connection.UserInfo.IndexOf(':');

                if (separatorIndex <= 0)
                {
                    Logger.Error($"The License Server connection string for {connection.Authority} has no user name and password, so process statistics were not sent.");
                    return null;
                }

                var httpClientHandler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual
                };

                using (var client = new HttpClient(httpClientHandler))
                {
                    // The base address keeps only scheme, host and port, so the credentials leave
                    // the request URI and travel in the Authorization header. They are URL-decoded
                    // first, so "%40" becomes "@".
                    Uri baseAddress = new Uri(connection.GetLeftPart(UriPartial.Authority));
                    string userName = WebUtility.UrlDecode(connection.UserInfo.Substring(0, separatorIndex));
                    // The password is everything after the first colon, so it may itself contain
                    // colons.
                    string password = WebUtility.UrlDecode(connection.UserInfo.Substring(separatorIndex + 1));

                    client.BaseAddress = baseAddress;

                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}")));

                    var content = new StringContent(s, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(connection.PathAndQuery, content);

                    // Awaited inside the using block, so the client is disposed only after the
                    // body has been read.
                    return await DeserializeResponse(response);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to send Dtos to license server. Error: {ex}.");
            }

            return null;
        }

        /// <summary>
        /// Throws on a non-success status, missing content or malformed JSON;
        /// SendProcessDtosAsync's catch turns each into a logged null. A body of literal "null"
        /// returns null without throwing.
        /// </summary>
        protected async Task<ResponseData> DeserializeResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                //In this case, we can't get any content
                throw new HttpRequestException($"Server returned status code {response.StatusCode}");
            }

            if (response.Content == null)
            {
                throw new Exception("Response content is null");
            }

            var content = await response.Content.ReadAsStringAsync();
            try
            {
                var rawData = JsonConvert.DeserializeObject<ResponseData>(content);

                return rawData;
            }
            catch (JsonException jsonException)
            {
                throw new Exception("Deserialization error", jsonException);
            }
        }

        /// <summary>
        /// Copies the SecureString into unmanaged memory and builds a managed string from it. The
        /// finally block zeroes and frees the unmanaged copy even if the conversion throws, while
        /// the returned text stays an ordinary managed string.
        /// </summary>
        protected string GetConnectionString(SecureString input)
        {
            IntPtr ptr = IntPtr.Zero;

            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(input);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
