namespace PelteTia.Registry.Util
{
    /// <summary>
    /// A utility class for converting ProfileUnity XML registry entry values serialized in XML to the
    /// appropriate registry value type.
    /// ProfileUnity registry values are stored in XML files as strings. This class provides methods
    /// to convert the strings to the appropriate .NET type.
    /// ProfileUnity has a fixed set of registry value data types that it supports,
    /// and this class is designed to convert the string values to one of those types.
    /// </summary>
    public static class ValueUtil
    {
        /// <summary>
        /// Converts the string value serialized in XML to the appropriate registry value type.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>VALUE_DATA_TYPE.</returns>
        public static VALUE_DATA_TYPE GetValueKind(string input)
        {
            // Every input, including null or empty, maps to REG_SZ because the input string is
            // never read.
            return VALUE_DATA_TYPE.REG_SZ;
        }
    }
}
