/*
 * Lets a step run depending on whether a WMI query returns any objects. The constructor reads the
 * query text and an operator from the condition node. AllowExecution runs the query anew on each
 * call and compares the result count with that operator.
 */
using System;
using System.Management;
using System.Xml;
using Utilities;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template.Conditions
{
    class WmiQueryCondition : ActionCondition
    {
        private readonly string _queryString;
        private readonly Result _operator;

        /// <summary>
        /// A missing query or operator child throws from here; ActionConditionFactory catches it,
        /// and the step then gets no condition.
        /// </summary>
        public WmiQueryCondition(XmlNode node, ILogManager logger) : base(node, logger)
        {
            ConditionType = StepConditionType.WmiQuery;

            _queryString = node.SelectSingleNode("query").InnerText;
            // Only 'Result is Empty', in any letter case, selects IsEmpty; every other operator
            // text, including text naming other Result members, means IsNotEmpty.
            if (node.SelectSingleNode("operator").InnerText.Equals("Result is Empty", StringComparison.InvariantCultureIgnoreCase))
            {
                _operator = Result.IsEmpty;
            }
            else
            {
                _operator = Result.IsNotEmpty;
            }
        }

        public override StepConditionType ConditionType { get; }
        public override bool AllowExecution()
        {
            try
            {
                Logger.WriteDebug($"Determine if action can execute using {ConditionType}.");

                bool retval;
                // The searcher is disposed once the count is taken, before the log message is
                // built.
                using (var query = new ManagementObjectSearcher(_queryString))
                {
                    var results = query.Get();

                    // Comparing with 0 tests for IsEmpty, the first Result member; e.g. a query
                    // matching no objects gives true under IsEmpty and false under IsNotEmpty.
                    if (_operator == 0)
                    {
                        retval = (results.Count == 0);
                    }
                    else
                    {
                        retval = (results.Count != 0);
                    }
                }

                string msg;
                if (retval)
                { 
                    msg = "Action allowed.";
                }
                else
                {
                    msg = "Action denied.";
                }

                Logger.WriteDebug($"{ConditionType} completed: {msg}");
                return retval;
            }
            catch (Exception ex)
            {
                // An invalid query or a WMI failure denies the step instead of letting it run.
                Logger.WriteError("FAILURE: Error attempting to check condition: " + ex.Message);

                // Exception thrown, do not continue
                return false;
            }
        }
    }
}
