/*
 * Starts a package build as a background job and returns at once. Post stores a new job in JobDb,
 * snapshots it, then launches a JobTask that runs the packager. The task records the exit code,
 * output and log text on the stored job, and fails it on the timeout code or an unexpected exit
 * code. The busy flag in StatusController allows one build at a time and is released only after a
 * configurable delay.
 */
using System;
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_client;
using System.Threading;
using garretec.system.reflection;
using garretec.system.job_management;
using obdetia_model;
using agent_service.Internal;

namespace agent_service
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class PackageController : ControllerBase
    {
        [HttpPost]
        public Job Post([FromBody] PackageCreateArgs packageCreateArgs)
        {
            Log.MethodParams(packageCreateArgs.Name);

            var job = new Job
            {
                Id = Guid.NewGuid(),
                Name = packageCreateArgs.Name,
                JobStatus = JobStatus.Syncing,
            };

            JobDb.Add(job);
            // The clone is taken before RunAsync, so the response shows the initial Syncing state
            // and not fields the task sets later.
            var clonedJob = job.ShallowClone();

            new JobTask<PackageCreateArgs, object>
            {
                Action = (_, _, _) =>
                {
                    job.ExitCode = BriteNexExe.Run(packageCreateArgs, Program.Mock, out var packageXmlFile, out var stdOut);
                    var data = new System.Text.StringBuilder();
                    try
                    {
                        job.OutputData = packageXmlFile.ToString();
                    }
                    catch
                    {
                        Log.Warn("PackageController.Post.Action unable to load packagexml");    
                    }

                    // The report text goes only to the debug log.
                    job.Report(0, "", data);
                    Log.Debug($"agent_service.{nameof (PackageController)}.{nameof (Post)} {data.ToString()}");
                    // Stored under the job id, so LogController returns stdout followed by the
                    // package XML text.
                    LogController.Add(job.Id.ToString(), stdOut.ToString() + packageXmlFile?.ToString());

                    // hard coded because JobRunner.Run will throw an exception due to timeout enforcement
                    if (job.ExitCode == -202983453)
                    {
                        throw new Exception("package create / installer timed out");
                    }

                    // Success means the exit code equals InstallerExitCode, or 0 when that is
                    // null; with InstallerExitCode 5, an exit code of 0 fails the job.
                    if (job.ExitCode != (packageCreateArgs.InstallerExitCode ?? 0))
                    {
                        throw new Exception(packageXmlFile.ToString());
                    }

                    return null;
                },
                AcquireResource = _ =>
                {
                    // Returns null while another build holds the busy flag; otherwise it claims
                    // the flag and returns a non-null token.
                    if (StatusController.GetIsBusy())
                    {
                        return null;
                    }

                    StatusController.SetIsBusy(true);

                    return new object();
                },
                ReleaseResource = _ =>
                {
                    // The delay comes from settings, or from the program default when settings or
                    // the value are null.
                    var sleepMs = Program.AppSettings?.ReleaseResourceDelayMs ?? Program.DefaultReleaseResourceDelayMs;

                    Log.Debug($"agent_service.{nameof (PackageController)}.{nameof (Post)}.{nameof (JobTask<PackageCreateArgs, object>.ReleaseResource)} sleeping before releasing resource for '{sleepMs}'ms");
                    System.Threading.Thread.Sleep(sleepMs);

                    StatusController.SetIsBusy(false);
                }
            }.RunAsync(packageCreateArgs, null, job);

            return clonedJob;
        }

    }
}
