/*
 * Writes a readable dump of an object's public properties to a TextWriter. Print treats an IList
 * specially: it writes a header with the list's short type name, then passes each non-null element
 * to PrintInternal with a three-space indent. Any other object goes straight to PrintInternal.
 * PrintInternal writes the full type name, then one line per non-indexed public property not
 * marked PrintIgnore. Values of SecureString or PrintMask properties print as xxx unless null.
 */
namespace garretec.system.reflection;

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

public static class Printer {

    public static void Print(this object obj, TextWriter writer, string? message = null) {
        if (obj == null) {
            return;
        }

        if (obj is IList list) {
            writer.WriteLine($"{obj.GetType().Name} {(String.IsNullOrWhiteSpace(message) ? "" : $"({message})")}");
            foreach (var l in list) {
                if (l != null) {
                    PrintInternal(l, writer, null, $"   ");
                }
            }

            return;
        } else {
            // If not list, print object
            PrintInternal(obj, writer, message);
        }
    }

    internal static void PrintInternal(object obj, TextWriter writer, string? message = null, string extraIndent = "") {

        if (obj == null) {
            return;
        }

        writer.WriteLine($"{extraIndent}{obj.GetType().FullName} {(String.IsNullOrWhiteSpace(message) ? "" : $"({message})")}");

        var properties = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => new {
                property = p,
                propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
                ignore = p.GetCustomAttributes(typeof(PrintIgnoreAttribute)).FirstOrDefault() as PrintIgnoreAttribute,
                mask = p.GetCustomAttributes(typeof(PrintMaskAttribute)).FirstOrDefault() as PrintMaskAttribute
            })
            .Where(p => p.ignore == null && p.property.GetIndexParameters().Length == 0)
            .ToList();

        // The type line is already written, so an object with no printable properties shows just
        // that line.
        if (properties.Count == 0) {
            return;
        }

        // Example: properties Id and Password give width 8, so Id is padded to six extra spaces
        // and the colons line up.
        var width = properties.Max(x => x.property.Name.Length);

        foreach (var p in properties) {
            bool isMask = p.propertyType == typeof(SecureString) || p.mask != null;
            var name = p.property.Name.PadRight(width);
            var val = p.property.GetValue(obj);
            // A null value leaves nothing after the colon.
            var value = (isMask && val != null) ? "xxx" : (val != null) ? val.ToString() : null;
            writer.WriteLine($"   {extraIndent}{name} : {value}");
        }
    }
}
