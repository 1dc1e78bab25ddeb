/*
 * Exposes the static read of the agent list through IAgentDb.
 */
using System.Collections.Generic;

using obdetia_model.PrimaryService;

using garretec.log;

namespace primary_service.Internal.Proxy;

public class AgentDb : IAgentDb
{
  public List<Agent> Get() => primary_service.Internal.AgentDb.Get();
}
