/*
 * Reply envelope that PuWebClient deserializes into. A call succeeds only when Type equals the
 * text success; otherwise Type and Message go into the exception.
 */
using System.Net;

namespace pu_client.Internal;

public class ProUWebResponse<TTag> where TTag : class
{
    public enum TypeValue
    {
        success,
        error,
    }

    public string? Message { get; set; }
    public TTag? Tag { get; set; }
    public string? Type { get; set; }
    public int WebMessageType { get; set; }
    internal HttpWebResponse? Response { get; set; }
}
