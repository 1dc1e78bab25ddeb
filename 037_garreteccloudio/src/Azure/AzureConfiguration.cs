/*
 * Holds Azure storage connection settings, defaulting to https, the core.windows.net suffix and no
 * SAS, while the int limits start at 0. NullAzureConfiguration is an empty subtype that code can
 * test for by type.
 */
using System;

namespace garretec.cloud.io.Azure {
    public class NullAzureConfiguration : AzureConfiguration {
        public NullAzureConfiguration() {
        }
    }

    public class AzureConfiguration {
        public AzureConfiguration() {
            EndpointSuffix   = "core.windows.net";
            EndpointProtocol = "https";
            UseSas           = false;
        }

        public string EndpointSuffix {
            get;
            set;
        }

        public string EndpointProtocol {
            get;
            set;
        }

        public bool UseSas {
            get;
            set;
        }

        public int MaximumConcurrency {
            get;
            set;
        }

        public int InitialTransferSizeMb {
            get;
            set;
        }

        public int MaximumTransferSizeMb {
            get;
            set;
        }

        /// <summary>
        /// True only for "https" in any letter case; null or any other protocol gives false.
        /// </summary>
        public bool UseHttps {
            get {
                return "https".Equals(EndpointProtocol, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
