using obdetia_model;
using obdetia_model.PrimaryService;
using garretec.system.job_management;
using garretec.system.security.principal;

namespace primary_service.Internal.Proxy;

/// <summary>
/// Calls to a worker agent; every call takes the agent's address and credentials.
/// </summary>
public interface IAgentClient
{
    /// <summary>
    /// Schedule creation of package on an agent and return an id for the scheduled job
    /// </summary>
    Job CreatePackage(PackageCreateArgs packageCreateArgs, string agentAddress, string agentUsername, string agentPassword);

    /// <summary>
    /// Retrieve the status of a job
    /// </summary>
    Job GetJob(string id, string agentAddress, string agentUsername, string agentPassword);

    /// <summary>
    /// Get the server handling the request's status, requiring authentication
    /// </summary>
    bool GetStatus(string agentAddress, string agentUsername, string agentPassword);

    /// <summary>
    /// Get the log for a job as a string
    /// </summary>
    string GetLog(string id, string agentAddress, string agentUsername, string agentPassword);

    /// <summary>
    /// Get the application version of the server
    /// </summary>
    string GetVersion(string agentAddress, string agentUsername, string agentPassword);
}
