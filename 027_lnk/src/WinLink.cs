/*
 * Plain data holder for one shortcut's fields. The Get command serializes it to JSON, and the
 * self-test deserializes it to compare against the values it wrote.
 */
using System.Diagnostics;

namespace lnk;

public class WinLink
{
    public string? File { get; set; }
    public string? Target { get; set; }
    public string? Arguments { get; set; }
    public string? Description { get; set; }
    public string? HotKey { get; set; }
    public int IconIndex { get; set; }
    public string? IconLocation { get; set; }
    public ProcessWindowStyle WindowStyle { get; set; }
    public string? WorkingDirectory { get; set; }
}
