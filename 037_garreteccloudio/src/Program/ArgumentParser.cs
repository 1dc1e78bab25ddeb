/*
 * Looks up command-line option values by trying each option name behind each prefix. A value
 * option is accepted either as a single token "-Name:value" or as an exact "-Name" token followed
 * by the value. A boolean option yields "true" when its exact token appears.
 */
using System;
using System.Linq;


namespace garretec.cloud.io.Program
{
    internal class ArgumentParser
    {
        private readonly string[] _prefixes;
        private readonly string[] _args;
        private readonly StringComparison _comparisonType;


        public ArgumentParser(string[] prefixes, string[] args, StringComparison comparisonType)
        {
            _prefixes = prefixes;
            _args = args;
            _comparisonType = comparisonType;
        }

        public string Parse(bool isBooleanOption, params string[] options)
        {
            return Parse(_prefixes, _args, _comparisonType, isBooleanOption, options);
        }

        /// <summary>
        /// Options are tried in the order given, and the first one that yields a value is returned
        /// with one pair of surrounding quotes stripped; null means none matched.
        /// </summary>
        private string Parse(string[] prefixes, string[] args, StringComparison comparisonType, bool isBooleanOption, params string[] options)
        {
            string value = null;

            foreach (string option in options)
            {
                if (option == null)
                    continue;

                // For example, prefixes "/", "-", "--" and option "File" give "/File", "-File" and
                // "--File".
                string[] possibleOptions = prefixes.Select(x => x + option).ToArray();
                foreach (string possibleOption in possibleOptions)
                {
                    if (isBooleanOption)
                    {
                        value = args.SkipWhile(i => !string.Equals(i, possibleOption, comparisonType)).FirstOrDefault();
                        if (value == null)
                            continue;

                        value = "true";
                        break;
                    }

                    // case 1:
                    value = args.SkipWhile(i => !i.StartsWith(possibleOption + ":", comparisonType)).FirstOrDefault();
                    // Cuts off the name and colon, so "-File:a.txt" gives "a.txt" and "-File:"
                    // gives an empty string, which still counts as found.
                    value = value?.Substring((possibleOption + ":").Length, value.Length - (possibleOption + ":").Length);

                    if (value != null)
                        break;

                    // case 2:
                    value = args.SkipWhile(i => !string.Equals(i, possibleOption, comparisonType)).Skip(1).FirstOrDefault();

                    if (value != null)
                        break;
                }

                if (value != null && value.StartsWith("\""))
                    value = value.Substring(1);

                if (value != null && value.EndsWith("\""))
                    value = value.Substring(0, value.Length - 1);

                if (value != null)
                    return value;
            }

            return null;
        }
    }
}
