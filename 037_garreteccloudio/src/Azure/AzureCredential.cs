/*
 * Carries Azure account details: account name, key, SAS URI and a default container that starts as
 * an empty string rather than null. NullAzureCredential is an empty subtype that
 * FixedCloudFileSystem treats as "no Azure credential".
 */
namespace garretec.cloud.io.Azure {
    public class NullAzureCredential : AzureCredential {

        public NullAzureCredential() : base() {
        }
    }

    public class AzureCredential {

        public AzureCredential() {
            DefaultContainer = "";
        }

        public string AccountName {
            get;
            set;
        }

        public string AccountKey {
            get;
            set;
        }

        public string AzureSasUri {
            get;
            set;
        }

        public string DefaultContainer {
            get;
            set;
        }
    }
}
