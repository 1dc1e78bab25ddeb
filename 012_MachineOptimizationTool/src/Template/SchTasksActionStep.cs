/*
 * Enables or disables a scheduled task by running schtasks.exe with /change. The constructor reads
 * the task name and the desired status. Execute checks the optional condition, builds the argument
 * string and runs it through CommandLineRunner with the step timeout.
 */
using System;
using System.Xml;
using Utilities;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template
{
    class SchTasksActionStep : ActionStep
    {
        public enum SchTasksStatus { Enabled, Disabled }
        protected string TaskName { get; }
        protected SchTasksStatus TaskStatus { get; }

        /// <summary>
        /// Status text is case-insensitive, and missing or unknown status leaves TaskStatus at
        /// Enabled, its 0 value; a missing params or taskName element is caught and logged, leaving
        /// TaskName null.
        /// </summary>
        public SchTasksActionStep(XmlElement node, ILogManager logger) : base(node, logger)
        {
            ActionType = StepActionType.SchTasks;

            try
            {
                var paramsNode = node.SelectSingleNode("action").SelectSingleNode("params");

                TaskName = paramsNode.SelectSingleNode("taskName").InnerText;

                switch (paramsNode.SelectSingleNode("status").InnerText.ToUpper())
                {
                    case "DISABLED":
                        TaskStatus = SchTasksStatus.Disabled;
                        break;
                    case "ENABLED":
                        TaskStatus = SchTasksStatus.Enabled;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Creating {ActionType} action ({Name}) failed due to an error: {ex.Message}");
            }
        }

        public override void Execute(int timeout)
        {
            if (Condition != null && !Condition.AllowExecution())
            {
                Logger.WriteInfo($"SKIPPED\tCannot execute {ActionType} action: {Name}; Blocked by the defined condition.");
                return;
            }

            Logger.WriteInfo($"Execute {ActionType} action: {Name}");

            try
            {
                // setup the command line runner
                var clr = new CommandLineRunner(Logger);

                // task names cannot contain quotes; strip them so the argument cannot be broken out of
                var taskName = TaskName?.Replace("\"", string.Empty);
                // E.g. task \Folder\Task with status Disabled gives the arguments /change /tn
                // "\Folder\Task" /disable.
                string args = $"/change /tn \"{taskName}\" /" + (TaskStatus == 0 ? "enable" : "disable");  // enumeration values of enabled=0 and disabled=1
                clr.Run("schtasks.exe", args, timeout, true);  // blocking call

                // SUCCESS is logged whenever Run returns without throwing; the schtasks exit code
                // is not inspected here.
                Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
            }
            catch (Exception ex)
            {
                Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
            }
        }
    }
}
