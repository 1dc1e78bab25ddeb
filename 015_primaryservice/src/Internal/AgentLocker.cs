/*
 * Hands out registered agents one at a time by recording their addresses in a lock list until
 * Release removes them. Acquire takes the first agent that is not listed and whose status call
 * returns false. If the status call throws, the flag stays true and the agent is skipped; a null
 * result means no agent qualified. The status calls run while Locker is held, so concurrent
 * Acquire calls wait for each other.
 */
using System;
using System.Collections.Generic;

using agent_client;

using obdetia_model.PrimaryService;

using garretec.log;

namespace primary_service.Internal;

public static class AgentLocker
{
  private static readonly object Locker = new();
  private static readonly List<string> LockedAgents = [];

  #region API
  public static Agent Acquire()
  {
    lock (Locker)
    {
      var agents = AgentDb.Get();
      foreach (var agent in agents)
      {
        var locked = LockedAgents.Contains(agent.AgentAddress);
        if (!locked)
        {
          var active = true;
          try
          {
            active = AgentClient.GetStatus(agent.AgentAddress, agent.AgentUsername, agent.AgentPassword);
          }
          catch (Exception e)
          {
            Log.Debug($"AgentLocker.Acquire agent unavailable: '{e.Message}'");
          }

          if (!active)
          {
            LockedAgents.Add(agent.AgentAddress);
            Log.Debug($"AgentLocker.Acquire acquired lock on agent '{agent.AgentAddress}'");
            return agent;
          }
        }
      }

      return null;
    }
  }

  public static void Release(Agent agent)
  {
    if (agent == null)
      return;

    lock (Locker)
    {
      if (LockedAgents.Contains(agent.AgentAddress))
      {
        Log.Debug($"AgentLocker.Release released lock on agent '{agent.AgentAddress}'");
        LockedAgents.Remove(agent.AgentAddress);
      }
    }
  }

  public static List<string> List()
  {
    lock (Locker)
    {
      // Returns a copy, so callers do not see later changes to the lock list.
      return [.. LockedAgents];
    }
  }
  #endregion
}
