/*
 * Joins strings into the NUL-separated text form of a REG_MULTI_SZ value; a null collection gives
 * an empty string.
 */
using System.Text;

namespace VirtFsService.Common.VirtualReg;

public class VirtualRegManager
{
    public static string StringArrayToMultiString(ICollection<string> stringArray, bool addTrailingNullToFinalString = false)
    {
        var stringToReturn = new StringBuilder();
        if (stringArray == null)
        {
            return stringToReturn.ToString();
        }
        foreach (var stringToAdd in stringArray)
        {
            stringToReturn.Append(stringToAdd);
            stringToReturn.Append('\0');
        }
        // The extra NUL ends the list: ["a","b"] with the flag gives "a\0b\0\0".
        if (addTrailingNullToFinalString)
        {
            stringToReturn.Append('\0');
        }
        return stringToReturn.ToString();
    }
}
