/*
 * Stores a list of package entries in a file whose format is chosen by its extension, compared
 * case-insensitively: .json goes through ListFileDb and .csv through CsvDb. Any other extension,
 * including none, throws. The public Add, Remove, Get and Save first default the crypto type to
 * Protected when only a key is given, then switch on the format. CSV has no in-place update, so
 * Add and Remove read the whole file, change the list in memory and write all of it back. Create
 * and Clear pass no crypto type or key.
 */
using obdetia_model;
using garretec.log;
using garretec.system.console_app;
using garretec.system.file_db;
using garretec.system.job_management;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace primary_client.Internal
{
    /// <summary>
    /// Adds no members; it gives the package creation arguments a separate type for the rows of the
    /// list file.
    /// </summary>
    public class PackagesFileEntry : PackageCreateArgs
    {
    }

    static class PackagesFileDb
    {
        /// <summary>
        /// With empty false, the CSV branch writes one default-constructed entry rather than none,
        /// so the file holds a single row of default values; the JSON branch passes the flag on to
        /// ListFileDb.
        /// </summary>
        public static void Create(string file, bool empty)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json":
#pragma warning disable CS0618
                    ListFileDb<PackagesFileEntry>.Create(file, empty, null, null, true, true);
#pragma warning restore CS0618
                    break;
                case ".csv":
                    List<PackagesFileEntry> list = new();
                    if (!empty)
                    {
                        list.Add(new PackagesFileEntry());
                    }
                    CsvDb.WriteCsv(file, list, null, null, true, true);
                    break;
                default:
                    throw new Exception("Unknown file extension - only JSON and CSV are supported");
            }
        }


        public static void Add(PackagesFileEntry item, string file, CryptoType? cryptoType, string? cryptoKey)
        {
            // Default to Protected if a key is provided.
            cryptoType = cryptoType == null && cryptoKey != null ? CryptoType.Protected : cryptoType;
#pragma warning disable CS0618
            AddInternal(item, file, cryptoType, cryptoKey);
#pragma warning restore CS0618
        }


        private static void AddInternal(PackagesFileEntry item, string file, CryptoType? cryptoType, string? cryptoKey)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json":
#pragma warning disable CS0618
                    ListFileDb<PackagesFileEntry>.Add(item, file, cryptoType, cryptoKey, true, true);
#pragma warning restore CS0618
                    break;
                case ".csv":
                    // If ReadCsv returns null, a new list is started, so the first Add writes a
                    // file with a single row.
                    var list = CsvDb.ReadCsv<PackagesFileEntry>(file, cryptoType, cryptoKey, true, true) ?? new();
                    list.Add(item);
                    CsvDb.WriteCsv(file, list, cryptoType, cryptoKey, true, true);
                    break;
                default:
                    throw new Exception("Unknown file extension - only JSON and CSV are supported");
            }
        }


        public static void Remove(string id, string file, CryptoType? cryptoType, string? cryptoKey)
        {
            // Default to Protected if a key is provided.
            cryptoType = cryptoType == null && cryptoKey != null ? CryptoType.Protected : cryptoType;
#pragma warning disable CS0618
            RemoveInternal(id, file, cryptoType, cryptoKey);
#pragma warning restore CS0618
        }


        private static void RemoveInternal(string id, string file, CryptoType? cryptoType, string? cryptoKey)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json":
#pragma warning disable CS0618
                    // Entries are matched by their Name property, so id here is a package name and
                    // not a separate identifier.
                    ListFileDb<PackagesFileEntry>.Remove(id, nameof(PackagesFileEntry.Name), file, cryptoType, cryptoKey, true, true);
#pragma warning restore CS0618
                    break;
                case ".csv":
                    var list = CsvDb.ReadCsv<PackagesFileEntry>(file, cryptoType, cryptoKey, true, true);
                    // Only the first entry whose Name equals id is removed, using ordinal,
                    // case-sensitive string equality, and any duplicates stay. With no match or a
                    // null read, nothing is written and the file is left as it was.
                    var item = list?.Where(x => x.Name == id).FirstOrDefault();
                    if (item != null)
                    {
                        list!.Remove(item);
                        CsvDb.WriteCsv(file, list, cryptoType, cryptoKey, true, true);
                    }

                    break;
                default:
                    throw new Exception("Unknown file extension - only JSON and CSV are supported");
            }
        }


        public static void Clear(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json":
                    ListFileDb<PackagesFileEntry>.Clear(file);
                    break;
                case ".csv":
                    List<PackagesFileEntry> list = new();
                    // Clearing a CSV file rewrites it with an empty list, passing no crypto type
                    // or key whatever the file held before.
                    CsvDb.WriteCsv(file, list, null, null, true, true);
                    break;
                default:
                    throw new Exception("Unknown file extension - only JSON and CSV are supported");
            }
        }


        public static List<PackagesFileEntry> Get(string file, CryptoType? cryptoType, string? cryptoKey, bool? mask)
        {
            // Default to Protected if a key is provided.
            cryptoType = cryptoType == null && cryptoKey != null ? CryptoType.Protected : cryptoType;
#pragma warning disable CS0618
            return GetInternal(file, cryptoType, cryptoKey, mask);
#pragma warning restore CS0618
        }


        /// <summary>
        /// Unlike Get, this applies no crypto default; the type and key go to the reader exactly as
        /// given.
        /// </summary>
        internal static List<PackagesFileEntry> GetInternal(string file, CryptoType? cryptoType, string? cryptoKey, bool? mask)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json":
#pragma warning disable CS0618
                    // For JSON, masking is left to ListFileDb through the mask argument.
                    return ListFileDb<PackagesFileEntry>.Get(file, cryptoType, cryptoKey, mask, true, true);
#pragma warning restore CS0618
                case ".csv":
                    {
                        var list = CsvDb.ReadCsv<PackagesFileEntry>(file, cryptoType, cryptoKey, true, true);
                        if (mask == true)
                        {
                            // For CSV, masking happens here, and only when mask is exactly true,
                            // so null counts as false. Each entry read is passed to Masker.Mask
                            // with the replacement "xxx".
                            list?.ForEach(x => Masker.Mask(x, "xxx"));
                        }

                        return list;
                    }

                default:
                    throw new Exception("Unknown file extension - only JSON and CSV are supported");
            }
        }


        public static void Save(string file, List<PackagesFileEntry> list, CryptoType? cryptoType, string? cryptoKey)
        {
            // Default to Protected if a key is provided.
            cryptoType = cryptoType == null && cryptoKey != null ? CryptoType.Protected : cryptoType;

            // Save writes the given list without reading the file first, unlike Add and Remove.
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json":
#pragma warning disable CS0618
                    ListFileDb<PackagesFileEntry>.Save(list, file, cryptoType, cryptoKey, true, true);
#pragma warning restore CS0618
                    break;
                case ".csv":
                    CsvDb.WriteCsv(file, list, cryptoType, cryptoKey, true, true);
                    break;
                default:
                    throw new Exception("Unknown file extension - only JSON and CSV are supported");
            }
        }
    }
}
