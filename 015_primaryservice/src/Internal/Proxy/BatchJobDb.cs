/*
 * Wraps the static batch job store as an IBatchJobDb instance so the store can be injected. It
 * forwards add, delete by id, clear and both lookups unchanged.
 */
using System.Collections.Generic;

using garretec.log;
using garretec.system.job_management;

namespace primary_service.Internal.Proxy;

public class BatchJobDb : IBatchJobDb
{
  public void Add(BatchJob batchJob) => garretec.system.job_management.BatchJobDb.Add(batchJob);

  public void Delete(string id) => garretec.system.job_management.BatchJobDb.Delete(id);

  public void Clear() => garretec.system.job_management.BatchJobDb.Clear();

  public List<BatchJob> Get() => garretec.system.job_management.BatchJobDb.Get();

  public BatchJob Get(string id) => garretec.system.job_management.BatchJobDb.Get(id);
}
