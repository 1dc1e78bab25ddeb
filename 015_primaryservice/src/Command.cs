namespace primary_service;

/// <summary>
/// Actions chosen at start-up; the comments on the members give each one's effect.
/// </summary>
internal enum Command
{
    Help,       // Show help
    Run,        // Run the application
    Install,    // Install as a Windows service
    Uninstall,  // Uninstall Windows service
    Start,      // Start the service
    Stop,       // Stop the service
    Update,     // Update the service
    Reset       // Reset the service
}

/// <summary>
/// The service's commands take no subcommand: every command runs only when none is given.
/// </summary>
internal enum Subcommand
{
}
