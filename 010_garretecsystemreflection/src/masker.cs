/*
 * Overwrites sensitive public properties of an object in place: those marked with
 * PrintMaskAttribute or typed SecureString. A non-null string becomes the mask text, and a
 * non-null SecureString becomes a new SecureString holding it. Null values and marked properties
 * of other types are left unchanged.
 */
namespace garretec.system.reflection;

using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;

public static class Masker {

    //https://codereview.stackexchange.com/questions/150993/generic-method-for-masking-passwords-in-objects
    public static void Mask(object obj, string maskValue = "xxx") {
        if (obj == null) {
            return;
        }

        var properties = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => new {
                property = p,
                propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
                mask = p.GetCustomAttributes(typeof(PrintMaskAttribute)).FirstOrDefault() as PrintMaskAttribute
            })
            .Where(p => p.mask != null || p.propertyType == typeof(SecureString))
            .ToList();

        if (properties.Count == 0) {
            return;
        }

        foreach (var p in properties) {
            if (p.property.GetValue(obj) != null) {
                if (p.propertyType == typeof(SecureString)) {
                    // NetworkCredential serves only to turn the mask string into a SecureString.
                    p.property.SetValue(obj, new NetworkCredential("", maskValue).SecurePassword);
                } else if (p.propertyType == typeof(string)) {
                    p.property.SetValue(obj, maskValue);
                }
            }
        }
    }
}
