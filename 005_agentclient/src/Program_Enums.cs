/*
 * Declares the command and subcommand values used by the agent client.
 */
namespace agent_client;

internal enum Command
{
  Help,
  Create,
  Get
}

internal enum Subcommand
{
  Package,
  ArgFile,
  Job,
  Status
}
