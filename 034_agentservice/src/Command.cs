namespace agent_service
{
  /// <summary>
  /// Command-line verbs the service accepts.
  /// </summary>
  public enum Command
  {
    Help,
    Run,
    Install,
    Uninstall,
    Start,
    Stop,
    Update,
    Reset
  }

  /// <summary>
  /// The service's commands take no subcommand: every command runs only when none is given.
  /// </summary>
  public enum Subcommand
  {
  }
}
