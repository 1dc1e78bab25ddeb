/*
 * Stands for a command condition that templates may declare but that is not evaluated:
 * AllowExecution logs a warning and always returns false, so the step carrying it is skipped.
 */
using System.Xml;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template.Conditions
{
    class CommandCondition : ActionCondition
    {
        public CommandCondition(XmlNode node, ILogManager logger) : base(node, logger)
        {
            ConditionType = StepConditionType.Command;
        }

        public override StepConditionType ConditionType { get; }
        public override bool AllowExecution()
        {
            Logger.WriteWarning($"The specified condition ({ConditionType}) is not currently supported; skipping the associated action until a valid condition is defined.");
            return false;
        }
    }
}
