namespace garretec.log;

/// <summary>
/// A higher value means more severe. Console and Always rank above Fatal, so they are written at
/// every threshold but None (Off), which turns logging off. The other names callers use stand for
/// the level of the same rank: Warning for Warn, Critical and FatalErrorX for Fatal; Finest, Trace
/// and Detailed rank below Debug, most verbose first.
/// </summary>
public enum LogLevel
{
    Finest = 7,
    Trace = 8,
    Detailed = 9,
    Debug = 10,
    Info = 20,
    Warn = 30,
    Warning = Warn,
    Error = 40,
    Fatal = 50,
    Critical = Fatal,
    FatalErrorX = Fatal,
    Console = 60,
    Always = 70,
    None = 80,
    Off = None
}
