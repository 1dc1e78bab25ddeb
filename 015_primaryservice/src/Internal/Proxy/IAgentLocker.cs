using obdetia_model.PrimaryService;

namespace primary_service.Internal.Proxy;

/// <summary>
/// Provides thread safe agent operations which request the next available agent (in a round-robin
/// selection order), marks the agent as busy and can release the agent.
/// Also, provides thread-safe access to the agent life cycle so that you don't try to acquire
/// agents that are dealocated or whatever.
/// </summary>
public interface IAgentLocker
{
    /// <summary>
    /// Acquire a valid agent. This will attempt to find an agent in accrding to the selection
    /// criteria decribed above. If an agent is found, it will be marked as busy and the agent
    /// instance is returned. If no agents are immediatly available, null is returned.
    /// NOTE: a maximum release delay is set up on any agent that is acquired (a timer specifying
    /// that if the agent isn't released within a specified period of time, it will automatically
    /// be released.
    /// </summary>
    Agent? Acquire();

    /// <summary>
    /// Release the agent
    /// </summary>
    void Release(Agent agent);
}
