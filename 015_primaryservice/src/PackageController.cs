/*
 * Starts a batch that creates one package per requested CreatePackage on registered agents and
 * returns the BatchJob tracking it. Post builds a JobTask whose callbacks take an agent from
 * IAgentLocker, start the package there, look up its status, copy its log into LogController and
 * release the agent after a delay. That task is wrapped in a BatchJobTask that sends a completion
 * email. Every returned batch, including the early exits, is first stored in IBatchJobDb.
 */
using System.Threading;
using obdetia_model;
using obdetia_model.PrimaryService;
using garretec.log;
using garretec.system.job_management;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_service.Internal;
using primary_service.Internal.Proxy;

namespace primary_service;

[Authorize]
[Route("api/[controller]")]
[ApiController]
public class PackageController : ControllerBase
{
  readonly IAgentClient _agentClient;
  readonly IAgentDb _agentDb;
  readonly IAgentLocker _agentLocker;
  readonly IAppSettings _appSettings;
  readonly IBatchJobDb _batchJobDb;
  readonly IProgram _program;

  public PackageController(IAppSettings appSettings, IBatchJobDb batchJobDb, IAgentClient agentClient, IAgentDb agentDb, IProgram program, IAgentLocker agentLocker)
  {
    _appSettings = appSettings;
    _batchJobDb = batchJobDb;
    _agentClient = agentClient;
    _agentDb = agentDb;
    _program = program;
    _agentLocker = agentLocker;
  }

  [HttpPost]
  public BatchJob Post(CreatePackagesParams createPackagesParams)
  {
    Log.MethodParams(createPackagesParams.CreatePackages.Count);

    #region no agents

    if (_agentDb.Get().Count == 0)
    {
      Log.Warn("THERE ARE NO AGENTS, DONE");
      var noAgentsBj = new BatchJob { Id = Guid.NewGuid(), JobStatus = JobStatus.Complete, Message = "THERE ARE NO AGENTS, DONE" };
      _batchJobDb.Add(noAgentsBj);
      return noAgentsBj;
    }

    #endregion

    List<CreatePackage> createPackages = createPackagesParams.CreatePackages;

    CancellationTokenSource cancellationTokenSourceForBatch = new CancellationTokenSource();
    // The token acts as a sliding idle limit because the After callback re-arms CancelAfter each
    // time a job finishes. With a limit of 60000 ms, the batch is cancelled only after a full
    // minute in which no job completes.
    cancellationTokenSourceForBatch.CancelAfter(_appSettings.CreatePackagesMaxIdleTimeMs);
    
    #region send start email

    // A failed start email ends the request with a Complete batch carrying a message, before any
    // job is started.
    try
    {
      EmailSender.SendStartedEmail(createPackagesParams);
    }
    catch (Exception e)
    {
      Log.Warn("unable to send started email. " + e.GetType().Name + " " + e.Message);
      var startEmailExceptionBj = new BatchJob { Id = Guid.NewGuid(), JobStatus = JobStatus.Complete, Message = "COULD NOT SEND STARTED EMAIL, DONE" };
      _batchJobDb.Add(startEmailExceptionBj);
      return startEmailExceptionBj;
    }

    #endregion

    #region batch task

    JobTask<CreatePackage, Agent> jobTask = new JobTask<CreatePackage, Agent>
    {
      Action = 
        (resource, inputData, _) => 
        {
          if (resource == null) 
            return null;


          if (inputData == null)
            return null;

          
          // RunLocation is overwritten with only the host part of the agent address, as computed
          // by GetHostFromUrl.
          Job? job = _agentClient.CreatePackage(inputData, resource.AgentAddress, resource.AgentUsername, resource.AgentPassword);
          if (job != null)
            job.RunLocation = GetHostFromUrl(resource.AgentAddress);

          return job;
        },
      
      ActionStatus = 
        (resource, _, outerJob) =>
        {
          if (resource == null)
            return null;
        
          if (outerJob?.InnerJob == null)
            return null;
        
          string id = outerJob.InnerJob.Id.ToString();
          
          Job? job = _agentClient.GetJob(id, resource.AgentAddress, resource.AgentUsername, resource.AgentPassword);
          if (job != null)
            job.RunLocation = GetHostFromUrl(resource.AgentAddress);

          return job;
        },
      
      PollActionStatusIntervalMs = _appSettings.CreatePackagesPollActionStatusIntervalMs,
      ActionTimeoutMs = _appSettings.CreatePackagesMaxJobTimeMs,
      
      UndoAction =
        (_, _, _) =>
        {
        },
        
      ContinueWith =
        (resource, _, outerJob) =>
        {
          if (resource == null)
            return;

          if (outerJob?.InnerJob == null)
            return;

          string id = outerJob.InnerJob.Id.ToString();

          // The agent's log is stored under the inner job id, which is the key the LogController
          // Get endpoint looks up.
          string? log = _agentClient.GetLog(id, resource.AgentAddress, resource.AgentUsername, resource.AgentPassword);
          if (log == null)
            return;
          
          LogController.Add(id, log);
        },

      After = 
        (_, _, _) => 
        {
          cancellationTokenSourceForBatch.CancelAfter(_appSettings.CreatePackagesMaxIdleTimeMs);
        },
      
      AcquireResource =
        _ => _agentLocker.Acquire(),

      PollResourceIntervalMs = _appSettings.CreatePackagesPollResourceIntervalMs,
      
      ReleaseResource =
        agent =>
        {
          // A null ReleaseResourceDelayMs falls back to Program.DefaultReleaseResourceDelayMs. The
          // sleep blocks the releasing thread and keeps the agent locked for that long before
          // Release runs.
          int delayBeforeReleasing = _appSettings.ReleaseResourceDelayMs ?? Program.DefaultReleaseResourceDelayMs;
          Log.Debug($"primary_service.PackageController.Post.ReleaseResource sleeping before releasing resource for '{delayBeforeReleasing}'ms");
          System.Threading.Thread.Sleep(delayBeforeReleasing);
          _agentLocker.Release(agent);
        }
    };

    BatchJobTask<CreatePackage, Agent> batchJobTask = new BatchJobTask<CreatePackage, Agent>
    {
      JobTask = jobTask,
      MaxTries = createPackagesParams.CaptureRetryCount ?? _agentDb.Get().Count,
      After =
        batch => 
        {
          try
          {
            // Unlike a start email failure, a completion email failure is only logged and the
            // batch keeps its result.
            EmailSender.SendCompletedEmail(batch, createPackagesParams);
          }
          catch (Exception e)
          {
            Log.Warn("unable to send completed email. " + e.GetType().Name + " " + e.Message);
          }
        }
    };

    #endregion


    BatchJob batchJob = batchJobTask.RunAsync(createPackages, cancellationTokenSourceForBatch);
    // Names are adjusted after RunAsync returns, on the same BatchJob object that is then stored
    // and returned.
    AdjustJobNames(batchJob, createPackagesParams);


    _batchJobDb.Add(batchJob);
    return batchJob;
  }

