namespace garretec.system.service_process;

/// <summary>
/// How an installed service starts with the machine.
/// </summary>
public enum ServiceBootFlag
{
    AutoStart,
    DelayedAutoStart,
}
