/*
 * Writes a sequence of objects to a UTF-8 CSV file and reads such a file back into a list, using
 * reflection over the type's public properties for both the header row and each field. WriteCsv
 * writes a header row of property names. It then hands each record to PropertyCryptor.Encrypt,
 * writes it, and hands it to PropertyCryptor.Decrypt with the same settings. ReadCsv maps columns
 * by the header names, fills a new T per row through ParseStringAndUpdateProperty, then passes
 * each record to Decrypt. Only enum, int, bool and string properties, or their nullable forms, can
 * be read back.
 */
using Microsoft.VisualBasic.FileIO;
using System.Reflection;
using System.Text;
using garretec.system.security.cryptography;

namespace garretec.system.file_db
{
    public class CsvDb
    {
        public static int WriteCsv<T>(string fileName, IEnumerable<T> data, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            fileName = Environment.ExpandEnvironmentVariables(fileName);

            int numWritten = 0;
            // The second argument false truncates any existing file instead of appending to it.
            using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                WriteHeaderRecord<T>(sw);

                foreach (var record in data)
                {
                    // The return values of Encrypt and Decrypt are ignored, so only changes they
                    // make to the record object itself affect what is written.
                    garretec.system.security.cryptography.PropertyCryptor.Encrypt(record, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
                    WriteDataRecord(sw, record);
                    garretec.system.security.cryptography.PropertyCryptor.Decrypt(record, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);

                    numWritten++;
                }

                // The count equals the number of data rows written; an empty sequence gives 0 and
                // a file holding only the header row.
                return numWritten;
            }
        }

        internal static void WriteHeaderRecord<T>(StreamWriter sw)
        {
            // This and WriteDataRecord select properties with the same GetMembers query, so header
            // columns and data fields come out in the same order.
            List<string> headers = typeof(T).GetMembers()
                .Where(m => m is PropertyInfo)
                .Select(m => m.Name).ToList();

            sw.WriteLine(string.Join(',', headers));
        }

        internal static void WriteDataRecord<T>(StreamWriter sw, T record)
        {
            string comma = "";

            // Each property writes a comma before its value except the first, so three properties
            // give a,b,c with no trailing comma.
            foreach (var m in typeof(T).GetMembers().Where(m => m is PropertyInfo))
            {
                sw.Write(comma);
                comma = ",";

                object? value = null;
                if (m is PropertyInfo pi)
                    value = pi.GetValue(record);

                // A null value writes nothing and leaves an empty field, which on read leaves the
                // property at its default.
                if (value != null)
                {
                    string str = value.ToString()!;
                    // Fields containing a comma, quote or line break are wrapped in quotes with
                    // inner quotes doubled: say "hi", ok becomes "say ""hi"", ok".
                    if (str.Contains(',') || str.Contains('"') || str.Contains('\r') || str.Contains('\n'))
                        str = "\"" + (str.Replace("\"", "\"\"")) + "\"";
                    sw.Write(str);
                }
            }
            sw.WriteLine();
        }

        /// <summary>
        /// Returns null when the file does not exist, and an empty list when the file is empty or
        /// holds only a header row.
        /// </summary>
        public static List<T>? ReadCsv<T>(string fileName, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
            where T : new()
        {
            fileName = Environment.ExpandEnvironmentVariables(fileName);

            if (!File.Exists(fileName))
                return null;

            List<T> list = new List<T>();
            using (TextFieldParser txtReader = new TextFieldParser(fileName))
            {
                txtReader.TextFieldType = FieldType.Delimited;
                // Quoted fields are parsed the way WriteDataRecord writes them, so doubled quotes
                // and embedded commas or line breaks come back as one field.
                txtReader.HasFieldsEnclosedInQuotes = true;
                txtReader.SetDelimiters(",");

                Dictionary<string, int>? header = null;
                while (!txtReader.EndOfData)
                {
                    string[] field = txtReader.ReadFields()!;
                    // The first row becomes a name-to-column-index map, and a repeated column name
                    // makes ToDictionary throw. Because columns are found by name, their order in
                    // the file need not match the property order.
                    if (header == null) { header = Enumerable.Range(0, field.Length).ToDictionary(i => field[i], i => i); continue; }

                    T record = new T();
                    foreach (MemberInfo memberInfo in typeof(T).GetMembers().Where(m => m is PropertyInfo))
                    {
                        // Properties with no matching column keep whatever new T() gave them, and
                        // each row needs at least as many fields as the column indexes it uses.
                        if (header!.ContainsKey(memberInfo.Name))
                        {
                            string strValue = field[header![memberInfo.Name]];
                            if (memberInfo is PropertyInfo propInfo)
                            {
                                ParseStringAndUpdateProperty<T>(propInfo, record, strValue);
                            }
                            else
                            {
                                throw new Exception(memberInfo.GetType().FullName!);
                            }
                        }
                    }

                    garretec.system.security.cryptography.PropertyCryptor.Decrypt(record, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
                    list.Add(record);
                }

                return list;
            }
        }

        private static void ParseStringAndUpdateProperty<T>(PropertyInfo propInfo, T obj, string strValue) where T : new()
        {
            Type type = propInfo.PropertyType;
            // A Nullable<X> property is parsed as X, so int? accepts the same text as int and a
            // blank value leaves it null.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments()[0];
            }

            if (type.IsEnum)
            {
                if (!String.IsNullOrWhiteSpace(strValue))
                {
                    // Enum.Parse accepts a member name or a numeric string and is case-sensitive;
                    // an unknown name throws.
                    propInfo.SetValue(obj, Enum.Parse(type, strValue));
                }
                return;
            }

            if (type == typeof(Int32))
            {
                if (!String.IsNullOrWhiteSpace(strValue))
                {
                    // Int32.Parse throws on non-numeric text or on values outside the Int32 range.
                    propInfo.SetValue(obj, Int32.Parse(strValue));
                }
                return;
            }

            if (type == typeof(bool))
            {
                if (!String.IsNullOrWhiteSpace(strValue))
                {
                    char ch = strValue.TrimStart().FirstOrDefault();
                    // Only the first non-blank character counts: True, yes and 1 give true, while
                    // False, no, 0 or any other text give false. The True that WriteCsv writes for
                    // a bool therefore reads back as true.
                    bool bVal = "TtYy1".Contains(ch);
                    propInfo.SetValue(obj, bVal);
                }
                return;
            }

            if (type == typeof(string))
            {
                // Whitespace-only text is kept for strings, unlike the other types. Only a truly
                // empty field leaves the property unset, so an empty string and null both read
                // back as the default.
                if (strValue != "")
                {
                    propInfo.SetValue(obj, strValue);
                }
                return;
            }

            // Any other property type, such as DateTime or double, stops the whole read with this
            // exception.
            throw new Exception($"Can't parse value for '{propInfo.Name}' ({propInfo.PropertyType.FullName}): '{strValue}' (may need to enhance ParseStringAndUpdateProperty)");
        }
    }
}
