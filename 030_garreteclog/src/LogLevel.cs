namespace garretec.log;

/// <summary>
/// A higher value means more severe. Console and Always rank above Fatal, so they are written at
/// every threshold.
/// </summary>
public enum LogLevel
{
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    Fatal = 5,
    Console = 6,
    Always = 7
}
