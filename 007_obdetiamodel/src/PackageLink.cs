/*
 * Holds one shortcut of a package, written as a Link element by XmlSerializer. Because every
 * member is a string or an int, Clone's member-wise copy shares nothing mutable with the original.
 */
using System;
using System.Xml.Serialization;

namespace obdetia_model;

[XmlType("Link")]
public class PackageLink : ICloneable
{
    /// <summary>
    /// No initializers are set, so string members start null until assigned or deserialized.
    /// </summary>
    public string Location { get; set; }                // default to ""
    public int IconIndex { get; set; }                  // default to 0
    public string IconLocation { get; set; }            // default to ""
    public string Arguments { get; set; }               // default to ""
    public string Description { get; set; }             // default to ""
    public int Hotkey { get; set; }                     // default to 0
    public string Target { get; set; }                  // default to ""
    public int ShowCommand { get; set; }                // default to 0
    public string WorkingDirectory { get; set; }        // default to ""

    public virtual object Clone()
    {
        return new PackageLink
        {
            Location = Location,
            IconIndex = IconIndex,
            IconLocation = IconLocation,
            Arguments = Arguments,
            Description = Description,
            Hotkey = Hotkey,
            Target = Target,
            ShowCommand = ShowCommand,
            WorkingDirectory = WorkingDirectory
        };
    }
}
