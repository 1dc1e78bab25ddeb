/*
 * Exposes the static agent_client calls as IAgentClient instance methods, each passing its
 * arguments straight through, so consumers can take the agent API as an injected dependency
 * registered in Startup. Every call carries the agent's address and credentials, and the job and
 * log lookups also take a job id.
 */
using obdetia_model;

using garretec.log;

namespace primary_service.Internal.Proxy;

public class AgentClient : IAgentClient
{
  public garretec.system.job_management.Job CreatePackage(PackageCreateArgs packageCreateArgs, string agentAddress, string agentUsername, string agentPassword)
    => agent_client.AgentClient.CreatePackage(packageCreateArgs, agentAddress, agentUsername, agentPassword);

  public garretec.system.job_management.Job GetJob(string id, string agentAddress, string agentUsername, string agentPassword)
    => agent_client.AgentClient.GetJob(id, agentAddress, agentUsername, agentPassword);

  /// <summary>
  /// This is the same status check that AgentLocker.Acquire calls directly.
  /// </summary>
  public bool GetStatus(string agentAddress, string agentUsername, string agentPassword)
    => agent_client.AgentClient.GetStatus(agentAddress, agentUsername, agentPassword);

  public string GetLog(string id, string agentAddress, string agentUsername, string agentPassword)
    => agent_client.AgentClient.GetLog(id, agentAddress, agentUsername, agentPassword);

  public string GetVersion(string agentAddress, string agentUsername, string agentPassword)
    => agent_client.AgentClient.GetVersion(agentAddress, agentUsername, agentPassword);
}
