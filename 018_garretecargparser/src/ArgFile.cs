/*
 * Builds an options object from command-line arguments plus an optional JSON file, and saves one
 * back to JSON. Args are parsed first because both callbacks read the parsed command arguments to
 * pick the file and the decrypt function; the file is read as the same runtime type, then combined
 * with the command arguments through MergeNew before SetDefaults.
 */
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using garretec.system.text.json.Serialization;
using System;
using System.IO;
using System.Text.Json;

namespace garretec.arg_parser;

public static class ArgFile
{
  public static T Load<T>(string[] args, Func<object, string> argFileFunc, Func<object, Func<string, string>> decryptSelectFunc, out object cmdArguments, out object fileArguments) where T : class, new()
  {
    fileArguments = null;
    cmdArguments = Args.Parse<T>(args);

    string fileName = argFileFunc(cmdArguments);
    if (fileName != null && File.Exists(fileName))
    {
      var options = new JsonSerializerOptions();
      options.Converters.Add(new SecureStringConverter());
      fileArguments = JsonSerializerUtil.DeserializeFile(fileName, cmdArguments.GetType(), options);

      var decrypt = decryptSelectFunc(cmdArguments);
      if (decrypt != null && fileArguments != null)
        PropertyCryptor.Decrypt(fileArguments, decrypt, true, true);
    }
    // fileArguments is still null here when no file name was given or the file does not exist.
    T result = ((T)fileArguments!).MergeNew((T)cmdArguments);
    result ??= new T();

    Args.SetDefaults(result);
    return result;
  }

  public static void Save(object arguments, Func<object, string> argFileFunc, Func<object, Func<string, string>> encryptSelectFunc)
  {
    string fileName = argFileFunc(arguments);
    // A null file name skips saving, so the encrypt function is never selected.
    if (fileName == null) return;

    var encrypt = encryptSelectFunc(arguments);
    if (encrypt != null)
      PropertyCryptor.Encrypt(arguments, encrypt, true, true);
    var options = new JsonSerializerOptions();
    options.Converters.Add(new SecureStringConverter());
    JsonSerializerUtil.SerializeToFile(fileName, arguments, options);
  }
}
