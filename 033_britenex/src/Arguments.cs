using obdetia_model;
using garretec.arg_parser;
using garretec.system.security.cryptography;
using System.Text.Json.Serialization;
using static garretec.system.security.cryptography.FpCrypto;
using static garretec.system.security.cryptography.Protector;

namespace britenex
{
    /// <summary>
    /// WelraVan cli arguments
    ///
    /// This class supports help, command line, and arg-file parameters
    ///
    /// If an ArgFile parameter is specified on a command line or in a file, the file is
    /// loaded first, then the command line is applied. If an ArgFile on the command line
    /// is combined with additional command line parameters, then those parameters take
    /// precedence over the same parameter in the ArgFile.
    ///
    /// Note: to prevent bools from requiring a value, they must be specified
    /// as nullable bools, rather than as ordinary bools.
    ///
    /// Reminder:
    /// Make sure to Templatize newly created ArgFiles applying encryption and
    /// backslash escaping where necessary for values that will be expanded at runtime.
    /// </summary>
    internal class Arguments : PackageCreateArgs
    {
        public const bool DefaultNoTestCleanup = false;

        public Arguments() : base()
        {
            // Help is the default command, so a command line that names no command shows help.
            Command = britenex.Command.Help;
        }

        [ArgCommand]
        [JsonIgnore]
        public Command? Command { get; set; }

        [JsonIgnore]
        public string ArgFile { get; set; }

        [JsonIgnore]
        public CryptoType? Crypto { get; set; }

        [JsonIgnore]
        public string CryptoKey { get; set; }

        /// <summary>
        /// Gets/sets help requested
        /// </summary>
        [Arg("?", "h")]
        [JsonIgnore]
        public bool? Help { get; set; }

        [JsonIgnore]
        public string TestFolder { get; set; }

        /// <summary>
        /// Nullable so the flag can be given without a value; DefaultNoTestCleanup applies when it
        /// is left unset.
        /// </summary>
        [JsonIgnore]
        public bool? NoTestCleanup { get; set; }

        /// <summary>
        /// The statistics receiver the package's installers are reported to (call to home); its
        /// public address when not given.
        /// </summary>
        public string ReceiverAddress { get; set; }

        /// <summary>
        /// Parses the command line arguments and default argument file if not specified.
        /// </summary>
        public static Arguments Parse(string[] args)
        {
            return garretec.arg_parser.ArgFile.Load<Arguments>(
                args,
                o =>
                {
                    // The loader passes the options as object, so anything that is not an
                    // Arguments, null included, is rejected.
                    if (!(o is Arguments arguments))
                    {
                        throw new Exception($"input arguments cannot be null");
                    }

                    // Returning null when the command is ArgFile stops the loader from reading the
                    // named file, so that command can create or rewrite it instead of loading it
                    // first.
                    return arguments.Command.GetValueOrDefault() == britenex.Command.ArgFile ? null : arguments.ArgFile;
                },
                o =>
                {
                    if (!(o is Arguments arguments))
                    {
                        throw new Exception($"input arguments cannot be null");
                    }

                    // Picks how values read from the file are turned back into plain text, by the
                    // same rule Save uses to pick how they were written: a key with no crypto type
                    // means Aes, neither means None. None still goes through Unprotect and Aes
                    // decrypts with CryptoKey.
                    return ((!arguments.Crypto.HasValue && arguments.CryptoKey != null) ? CryptoType.Aes : arguments.Crypto ?? CryptoType.None) switch
                    {
                        CryptoType.None => Unprotect,
                        CryptoType.Aes => input => Decrypt(input, arguments.CryptoKey),
                        _ => (Func<string, string>)null
                    };
                },
                out object writeArgs,
                out object writeArgsCrypto
            );
        }

        /// <summary>
        /// Saves normally.
        /// </summary>
        public static void Save(Arguments arguments)
        {
            // A key with no crypto type means Aes, and no key and no type means None, so the saved
            // file always records a crypto type the loader can act on.
            arguments.Crypto = (!arguments.Crypto.HasValue && arguments.CryptoKey != null) ? CryptoType.Aes : arguments.Crypto ?? CryptoType.None;

            garretec.arg_parser.ArgFile.Save(arguments,
                o =>
                {
                    if (!(o is Arguments args))
                    {
                        throw new Exception($"input arguments cannot be null");
                    }

                    return args.ArgFile;
                },
                (o) =>
                {
                    if (!(o is Arguments args))
                    {
                        throw new Exception($"input arguments cannot be null");
                    }

                    // Mirrors the reader in Parse: None uses Protect and Aes encrypts with
                    // CryptoKey, so a file saved here reads back with the same Crypto and key.
                    return args.Crypto switch
                    {
                        CryptoType.None => Protect,
                        CryptoType.Aes => input => Encrypt(input, args.CryptoKey),
                        _ => (Func<string, string>)null
                    };
                }
            );
        }
    }
}
