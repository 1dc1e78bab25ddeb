/*
 * Base for step conditions: each subclass reports its kind and decides in AllowExecution whether
 * the owning step may run, using the condition node and logger stored here.
 */
using System.Xml;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template.Conditions
{
    public abstract class ActionCondition
    {
        public enum StepConditionType { WmiQuery, SystemEnvironment, RegistryValue, Command };
        /// <summary>
        /// Of these operators, WmiQueryCondition uses only IsEmpty and IsNotEmpty.
        /// </summary>
        public enum Result { IsEmpty, IsNotEmpty, Contains, Equals, In, NotContain, NotEqual, NotIn }

        public abstract StepConditionType ConditionType { get; }
        public abstract bool AllowExecution();

        protected XmlNode Node { get; }
        protected ILogManager Logger { get; }

        protected ActionCondition(XmlNode node, ILogManager logger)
        {
            Node = node;
            Logger = logger;
        }
    }
}
