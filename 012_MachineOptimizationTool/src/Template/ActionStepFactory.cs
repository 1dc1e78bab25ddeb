/*
 * Turns a step element into the matching ActionStep subclass, chosen by the text of its
 * action/type child, and returns null when no subclass fits.
 */
using System;
using System.Xml;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template
{
    public static class ActionStepFactory
    {
        public static ActionStep GetActionStep(XmlElement node, ILogManager logger)
        {
            try
            {
                // A step without an action or type child makes SelectSingleNode return null, so
                // the chained call throws; the catch logs it and null is returned.
                var type = node.SelectSingleNode("action").SelectSingleNode("type").InnerText;
                // Matching is exact and case-sensitive, and the custom check type is written with
                // a space.
                switch (type)
                {
                    case "Registry":        return new RegistryActionStep(node, logger);
                    case "Service":         return new ServiceActionStep(node, logger);
                    case "ShellExecute":    return new ShellExecuteActionStep(node, logger);
                    case "SchTasks":        return new SchTasksActionStep(node, logger);
                    case "Custom Check":    return new CustomCheckActionStep(node, logger);
                    // An unrecognized type returns null without any log entry.
                    default:                break;
                }
            }
            catch (Exception ex)
            {
                logger.WriteError("Failed to create a valid action; Error:" + ex.Message);
            }

            return null;
        }
    }
}
