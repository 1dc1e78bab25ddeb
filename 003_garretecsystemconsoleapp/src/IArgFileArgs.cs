using System;
using System.Text.Json.Serialization;
using garretec.arg_parser;
using garretec.log;
using garretec.system.security.cryptography;

namespace garretec.system.console_app;

/// <summary>
/// Represents the arguments of the command
/// </summary>
public interface IArgFileArgs<T> where T : class, new()
{
    bool GetReadFile()
    {
        // True for every command except "ArgFile", which gives a path for the file to be written
        // to rather than read from.
        return !"ArgFile".Equals(GetCommand, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Load the arguments from the Args and the ArgFile
    /// </summary>
    T Parse(string[] args)
    {
        // The path is given to the loader for every command except "ArgFile", whose path names
        // the file to be written. The transform decrypts the file text either with the current
        // Windows user's protection or with FpCrypto and Key. No Crypto value means the text is
        // read as plain text.
        return garretec.arg_parser.ArgFile.Load<T>(args, o => (o is not IArgFileArgs<T> a ? throw new Exception("input arguments cannot be null") : a.GetReadFile() ? a.ArgFile : null), o => (o is not IArgFileArgs<T> a ? throw new Exception("input arguments cannot be null") : a.Crypto switch
        {
            CryptoType.CurrentUser => Protector.Unprotect,
            CryptoType.Fp => input => FpCrypto.Decrypt(input, a.Key),
            _ => (Func<string, string?>?)null,
        }), out _, out _);
    }

    /// <summary>
    /// Save the arguments to file
    /// </summary>
    void Save(T arguments)
    {
        // Encryption is chosen the same way as in Parse, so a file saved with a given Crypto and
        // Key can only be read back with the same ones.
        garretec.arg_parser.ArgFile.Save(arguments, o => ((o is IArgFileArgs<T> a ? a : throw new Exception("input arguments cannot be null")).ArgFile), o => (o is not IArgFileArgs<T> a ? throw new Exception("input arguments cannot be null") : a.Crypto switch
        {
            CryptoType.CurrentUser => Protector.Protect,
            CryptoType.Fp => input => FpCrypto.Encrypt(input, a.Key),
            _ => (Func<string, string?>?)null,
        }));
    }

    /// <summary>
    /// Provides the path of the ArgFile
    /// </summary>
    [JsonIgnore]
    string? ArgFile { get; }


    /// <summary>
    /// Provides the Crypt type that was used to encrypt/decrypt the data in the ArgFile
    /// </summary>
    [JsonIgnore]
    CryptoType? Crypto { get; }

    /// <summary>
    /// Provides the encryption/decryption key.
    /// </summary>
    [JsonIgnore]
    string? Key { get; }

    /// <summary>
    /// Provides the Command to be executed
    /// </summary>
    string? GetCommand { get; }

}

/// <summary>
/// Represents the arguments of the command.
/// </summary>
public class BaseMainAndArgFileArgs<T> : IMainArgs, IArgFileArgs<T> where T : class, new()
{
    /// <summary>
    /// These settings only locate and unlock the file, so they are kept out of the JSON that is
    /// saved.
    /// </summary>
    [JsonIgnore]
    public string? ArgFile { get; set; }

    [JsonIgnore]
    public CryptoType? Crypto { get; set; }

    [JsonIgnore]
    public string? Key { get; set; }

    [JsonIgnore]
    public string? GetCommand { get; set; }

    [JsonIgnore]
    [ArgAttribute("?", "h")]
    public bool? Help { get; set; }

    public LogLevel? LogLevel { get; set; }
    public string? LogPath { get; set; }
}

/// <summary>
/// Represents the arguments of the command.
/// </summary>
public class BaseArgFileArgs<T> : IArgFileArgs<T> where T : class, new()
{
    [JsonIgnore]
    public string? ArgFile { get; set; }

    [JsonIgnore]
    public CryptoType? Crypto { get; set; }

    [JsonIgnore]
    public string? Key { get; set; }

    /// <summary>
    /// Unlike in BaseMainAndArgFileArgs, the command is not marked JsonIgnore, so it is written to
    /// and read from the file.
    /// </summary>
    public string? GetCommand { get; set; }

}
