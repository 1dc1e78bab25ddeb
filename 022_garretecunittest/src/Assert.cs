/*
 * Compares two objects property by property for MSTest. Each public instance property of the
 * expected object's runtime type is matched by name to a property on the actual object. Null
 * arguments are settled first, and a property missing on actual fails at once. Value mismatches
 * are collected, so one failure reports every differing property together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace garretec.unittest
{
    public static class Assert
    {
        /// <summary>
        /// Properties named in ignoreList are skipped, and a null ignoreList skips none. Properties
        /// that exist only on actual are never checked.
        /// </summary>
        public static void PropertiesAreEqual(object expected, object actual, string message = null, IReadOnlyList<string> ignoreList = null)
        {
            if (expected == null && actual == null)
            {
                return;
            }

            if (expected == null && actual != null)
            {
                // Assert.Fail throws, so the reflection below never runs with a null expected or
                // actual.
                Microsoft.VisualStudio.TestTools.UnitTesting.Assert.Fail($"{message} AssertPropertiesAreEqual failed. expected is null and actual is not null");
            }

            if (expected != null && actual == null)
            {
                Microsoft.VisualStudio.TestTools.UnitTesting.Assert.Fail($"{message} AssertPropertiesAreEqual failed. expected is not null and actual is null");
            }

            var errors = new List<string>();

            var expectedProps = expected.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var actualProps = actual.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            
            foreach (var expectedPropertyInfo in expectedProps)
            {
                if (ignoreList?.Contains(expectedPropertyInfo.Name) ?? false)
                {
                    continue;
                }

                // Lookup is by name only, so the two objects may be of different types.
                var actualPropertyInfo = actualProps.FirstOrDefault(x => x.Name == expectedPropertyInfo.Name);
                if (actualPropertyInfo == null)
                {
                    Microsoft.VisualStudio.TestTools.UnitTesting.Assert.Fail($"{message} AssertPropertiesAreEqual failed. could not find property '{expectedPropertyInfo.Name}' on actual");
                }

                // When both values are null the property counts as equal and nothing is recorded.
                var expectedValue = expectedPropertyInfo.GetValue(expected);
                var actualValue = actualPropertyInfo?.GetValue(actual);
                if (expectedValue == null && actualValue == null)
                {
                    continue;
                }

                if (expectedPropertyInfo.PropertyType == typeof(System.Security.SecureString))
                {
                    // special consideration for SecureString; compare their plaintext values.
                    var expectedPassword = new NetworkCredential(string.Empty, (System.Security.SecureString) expectedValue).Password;
                    var actualPassword = new NetworkCredential(string.Empty, (System.Security.SecureString) actualValue).Password;

                    if (expectedValue == null || !expectedPassword.Equals(actualPassword))
                    {
                        errors.Add($"{expectedPropertyInfo.Name}: Expected:<{expectedPassword}> Actual:<{actualPassword}>");
                    }
                }
                else if (expectedValue == null || !expectedValue.Equals(actualValue))
                {
                    // Equals is the value's own override, so types without one compare by
                    // reference. For example, Name "a" against "b" adds "Name: Expected:<a>
                    // Actual:<b>".
                    errors.Add($"{expectedPropertyInfo.Name}: Expected:<{expectedValue}> Actual:<{actualValue}>");
                }
            }

            if (errors.Any())
            {
                // The message is followed by one line per mismatch, in the order GetProperties
                // returned the properties.
                Microsoft.VisualStudio.TestTools.UnitTesting.Assert.Fail(message + " AssertPropertiesAreEqual failed. " + System.Environment.NewLine + string.Join(System.Environment.NewLine, errors));
            }
        }
    }
}
