/*
 * Static entry points to the primary service, one per operation. Each method logs its parameters,
 * checks that the primary address is given, opens a PrimaryWebClient with the address and
 * credentials, makes its call and disposes the client when the method ends. No client is kept
 * between calls, so each polling round in PackageCreator.Wait connects anew.
 */
using obdetia_model.PrimaryService;
using garretec.log;
using garretec.system.job_management;
using garretec.system.validation;
using primary_client.Internal;

namespace primary_client;

public static class PrimaryClient
{
    public static BatchJob? CreatePackages(CreatePackagesParams createPackagesParams,
        string address, string username, string password)
    {
        Log.MethodParams(createPackagesParams.CreatePackages.Count, address, username, password);
        Validate.IsNotNullOrEmpty(address, nameof(address));
        using var primaryWebClient = new PrimaryWebClient(address, username, password);
        return primaryWebClient.CreatePackages(createPackagesParams);
    }

    public static void AddAgent(string primaryAddress, string primaryUsername, string primaryPassword,
        string agentAddress, string agentUsername, string agentPassword)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword, agentAddress, agentUsername, agentPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));
        Validate.IsNotNullOrEmpty(agentAddress, nameof(agentAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        var agent = new Agent { AgentAddress = agentAddress, AgentUsername = agentUsername, AgentPassword = agentPassword };
        primaryWebClient.AddAgent(agent);
        // The add is confirmed by listing agents and taking the first whose address matches
        // exactly, using case-sensitive string equality.
        var addedAgent = primaryWebClient.ListAgent().FirstOrDefault(x => x.AgentAddress == agentAddress);
        if (addedAgent is null)
        {
            // Thrown when no listed agent has the address, even though AddAgent itself returned
            // normally.
            throw new Exception("there was a problem adding the agent");
        }
        // An unreachable agent only produces warnings; the agent stays added and the method
        // returns normally.
        if(addedAgent.AgentStatus == AgentStatus.NotReachable)
        {
            Log.Warn($"WARNING!!! THE ADDED AGENT IS {addedAgent.AgentStatus}");
            Log.Warn($"WARNING!!! THE ADDED AGENT IS {addedAgent.AgentStatus}");
            Log.Warn($"WARNING!!! THE ADDED AGENT IS {addedAgent.AgentStatus}");
        }
    }

    public static void DeleteAgent(string primaryAddress, string primaryUsername, string primaryPassword,
        string agentAddress)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword, agentAddress);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));
        Validate.IsNotNullOrEmpty(agentAddress, nameof(agentAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        // Only the address is sent to identify the agent to delete.
        var agent = new Agent { AgentAddress = agentAddress };
        primaryWebClient.DeleteAgent(agent);
    }

    public static void ClearAgent(string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        primaryWebClient.ClearAgent();
    }

    public static List<AgentForList>? ListAgent(string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        return primaryWebClient.ListAgent();
    }

    public static void AddBatchJob(Guid id, DateTime? start, DateTime? end, JobStatus status, string? message,
                                  string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(id, start, end, status, message, primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        // The batch job record is built from the given id, times, status and message; nothing else
        // is set.
        var batchJob = new BatchJob { Id = id, Start = start, End = end, JobStatus = status, Message = message };
        primaryWebClient.AddBatchJob(batchJob);
    }

    public static void DeleteBatchJob(string id, string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(id, primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(id, nameof(id));
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        primaryWebClient.DeleteBatchJob(id);
    }

    public static void ClearBatchJob(string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        primaryWebClient.ClearBatchJob();
    }

    public static List<BatchJob>? ListBatchJob(string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        return primaryWebClient.ListBatchJob();
    }

    /// <summary>
    /// The id is not checked here; PackageCreator.Wait and Status validate it before calling.
    /// </summary>
    public static BatchJob? GetBatchJob(string id, string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(id, primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        return primaryWebClient.GetBatchJob(id);
    }

    /// <summary>
    /// PackageCreator.CopyLogsToLocal treats a null or empty result as nothing to write.
    /// </summary>
    public static string? GetLog(string id, string primaryAddress, string primaryUsername, string primaryPassword)
    {
        Log.MethodParams(id, primaryAddress, primaryUsername, primaryPassword);
        Validate.IsNotNullOrEmpty(primaryAddress, nameof(primaryAddress));

        using var primaryWebClient = new PrimaryWebClient(primaryAddress, primaryUsername, primaryPassword);
        return primaryWebClient.GetLog(id);
    }
}
