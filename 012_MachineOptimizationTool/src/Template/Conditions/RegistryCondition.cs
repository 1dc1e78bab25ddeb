/*
 * Stands for a registry value condition that templates may declare but that is not evaluated:
 * AllowExecution logs a warning and always returns false, so the step carrying it is skipped.
 */
using System.Xml;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template.Conditions
{
    class RegistryCondition : ActionCondition
    {
        public RegistryCondition(XmlNode node, ILogManager logger) : base(node, logger)
        {
            ConditionType = StepConditionType.RegistryValue;
        }

        public override StepConditionType ConditionType { get; }
        public override bool AllowExecution()
        {
            Logger.WriteWarning($"The specified condition ({ConditionType}) is not currently supported; skipping the associated action until a valid condition is defined.");
            return false;
        }
    }
}
