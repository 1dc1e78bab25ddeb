/*
 * Keeps agent logs in a static in-memory map shared by all requests, under one lock, and lets
 * clients fetch one by id.
 */
using System.Collections.Generic;
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace primary_service;

[Authorize]
[Route("api/[controller]")]
[ApiController]
public class LogController : ControllerBase
{

  static readonly Dictionary<string, string> Data = new();

  public static void Add(string id, string log)
  {
    lock (Data)
    {
      // Adding an id that already exists replaces its log, so the newest log wins.
      if (Data.ContainsKey(id))
        Data.Remove(id);
      
      Data.Add(id, log);
    }
  }
  




  [HttpGet("{id}")]
  public string? Get(string id)
  {
    Log.MethodParams(id);
    lock (Data)
    {
      if (!Data.ContainsKey(id))
        return null;

      return Data[id];
    }
  }
}
