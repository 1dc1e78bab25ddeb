/*
 * Metadata for a capture set: each new instance gets a fresh GUID string as Id, and dependent
 * captures are listed with a name, id and integer priority.
 */
using System;
using System.Collections.Generic;

namespace VirtFsService.CapSupport
{
    public class CapMetadata
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public List<DependentCapDescriptor> DependentCaps { get; set; } = new List<DependentCapDescriptor>();
    }

    public class DependentCapDescriptor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
    }
}
