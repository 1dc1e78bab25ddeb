/*
 * Forwards acquire and release to the static AgentLocker, so IAgentLocker consumers share its lock
 * list.
 */
using obdetia_model.PrimaryService;

using garretec.log;

namespace primary_service.Internal.Proxy;

public class AgentLocker : IAgentLocker
{
  public Agent Acquire() => global::primary_service.Internal.AgentLocker.Acquire();
  public void Release(Agent agent) => global::primary_service.Internal.AgentLocker.Release(agent);
}
