using System.Xml;
using MachineOptimizationTool.Template.Conditions;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template
{
    /// <summary>
    /// Base for every template step; the constructor reads the name, description and optional
    /// condition from the step element.
    /// </summary>
    public abstract class ActionStep
    {
        /// <summary>
        /// Defines how the action/step will execute.
        /// </summary>
        public abstract void Execute(int timeout);

        /// <summary>
        /// Defines the different types of actions/steps the optimizer will provide
        /// </summary>
        public enum StepActionType
        {
            /// <summary>
            /// These numbers are not used when parsing; the factory matches type strings instead,
            /// and "Custom Check" contains a space where this member has an underscore.
            /// </summary>
            Registry = 1, ShellExecute = 2, SchTasks = 3, Service = 4, Custom_Check = 5
        }

        /// <summary>
        /// Unique identifier - read-only
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Step's description - read-only
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// The XML element that is used by the action/step.
        /// </summary>
        protected XmlElement Node { get; }

        /// <summary>
        /// Used for log message generation
        /// </summary>
        protected ILogManager Logger { get; }

        /// <summary>
        /// Indicates whether or not an action/step can execute; based on optional conditions.
        /// </summary>
        protected ActionCondition Condition { get; }

        /// <summary>
        ///  One of the StepActionTypes 
        /// </summary>
        protected StepActionType ActionType { get; set; }

        /// <summary>
        /// Action Step Constructor
        /// </summary>
        protected ActionStep(XmlElement node, ILogManager logger)
        {
            Node = node;
            Logger = logger;
            Name = Node.GetAttribute("name");
            Description = Node.GetAttribute("description");
            // The condition is built once here, while each step checks it again at execution time.
            Condition = ActionConditionFactory.GetCondition(Node, Logger);
        }
    }
}
