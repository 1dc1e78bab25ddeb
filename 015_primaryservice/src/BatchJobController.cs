/*
 * Serves stored batch jobs over HTTP and allows adding, deleting and clearing them only when
 * Program.Mock is set. Reads round-trip the stored jobs through JSON via Clone. The result is then
 * walked recursively through each batch job, its child jobs and every InnerJob chain. InputData
 * that came back as a JsonElement is first rebuilt as a CreatePackage, and then each job, its
 * InputData and its OutputData are passed to Masker.Mask.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using obdetia_model;
using obdetia_model.PrimaryService;
using garretec.log;
using garretec.system.reflection;

using garretec.system.job_management;
using garretec.system.text.json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_service.Internal.Proxy;

namespace primary_service;

[Authorize]
[Route("api/[controller]")]
[ApiController]
public class BatchJobController : ControllerBase
{
  readonly IBatchJobDb _batchJobDb;

  public BatchJobController(IBatchJobDb batchJobDb)
  {
    _batchJobDb = batchJobDb;

  }

  [HttpPost]
  public void Post(BatchJob batchJob)
  {
    Log.MethodParams(batchJob.Id);
    // Outside mock mode the write endpoints throw, while PackageController still adds batches
    // through IBatchJobDb directly.
    if (!Program.Mock)
      throw new Exception("   crud ops are only allowed on jobs in mock mode");

    _batchJobDb.Add(batchJob);
  }


  [HttpDelete("{id}")]
  public void Delete(string id)
  {
    Log.MethodParams(id);
    if (!Program.Mock)
      throw new Exception("   crud ops are only allowed on jobs in mock mode");

    _batchJobDb.Delete(id);
  }


  [HttpDelete("clear")]
  public void Clear()
  {
    Log.MethodParams();
    if (!Program.Mock)
      throw new Exception("   crud ops are only allowed on jobs in mock mode");

    _batchJobDb.Clear();
  }


  [HttpGet]
  public List<BatchJob> Get() 
  {
    Log.MethodParams();
    // The result of the JSON round trip, not the object returned by the store, is what the fixing
    // and masking below modify. A null result yields an empty list.
    List<BatchJob>? batchJobs = Clone<List<BatchJob>>(_batchJobDb.Get());
    if (batchJobs == null)
      return [];
    
    // Fixing runs before masking so Masker.Mask receives InputData as a CreatePackage rather than
    // a JsonElement.
    FixDeserialization(batchJobs);
    Mask(batchJobs);
    return batchJobs;
  }

  [HttpGet("{id}/{jobFilter?}")]
  public BatchJob Get(string id, string? jobFilter = null)
  {
    Log.MethodParams(id);

    var batchJob = Clone<BatchJob>(_batchJobDb.Get(id));

    FixDeserialization(batchJob);
    Mask(batchJob);
    
    StringBuilder sb = new StringBuilder();
    // jobFilter only shapes the report written to the log at Info level; the returned job is the
    // same whatever filter is given.
    batchJob?.BatchReport(sb, jobFilter);
    Log.Info(sb.ToString());
    return batchJob!;
  }



  static T? Clone<T>(object obj) where T : class, new()
  {
    string? serialized = JsonSerializerUtil.SerializeToString(obj);
    T? t = JsonSerializerUtil.DeserializeString<T>(serialized);
    return t;
  }

  static void FixDeserialization(List<BatchJob>? batchJobs)
  {
    if (batchJobs == null)
      return;
    
    foreach (BatchJob batchJob in batchJobs)
    {
      FixDeserialization(batchJob);
    }
  }
  
  static void FixDeserialization(BatchJob? batchJob)
  {
    if (batchJob == null)
      return;

    // The cast selects the Job overload, which handles the batch's own InputData and InnerJob
    // chain before its child jobs are visited.
    FixDeserialization((Job)batchJob);
    FixDeserialization(batchJob.ChildJobs);
  }
  
  static void FixDeserialization(List<Job>? jobs)
  {
    if (jobs == null)
      return;
    
    foreach (Job job in jobs)
    {
      FixDeserialization(job);
    }
  }

  static void FixDeserialization(Job? job)
  {
    if (job == null)
      return;

    FixDeserialization(job.InnerJob);
    // Only InputData that deserialized as a JsonElement is rebuilt, and it is always read as
    // CreatePackage. If that fails, a warning is logged and the JsonElement is kept.
    if (job.InputData is not JsonElement je)
      return;

    try
    {
      job.InputData = JsonSerializerUtil.DeserializeString(je.ToString()!, typeof(CreatePackage)); 
    }
    catch (Exception e)
    {
      Log.Warn($"{nameof(BatchJobController)}.{nameof(FixDeserialization)} exception {e.GetType().Name} {e.Message}");
    }
  }

  static void Mask(List<BatchJob>? batchJobs)
  {
    if (batchJobs == null)
      return;
    
    foreach (BatchJob batchJob in batchJobs)
    {
      Mask(batchJob);
    }
  }
  
  static void Mask(BatchJob? batchJob)
  {
    if (batchJob == null)
      return;

    Mask((Job)batchJob);
    Mask(batchJob.ChildJobs);
  }
  
  static void Mask(List<Job>? jobs)
  {
    if (jobs == null)
      return;
    
    foreach (Job job in jobs)
    {
      Mask(job);
    }
  }

  static void Mask(Job? job)
  {
    if (job == null)
      return;

    Masker.Mask(job, "xxx");
    Masker.Mask(job.InputData, "xxx");
    Masker.Mask(job.OutputData, "xxx");
    Mask(job.InnerJob);
  }
}
