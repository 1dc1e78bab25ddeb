/*
 * Describes the stored argument set of the primary client. It extends the package creation
 * arguments with mail settings, a capture retry count, and the primary's address and credentials,
 * and FileDb keeps it as a single record. Only the four credential properties carry the Crypted
 * and PrintMask attributes. ArgumentsFileDb wraps FileDb and applies one shared rule for choosing
 * the crypto type.
 */
using obdetia_model;
using obdetia_model.PrimaryService;
using garretec.log;
using garretec.system.console_app;
using garretec.system.file_db;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using garretec.system.validation;


namespace primary_client.Internal
{
    public class ArgumentsFile : PackageCreateArgs
    {
        public string? MailServer { get; set; }
        public int? MailPort { get; set; }
        public bool? MailSsl { get; set; }

        [Crypted]
        [PrintMask]
        public string? MailUsername { get; set; }

        [Crypted]
        [PrintMask]
        public string? MailPassword { get; set; }

        public string? MailTo { get; set; }
        public string? MailFrom { get; set; }

        public int? CaptureRetryCount { get; set; }

        public string? PrimaryAddress { get; set; }

        [Crypted]
        [PrintMask]
        public string? PrimaryUsername { get; set; }

        [Crypted]
        [PrintMask]
        public string? PrimaryPassword { get; set; }
    }


    static class ArgumentsFileDb
    {
        /// <summary>
        /// When no crypto type is given but a key is, Protected is used; when neither is given,
        /// null is passed on unchanged. Get applies the same rule, so passing only a key selects
        /// Protected on both the write and the read side.
        /// </summary>
        public static void Create(ArgumentsFile data, string file, CryptoType? cryptoType, string? cryptoKey)
        {
            // Default to Protected if a key is provided.
            cryptoType = cryptoType == null && cryptoKey != null ? CryptoType.Protected : cryptoType;
#pragma warning disable CS0618
            FileDb<ArgumentsFile>.Create(data, file, cryptoType, cryptoKey, true, true);
#pragma warning restore CS0618
        }


        public static void Delete(string file)
        {
#pragma warning disable CS0618
            FileDb<ArgumentsFile>.Delete(file);
#pragma warning restore CS0618
        }


        public static ArgumentsFile? Get(string file, CryptoType? cryptoType, string? cryptoKey, bool? mask)
        {
            // Default to Protected if a key is provided.
            cryptoType = cryptoType == null && cryptoKey != null ? CryptoType.Protected : cryptoType;
#pragma warning disable CS0618
            return FileDb<ArgumentsFile>.Get(file, cryptoType, cryptoKey, mask, true, true);
#pragma warning restore CS0618
        }
    }
}
