/*
 * Marker attribute: Printer leaves properties carrying it out of its output.
 */
namespace garretec.system.reflection;

using System;

[AttributeUsage(AttributeTargets.Property)]
public sealed class PrintIgnoreAttribute : Attribute {
}
