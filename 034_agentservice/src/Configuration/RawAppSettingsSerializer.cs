/*
 * Reads and writes RawAppSettings as JSON, by default at the assembly-named settings file in the
 * base folder, which is the file AppSettingsReader prefers. Loading leaves Crypted values as
 * stored unless decrypt is set, while saving calls Encrypt on the given object first unless
 * encrypt is false.
 */
using System.Text.Json.Serialization;
using garretec.log;
using garretec.system.security.cryptography;
using garretec.system.text.json;

namespace agent_service.Configuration
{
  internal static class RawAppSettingsSerializer
  {
    public static RawAppSettings Load(string? file = null, bool decrypt = false)
    {
      file ??= File();

      Log.MethodParams(file, decrypt);

      var rawAppSettings = JsonSerializerUtil.DeserializeFile<RawAppSettings>(file);

      if (decrypt)
      {
        rawAppSettings.Decrypt();
      }

      return rawAppSettings;
    }

    public static void Save(RawAppSettings data, string? file = null, bool encrypt = true)
    {
      file ??= File();

      Log.MethodParams(data, file, encrypt);

      if (encrypt)
      {
        data.Encrypt();
      }

      JsonSerializerUtil.SerializeToFile(file, data);
    }

    public static string File()
    {
      var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, typeof(AppSettings).Assembly.GetName().Name + ".appsettings.json");
      return file;
    }
  }
}
