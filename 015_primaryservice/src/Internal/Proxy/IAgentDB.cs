using obdetia_model.PrimaryService;
using garretec.system.job_management;
using garretec.system.security.principal;

namespace primary_service.Internal.Proxy;

/// <summary>
/// Source of the agent pool.
/// </summary>
public interface IAgentDb
{
    /// <summary>
    /// Get the list of agents
    /// </summary>
    List<Agent> Get();
}
