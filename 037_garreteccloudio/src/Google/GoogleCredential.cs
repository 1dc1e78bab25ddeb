/*
 * Holds a Google credential as raw JSON text plus a default bucket name, and parses that JSON on
 * demand into a typed object whose properties mirror the service-account key fields.
 */
using Newtonsoft.Json;

namespace garretec.cloud.io.Google
{
    public class GoogleCredential
    {
        public GoogleCredential()
        {
            // Starts as empty rather than null, so readers of DefaultBucket get a string even when
            // none is set.
            DefaultBucket = "";
        }

        public string CredentialsJson { get; set; }

        public string DefaultBucket { get; set; }

        /// <summary>
        /// Parsed afresh on every read and never cached, so a change to CredentialsJson shows up in
        /// the next result.
        /// </summary>
        public CredentialObj JsonCredentialObject
        {
            get
            {
                // Blank or whitespace-only JSON gives null without a parse attempt.
                if (string.IsNullOrWhiteSpace(CredentialsJson)) return null;
                try
                {
                    return JsonConvert.DeserializeObject<CredentialObj>
                            (CredentialsJson, new JsonSerializerSettings()
                            {
                                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                                DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
                                DateTimeZoneHandling = DateTimeZoneHandling.Local,
                            });
                }
                catch 
                {
                    // Malformed JSON is swallowed too, so callers must treat null as meaning
                    // either missing or invalid.
                    return null;
                }
            }
        }

        /// <summary>
        /// Lowercase snake_case property names let the JSON keys bind directly without attributes.
        /// </summary>
        public class CredentialObj
        {
            public string type { get; set; }
            public string project_id { get; set; }
            public string private_key_id { get; set; }
            public string private_key { get; set; }
            public string client_email { get; set; }
            public string client_id { get; set; }
            public string auth_uri { get; set; }
            public string token_uri { get; set; }
            public string auth_provider_x509_cert_url { get; set; }
            public string client_x509_cert_url { get; set; }
        }
    }
}
