/*
 * Builds the optional condition for a step from its conditions element, choosing the
 * ActionCondition subclass by the condition's type text. Steps that check their Condition run
 * unconditionally when it is null.
 */
using System;
using System.Xml;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template.Conditions
{
    public static class ActionConditionFactory
    {
        public static ActionCondition GetCondition(XmlElement node, ILogManager logger)
        {
            try
            {
                // Only the first conditions element is read, and inside it only the first
                // condition; further condition elements have no effect.
                var conditionNode = node.SelectSingleNode("conditions");

                // conditions are optional, return null if none are defined
                if (conditionNode == null)
                {
                    return null;
                }

                var condition = conditionNode.SelectSingleNode("condition");
                // A conditions element without a condition or type child throws here, and
                // exceptions from subclass constructors such as WmiQueryCondition's reach the same
                // catch; both give null, so the step behaves as if it had no condition.
                switch (condition.SelectSingleNode("type").InnerText)
                {
                    case "WMI query":
                        return new WmiQueryCondition(condition, logger);
                    // Both "System environment" and the form with a leading space are accepted.
                    case "System environment":
                    case " System environment":
                        return new SystemEnvCondition(condition, logger);
                    case "Registry value":
                        return new RegistryCondition(condition, logger);
                    case "Command":
                        return new CommandCondition(condition, logger);
                    // Unknown type text returns null without a log entry.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.WriteError("Failed to create a valid condition; Error:" + ex.Message);
            }

            return null;
        }
    }
}
