/*
 * Page of rows from the package list call; PuWebClient.GetPackages reads only Rows.
 */
using System.Collections.Generic;

namespace pu_client.Internal;

internal class DataResults<TType>
{
    public IList<TType>? Rows { get; set; }
    public long TotalPages { get; set; }
    public int CurrentPage { get; set; }
    public long TotalRecords { get; set; }
}
