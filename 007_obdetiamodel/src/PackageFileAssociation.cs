/*
 * Describes one file-type association of a package, written as a FileAssociation element. Clone
 * copies the extension list, so the copy can change without affecting the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace obdetia_model;

[XmlType("FileAssociation")]
public class PackageFileAssociation : ICloneable
{
    public List<string> Extensions { get; set; } = [];
    public int LinkIndex { get; set; }          // default to 0 = empty
    public bool SetBrowser { get; set; }        // default to false

    /// <summary>
    /// Extensions.ToList() throws if Extensions was set to null.
    /// </summary>
    public virtual object Clone()
    {
        return new PackageFileAssociation
        {
            Extensions = Extensions.ToList(),
            LinkIndex = LinkIndex,
            SetBrowser = SetBrowser
        };
    }
}
