/*
 * Keeps the registered agents in memory, loading them lazily from an encrypted JSON file on first
 * access and rewriting that file after every change. Add, Delete and Clear each build a new list,
 * assign it under the shared lock and call Save. Save writes an encrypted shallow copy, or removes
 * the file when nothing is left. Load is the reverse: a missing file or a null decrypted result
 * yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using obdetia_model.PrimaryService;

using garretec.log;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.text.json;

namespace primary_service.Internal;

/// <summary>
/// Static store of agents kept in one JSON file under ProgramData; changes are made under a lock and
/// replace the shared list, so lists already handed out are not modified.
/// </summary>
internal class AgentDb
{
  internal const string JsonFile = "primary-service.agents.json";
  /// <summary>
  /// On Windows the folder keeps the %ProgramData% token, which DbFile expands on each read.
  /// Elsewhere the folder is built from the ProgramData variable or, if that is unset, from the
  /// common application data folder.
  /// </summary>
  internal static readonly string Folder = OperatingSystem.IsWindows() ? @"%ProgramData%\Renvetor Labs\FlexApp Packaging Automation" : Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Renvetor Labs", "FlexApp Packaging Automation");
  private static List<Agent> _agents;
  private static readonly object _lock = new();

  private static List<Agent> Agents
  {
    get
    {
      // Monitor locks are re-entrant, so Add, Delete and Clear can read Agents while already
      // holding _lock.
      lock (_lock)
      {
        if (_agents == null)
          Load();

        return _agents;
      }
    }
    set => _agents = value;
  }
  internal static string DbFile
  {
    get
    {
      var folder = Environment.ExpandEnvironmentVariables(Folder);
      var filename = Path.Combine(folder, JsonFile);
      return filename;
    }
  }

  #region API
  public static void Add(Agent agent)
  {
    Log.MethodParams(agent.AgentAddress);

    lock (_lock)
    {
      // Matching ignores case, so adding an address that differs only in case replaces the stored
      // agent. Delete also saves, so a replacement writes the file twice.
      if (Agents.Any(x => x.AgentAddress.Equals(agent.AgentAddress, StringComparison.InvariantCultureIgnoreCase)))
        Delete(agent);

      Agents = [.. Agents, agent];
      Save();
    }

    Log.Debug($"   Agents.Count : {Agents.Count}");
  }

  public static void Delete(Agent agent)
  {
    Log.MethodParams(agent.AgentAddress);

    lock (_lock)
    {
      var delete = Agents.FirstOrDefault(x => x.AgentAddress.Equals(agent.AgentAddress, StringComparison.InvariantCultureIgnoreCase));

      if (delete != null)
      {
        var agents = new List<Agent>(Agents);
        agents.Remove(delete);
        Agents = agents;
      }
      else
        Log.Warn($"   did not find agent to remove");

      // Runs even when nothing matched, rewriting the file with the same agents.
      Save();
    }

    Log.Debug($"   Agents.Count : {Agents.Count}");
  }

  public static void Clear()
  {
    Log.MethodParams();

    lock (_lock)
    {
      Agents = [];
      Save();
    }

    Log.Debug($"   Agents.Count : {Agents.Count}");
  }

  public static List<Agent> Get()
  {
    Log.MethodParams();

    Log.Debug($"   Agents.Count : {Agents.Count}");

    return Agents;
  }
  #endregion API

  #region helpers
  internal static void Save()
  {
    Log.MethodParams();

    var dbFile = DbFile;

    // An empty list deletes the file instead of writing one, and Load then reads the missing file
    // back as an empty list.
    if (Agents.Count == 0)
    {
      if (File.Exists(dbFile))
        File.Delete(dbFile);
      return;
    }

    var agentsCopy = Copier.ShallowClone<Agent>(Agents);

    var directory = Path.GetDirectoryName(dbFile);
    if (directory != null && !Directory.Exists(directory))
      Directory.CreateDirectory(directory);

    var protectedObject = PropertyCryptor.Encrypt(agentsCopy, Protector.Protect);
    JsonSerializerUtil.SerializeToFile(dbFile, protectedObject);
  }

  internal static void Load()
  {
    Log.MethodParams();

    var dbFile = DbFile;

    if (!File.Exists(dbFile))
    {
      Agents = [];
      return;
    }

    var agents = dbFile.DeserializeFile<List<Agent>>();
    var clearText = PropertyCryptor.Decrypt(agents, Protector.Unprotect);

    Agents = (List<Agent>)clearText ?? [];
  }
  #endregion helpers
}