  static void AdjustJobNames(BatchJob batchJob, CreatePackagesParams createPackagesParams)
  {
    Log.MethodParams(batchJob.ChildJobs.Count, createPackagesParams.CreatePackages.Count);
    int count=0;
    // count adds 100 per 100 ms sleep, so it tracks elapsed milliseconds. The wait stops once
    // ChildJobs reaches the number of requests or after about 10000 ms, and names are then set on
    // whatever children exist.
    while (batchJob.ChildJobs.Count < createPackagesParams.CreatePackages.Count && count < 10000)
    {
      Thread.Sleep(100);
      count += 100;
    }
    int cnt = 0;
    foreach (Job job in batchJob.ChildJobs)
    {
      // Children whose InputData is not a CreatePackage keep their name, and cnt counts only the
      // renamed jobs.
      if (job.InputData is not CreatePackage createPackage)
        continue;
      
      job.Name = createPackage.Name; 
      cnt++;
    }
    Log.Debug($"PackageController.AdjustJobNames complete, {cnt} job names adjusted");
  }
  
  
  static string? GetHostFromUrl(string? address)
  {
    try
    {
      // Null or empty input is returned unchanged, as is any string the Uri constructor rejects. A
      // valid absolute URL yields only its host, with scheme, port and path dropped.
      if (string.IsNullOrEmpty(address))
        return address;
      
      Uri uri = new Uri(address);
      return uri.Host;
    }
    catch
    {
      return address;
    }
  }
}
