/*
 * Records machine facts in the log for a custom check step. The constructor picks a target from
 * the action's target text and reads its parameters. Execute writes the expected bounds beside the
 * measured total disk size or drive count. No pass or fail is computed, and Execute does not
 * consult the step's condition.
 */
using System;
using System.IO;
using System.Xml;
using Utilities;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template
{
    class CustomCheckActionStep : ActionStep
    {
        /// <summary>
        /// Disk_Count has value 0, so _targetType holds it when the target text matched nothing.
        /// </summary>
        public enum CustomCheckTarget { Disk_Count = 0, Disk_Space = 1, Installed_Program = 2 };

        private string _programName;
        /// <summary>
        /// _noLess and _noGreater are only echoed into the log lines as the expected lower and
        /// upper bounds.
        /// </summary>
        private int _noLess;
        private int _noGreater;
        private CustomCheckTarget _targetType;

        /// <summary>
        /// A missing action, params or target element, or a bound that int.Parse rejects, is caught
        /// and logged. Fields keep whatever was set before the failure, e.g. a DISK SPACE target
        /// with a bad noGreater keeps Disk_Space with _noGreater at 0.
        /// </summary>
        public CustomCheckActionStep(XmlElement node, ILogManager logger) : base(node, logger)
        {
            ActionType = StepActionType.Custom_Check;
            try
            {
                var actionNode = node.SelectSingleNode("action");
                var paramsNode = actionNode.SelectSingleNode("params");

                // Target text is upper-cased, so 'Disk Space' and 'disk space' both match;
                // unrecognized text assigns nothing.
                switch (actionNode.SelectSingleNode("target").InnerText.ToUpper())
                {
                    case "INSTALLED PROGRAM":
                        _targetType = CustomCheckTarget.Installed_Program;
                        _programName = paramsNode.SelectSingleNode("programName").InnerText;
                        break;
                    case "DISK SPACE":
                        _targetType = CustomCheckTarget.Disk_Space;
                        _noLess = int.Parse(paramsNode.SelectSingleNode("noLess").InnerText);
                        _noGreater = int.Parse(paramsNode.SelectSingleNode("noGreater").InnerText);
                        break;
                    case "DISK COUNT":
                        _targetType = CustomCheckTarget.Disk_Count;
                        _noLess = int.Parse(paramsNode.SelectSingleNode("noLess").InnerText);
                        _noGreater = int.Parse(paramsNode.SelectSingleNode("noGreater").InnerText);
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
            Logger.WriteInfo($"Execute {ActionType} action: {Name}");

            switch (_targetType)
            {
                case CustomCheckTarget.Disk_Space:
                    {
                        var drives = DriveInfo.GetDrives();

                        // Add the total sizes of all drives
                        long totalDiskSize = 0;
                        foreach (var drive in drives)
                        {
                            // DriveInfo.TotalSize throws for drives that are not ready, such as an
                            // empty optical drive, so those drives are skipped.
                            if (!drive.IsReady)
                            {
                                continue;
                            }
                            // The sizes of all ready drives, removable or network ones included,
                            // are summed before conversion; e.g. 500107862016 bytes divided by
                            // 1024 three times gives 465 GB, since integer division drops the
                            // fraction.
                            totalDiskSize += drive.TotalSize;
                        }

                        // convert bytes to GB
                        long totalDiskSizeGb = totalDiskSize / 1024 / 1024 / 1024;

                        // Write the values to the log file
                        Logger.WriteInfo($"{Name}\t{Description}\tExpected Result: No Less Than {_noLess} GB and No Greater Than {_noGreater} GB\tActualResult:{totalDiskSizeGb} GB");
                        break;
                    }

                case CustomCheckTarget.Disk_Count:
                    {
                        // The count is every drive GetDrives returns, ready or not, so an empty
                        // optical drive counts here although the size check skips it.
                        var drives = DriveInfo.GetDrives();
                        Logger.WriteInfo($"{Name}\t{Description}\tExpected Result: No Less Than {_noLess} and No Greater Than {_noGreater}\tActualResult:{drives.Length}");
                        break;
                    }

                case CustomCheckTarget.Installed_Program:
                    // This target only logs a FAILURE line; no program lookup takes place.
                    Logger.WriteInfo($"FAILURE\tCannot execute {ActionType}: the action is not currently supported.");
                    break;

                default:
                    break;
            }
        }
    }
}
