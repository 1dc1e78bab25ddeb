/*
 * Marker attribute: Printer shows these properties as xxx, and Masker overwrites them.
 */
namespace garretec.system.reflection;

using System;

[AttributeUsage(AttributeTargets.Property)]
public sealed class PrintMaskAttribute : Attribute {
}
