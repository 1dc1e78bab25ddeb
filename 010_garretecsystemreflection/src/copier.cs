namespace garretec.system.reflection;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class Copier {

        /// <summary>
        /// Same as Coalesce, but b itself is never changed; the result is a shallow clone of b.
        /// </summary>
        public static object CoalesceNew(object? a, object? b) {
            return (CoalesceInternal(a, b, true)!);
        }

        public static TB CoalesceNew<TA, TB>(TA? a, TB? b) where TA : class where TB : class, new() {
            return CoalesceInternal(a, b, true)!;
        }

        /// <summary>
        /// Shallow copies all properties of a object into b object if a["Property"] is not null. Mutates b.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <typeparam name="TA">A object</typeparam>
        /// <typeparam name="TB">B object</typeparam>
        /// <returns>The B object</returns>
        public static object Coalesce(this object? a, object? b) {
            return (CoalesceInternal(a, b, false)!);
        }

        /// <summary>
        /// Shallow copies all properties of a object into b object if a["Property"] is not null. Mutates b.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <typeparam name="TA">A object</typeparam>
        /// <typeparam name="TB">B object</typeparam>
        /// <returns>The B object</returns>
        public static TB Coalesce<TA, TB>(this TA? a, TB? b) where TA : class where TB : class, new() {
            return CoalesceInternal(a, b, false)!;
        }

        /// <summary>
        /// Same as Merge, but b itself is never changed; the result is a shallow clone of b.
        /// </summary>
        public static object MergeNew(this object? a, object? b) {
            return (MergeInternal(a, b, true)!);
        }

        public static TB MergeNew<TA, TB>(this TA? a, TB? b) where TA : class where TB : class, new() {
            return MergeInternal(a, b, true)!;
        }

        /// <summary>
        /// Shallow copies all properties of a object into b object if b["Property"] is null. Mutates b.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <typeparam name="TA">A object</typeparam>
        /// <typeparam name="TB">B object</typeparam>
        /// <returns>The B object</returns>
        public static object Merge(object? a, object? b) {
            return (MergeInternal(a, b, false)!);
        }

        /// <summary>
        /// Shallow copies all properties of a object into b object if b["Property"] is null. Mutates b.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <typeparam name="TA">A object</typeparam>
        /// <typeparam name="TB">B object</typeparam>
        /// <returns>The B object</returns>
        public static TB Merge<TA, TB>(TA? a, TB? b) where TA : class where TB : class, new() {
            return MergeInternal(a, b, false)!;
        }

        public static List<TA> ShallowClone<TA>(this List<TA> a) where TA : class, new() {
            if (a == null) {
                return (null!);
            }
            // Null elements are dropped, so the returned list can be shorter than the input.
            return (a.Select(x => ShallowCloneInternal(x)).Where(x => x != null)!.ToList())!;
        }

        public static TA ShallowClone<TA>(this TA a) where TA : class, new() {
            return ShallowCloneInternal(a)!;
        }

        /// <summary>
        /// Same as Copy, but b itself is never changed; the result is a shallow clone of b.
        /// </summary>
        public static object CopyNew(object? a, object? b) {
            return (CopyInternal(a, b, true)!);
        }

        public static TB CopyNew<TA, TB>(TA? a, TB? b) where TA : class where TB : class, new() {
            return CopyInternal(a, b, true)!;
        }

        /// <summary>
        /// Shallow copies all properties of a object into b object (mustn't be null) if it is a valid property. Mutates b.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <typeparam name="TA">A object</typeparam>
        /// <typeparam name="TB">B object</typeparam>
        /// <returns>The B object</returns>
        public static object Copy(this object? a, object? b) {
            return (CopyInternal(a, b, false)!);
        }

        /// <summary>
        /// Shallow copies all properties of a object into b object (mustn't be null) if it is a valid property. Mutates b.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <typeparam name="TA">A object</typeparam>
        /// <typeparam name="TB">B object</typeparam>
        /// <returns>The B object</returns>
        public static TB Copy<TA, TB>(this TA? a, TB? b) where TA : class where TB : class, new() {
            return CopyInternal(a, b, false)!;
        }

        #region Internal

        internal static TB? CoalesceInternal<TA, TB>(TA? a, TB? b, bool newInstanceOfB) where TA : class where TB : class, new() {
            // When either argument is null nothing is copied and b is returned as given, so a null
            // b yields null even though the public wrappers suppress the nullable warning.
            if (a == null && b == null) {
                return b;
            }

            if (a == null) {
                return b;
            }

            if (b == null) {
                return b;
            }

            // With newInstanceOfB true the result is a field-by-field clone of b, so b keeps its
            // values and only the clone is written; with false b itself is changed and returned.
            TB c = newInstanceOfB ? ShallowClone(b) : b;

            var propertiesA = a.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0);
            var propertiesB = c.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var propertyInfoA in propertiesA) {
                // Properties are paired by name only, so a property of a whose name b lacks is
                // skipped; the types are not compared, and SetValue throws when the value of a
                // cannot be assigned to the property of b.
                var propertyInfoB = propertiesB.FirstOrDefault(p => p.Name == propertyInfoA.Name);
                if (propertyInfoB == null) {
                    continue;
                }

                var propertyAValue = propertyInfoA.GetValue(a);
                var propertyBValue = propertyInfoB.GetValue(c);

                // A null in a keeps the current value of b, so with a.Name null and b.Name "x" the
                // result still has "x".
                if (propertyAValue == null) {
                    propertyAValue = propertyBValue;
                }

                // SetValue is called for every matched property that has a setter, even when it only
                // writes back the value b already had; a matched property of b without a setter is left as is.
                if (propertyInfoB.CanWrite) {
                    propertyInfoB.SetValue(c, propertyAValue);
                }
            }

            return c;
        }

        /// <param name="a">Source</param>
        /// <param name="b">Target</param>
        /// <typeparam name="TA"></typeparam>
        /// <typeparam name="TB"></typeparam>
        internal static TB? MergeInternal<TA, TB>(TA? a, TB? b, bool newInstanceOfB) where TA : class where TB : class, new() {
            if (a == null && b == null) {
                return b;
            }

            if (a == null) {
                return b;
            }

            if (b == null) {
                return b;
            }

            TB c = newInstanceOfB ? ShallowClone(b) : b;

            var propertiesA = a.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0);
            var propertiesB = c.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var propertyInfoA in propertiesA) {
                var propertyInfoB = propertiesB.FirstOrDefault(p => p.Name == propertyInfoA.Name);
                if (propertyInfoB == null) {
                    continue;
                }

                var propertyAValue = propertyInfoA.GetValue(a);
                var propertyBValue = propertyInfoB.GetValue(c);

                // The value of a is used only where b holds null, so with b.Name null and a.Name
                // "y" the result has "y", while a non-null value in b is never replaced.
                propertyBValue = propertyBValue ?? propertyAValue;

                if (propertyInfoB.CanWrite) {
                    propertyInfoB.SetValue(c, propertyBValue);
                }
            }

            return c;
        }

        internal static T? ShallowCloneInternal<T>(T obj) where T : class, new() {
            if (obj == null) {
                return null;
            }

            var clone = obj.GetType() == typeof(T) ? new T() : (T)Activator.CreateInstance(obj.GetType(), true)!;

            // The walk runs from the runtime type up through every base type so that private
            // fields declared in base classes are copied too; the clone is built as the runtime
            // type of obj, so every such field exists on the clone.
            for (Type? type = obj.GetType(); type != null; type = type.BaseType) {
                foreach (var fInfo in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                    // Field values are copied as they are, so reference fields such as lists are
                    // shared between the original and the clone.
                    fInfo.SetValue(clone, fInfo.GetValue(obj));
                }
            }

            return clone;
        }

        internal static TB? CopyInternal<TA, TB>(TA? a, TB? b, bool newInstanceOfB) where TA : class where TB : class, new() {
            if (a == null && b == null) {
                return b;
            }

            if (a == null) {
                return b;
            }

            if (b == null) {
                return b;
            }

            TB c = newInstanceOfB ? ShallowClone(b) : b;

            var propertiesA = a.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0);
            var propertiesB = c.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var propertyInfoA in propertiesA) {
                var propertyInfoB = propertiesB.FirstOrDefault(p => p.Name == propertyInfoA.Name);
                if (propertyInfoB == null) {
                    continue;
                }

                // Unlike Coalesce, a null in a is written too, so it clears the value in b.
                var propertyAValue = propertyInfoA.GetValue(a);

                if (propertyInfoB.CanWrite) {
                    propertyInfoB.SetValue(c, propertyAValue);
                }
            }

            return c;
        }

        #endregion
    }
