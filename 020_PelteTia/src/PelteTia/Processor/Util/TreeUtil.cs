namespace PelteTia.Processor.Util
{
    using System.Collections.Generic;
    using System.Linq;

    using PelteTia.Extensions;

    using static PelteTia.Processor.MsixProcessor;

    using VirtFsService.CapSupport;
    using static VirtFsService.CapSupport.CapFileStream;

    /// <summary>
    /// Nodes are keyed by Id and linked through ParentId; a duplicate Id keeps only the first
    /// entry, and a ParentId with no matching Id makes that node a root.
    /// </summary>
    internal static class TreeUtil
    {
        /* Creates tree by linking parents and child. Returns the root in the map */
        public static IEnumerable<Node> BuildTreeAndGetRoots(List<MapEntry> actualObjects)
        {
            /* First create a node from all the nodes */
            var lookup = new Dictionary<string, Node>();
            // TryAdd here is the DictionaryExtensions version, so later duplicates are skipped
            // instead of throwing.
            actualObjects.ForEach(x => lookup.TryAdd(x.Id, new Node
            {
                AssociatedObject = x,
                Path = x.orig_path
            }));

            /* Create tree by linking parent and child */
            foreach (var nodeItem in lookup.Values)
            {
                // A node whose ParentId equals its own Id becomes its own parent and child, so it
                // is never returned as a root.
                if (lookup.TryGetValue(nodeItem.AssociatedObject.ParentId, out var parentNode))
                {
                    nodeItem.Parent = parentNode;
                    parentNode.Children.Add(nodeItem);
                }
            }

            /* Find root nodes */
            return lookup.Values.Where(x => x.Parent == null);
        }


    }
}
