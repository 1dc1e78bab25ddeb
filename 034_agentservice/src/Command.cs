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
}
