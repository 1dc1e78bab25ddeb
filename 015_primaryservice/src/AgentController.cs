/*
 * Exposes HTTP endpoints to register, remove, clear and list agents. Put, Delete and Clear pass
 * straight to the static AgentDb. Get builds each listed entry from three sources: the stored
 * agents, the addresses held by AgentLocker, and a status and version call to each agent through
 * the injected IAgentClient.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using garretec.log;
using garretec.system.job_management;
using garretec.system.reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_service.Internal;
using primary_service.Internal.Proxy;
// The controller calls the static stores; the Proxy namespace holds their instance wrappers.
using AgentDb = primary_service.Internal.AgentDb;
using AgentLocker = primary_service.Internal.AgentLocker;
using obdetia_model.PrimaryService;

namespace primary_service;

[Authorize]
[Route("api/[controller]")]
[ApiController]
public class AgentController : ControllerBase
{

  readonly IAgentClient _agentClient;
  public AgentController(IAgentClient agentClient)
  {
    _agentClient = agentClient;
  }

  [HttpPut]
  public void Put(Agent agent)
  {
    // Only the address is logged; the username and password carried by the agent are not passed to
    // the log.
    Log.MethodParams(agent.AgentAddress);
    AgentDb.Add(agent);
  }


  [HttpDelete]
  public void Delete(Agent agent)
  {
    Log.MethodParams(agent.AgentAddress);
    AgentDb.Delete(agent);
  }


  [HttpDelete("clear")]
  public void Clear()
  {
    Log.MethodParams();
    AgentDb.Clear();
  }


  [HttpGet]
  public List<AgentForList> Get()
  {
    Log.MethodParams();
    List<Agent> agents = AgentDb.Get();
    List<AgentForList> ret = [];
    List<string> locked = AgentLocker.List();

    foreach (Agent agent in agents)
    {
      bool isLocked = locked.Contains(agent.AgentAddress);
      bool? isOnline;
      // Any exception from the status call is treated like a null answer, so an unreachable agent
      // is reported as Offline instead of failing the whole list.
      try
      {
        isOnline = _agentClient.GetStatus(agent.AgentAddress, agent.AgentUsername, agent.AgentPassword);
      }
      catch
      {
        isOnline = null;
      }
      
      
      AgentStatus agentStatus;
      // Offline takes precedence over the lock. A locked agent that cannot be reached reports
      // Offline, while a locked agent whose status is false reports Busy. Only an unlocked agent
      // answering false is Available.
      if (isOnline == null)
      {
        agentStatus = AgentStatus.Offline;
      }
      else if (isLocked || isOnline == true)
      {
        agentStatus = AgentStatus.Busy;
      } 
      else
      {
        agentStatus = AgentStatus.Available;
      }
      
      string? version = null;
      // The version is asked only of agents that answered the status call. A failure there leaves
      // Version null without changing the status already chosen.
      if (agentStatus != AgentStatus.Offline)
      {
        try
        {
          version = _agentClient.GetVersion(agent.AgentAddress, agent.AgentUsername, agent.AgentPassword);
        }
        catch
        {
          version = null;
        }
      }
      
      ret.Add(new AgentForList { AgentAddress = agent.AgentAddress, AgentStatus = agentStatus, Version = version });
    }
     
    foreach (AgentForList agentForList in ret)
    {
      Masker.Mask(agentForList, "xxx");
    }

    return ret;
  }

}
