/*
 * Fills an object's public instance properties with random values through reflection. WithRandom
 * casts the result back to the caller's type, WithRandomInternal walks the properties, and Random
 * builds one value for each property type. Nullable forms of the handled primitives receive a
 * value of their underlying type. Properties of any unhandled type, such as nested classes or
 * collections, are set to null.
 */
using System;
using System.Linq;
using System.Reflection;

namespace garretec.unittest
{
    public class Populate
    {
        public static T WithRandom<T>(T obj) where T : class
        {
            return (T) WithRandomInternal(obj);
        }

        internal static object WithRandomInternal(object obj)
        {
            var properties = obj.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var property in properties)
            {
                // A value is produced even for read-only properties, but only properties with a
                // setter are assigned.
                var random = Random(property.PropertyType);
                if (property.SetMethod != null)
                {
                    property.SetValue(obj, random);
                }
            }

            return obj;
        }

        internal static object Random(Type t)
        {
            var r = new Random();

            if (t == typeof(bool) || t == typeof(bool?))
            {
                return r.Next(2) == 0;
            }

            if (t == typeof(byte) || t == typeof(byte?))
            {
                byte[] b = new byte[1];
                r.NextBytes(b);
                return b[0];
            }

            if (t == typeof(sbyte) || t == typeof(sbyte?))
            {
                byte[] b = new byte[1];
                r.NextBytes(b);
                return (sbyte) b[0];
            }

            if (t == typeof(char) || t == typeof(char?))
            {
                // Takes the first character of a random file name with its dot removed, so the
                // result is a letter or digit.
                return System.IO.Path.GetRandomFileName().Replace(".", "")[0];
            }

            if (t == typeof(decimal) || t == typeof(decimal?))
            {
                // Scale 0 to 28 is the valid decimal range. Three non-negative ints fill the
                // 96-bit integer part, so a scale of 2, for example, divides that integer by 100.
                byte scale = (byte)r.Next(29);
                bool sign = r.Next(2) == 1;
                return new decimal(r.Next(), r.Next(), r.Next(), sign, scale);
            }

            if (t == typeof(double) || t == typeof(double?))
            {
                // The value lies in [0, 1).
                return r.NextDouble();
            }

            if (t == typeof(float) || t == typeof(float?))
            {
                var buffer = new byte[4];
                r.NextBytes(buffer);
                // Reinterprets four random bytes as a float bit pattern, so any sign and magnitude
                // can appear.
                return BitConverter.ToSingle(buffer, 0);
            }

            if (t == typeof(int) || t == typeof(int?))
            {
                return r.Next();
            }

            if (t == typeof(uint) || t == typeof(uint?))
            {
                // Next() is non-negative, so the result lies between 0 and int.MaxValue.
                return (uint)r.Next();
            }

            if (t == typeof(long) || t == typeof(long?))
            {
                var buffer = new byte[8];
                r.NextBytes(buffer);
                return BitConverter.ToInt64(buffer, 0);
            }

            if (t == typeof(ulong) || t == typeof(ulong?))
            {
                var buffer = new byte[8];
                r.NextBytes(buffer);
                // The cast reinterprets the signed bits, so the full ulong range can be produced.
                return (ulong)BitConverter.ToInt64(buffer, 0);
            }

            if (t == typeof(short) || t == typeof(short?))
            {
                var buffer = new byte[2];
                r.NextBytes(buffer);
                return BitConverter.ToInt16(buffer, 0);
            }

            if (t == typeof(ushort) || t == typeof(ushort?))
            {
                var buffer = new byte[2];
                r.NextBytes(buffer);
                return (ushort)BitConverter.ToInt16(buffer, 0);
            }

            if (t == typeof(string))
            {
                return System.IO.Path.GetRandomFileName().Replace(".", "");
            }

            if (t.IsEnum || Nullable.GetUnderlyingType(t)?.IsEnum == true)
            {
                // Nullable enums use their underlying enum type. Each value is cast to int and
                // then boxed as an object.
                var enumValues = Enum.GetValues(Nullable.GetUnderlyingType(t) ?? t).Cast<int>().Cast<object>().ToArray();
                // The upper bound is exclusive, which gives an index from 0 to Length - 1.
                var cnt = r.Next(0, enumValues.Length);
                return enumValues[cnt];
            }

            return null;
        }
    }
}
