/*
 * Static wrappers that create, read and delete an ArgumentsFile through FileDb, with Create and
 * Get choosing the crypto type before delegating.
 */
using garretec.system.file_db;
using garretec.system.security.cryptography;

namespace agent_client.Internal;

internal static class ArgumentsFileDb
{
    public static void Create(ArgumentsFile data, string file, CryptoType? cryptoType, string? cryptoKey)
    {
        // A key given with no type selects Aes; an explicit type is kept, and no type with no key
        // stays null.
        cryptoType = (!cryptoType.HasValue && cryptoKey is not null) ? CryptoType.Aes : cryptoType;
        FileDb<ArgumentsFile>.Create(data, file, cryptoType, cryptoKey, true, true);
    }

    public static void Delete(string file) => FileDb<ArgumentsFile>.Delete(file);

    public static ArgumentsFile Get(string file, CryptoType? cryptoType, string? cryptoKey, bool? mask)
    {
        cryptoType = (!cryptoType.HasValue && cryptoKey is not null) ? CryptoType.Aes : cryptoType;
        // The mask flag passes straight through, and the two trailing true flags match those in
        // Create.
        return FileDb<ArgumentsFile>.Get(file, cryptoType, cryptoKey, mask, true, true);
    }
}
