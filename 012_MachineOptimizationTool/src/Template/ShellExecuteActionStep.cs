using System;
using System.IO;
using System.Net;
using System.Xml;
using Utilities;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template
{
    /// <summary>
    /// Runs a command line from the template; the first space separates the program from its
    /// arguments.
    /// </summary>
    class ShellExecuteActionStep : ActionStep
    {
        private readonly string _commandString;

        public ShellExecuteActionStep(XmlElement node, ILogManager logger) : base(node, logger)
        {
            ActionType = StepActionType.ShellExecute;
            try
            {
                var actionNode = node.SelectSingleNode("action");

                // On Windows the whole command, arguments included, is upper-cased, which alters
                // case-sensitive arguments; elsewhere program names are case-sensitive, so it is
                // taken as written.
                var command = actionNode.SelectSingleNode("command").InnerText;
                _commandString = OperatingSystem.IsWindows() ? command.ToUpper() : command;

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

                // parse the string for the program name
                var i = _commandString.IndexOf(" ");
                var pgmName = i < 0 ? _commandString : _commandString.Substring(0, i);

                // parse the second part of command string to get the command line without HTML encoding/escaping
                var cmdLine = i < 0 ? string.Empty : WebUtility.HtmlDecode(_commandString.Substring(i + 1));


                if (pgmName.StartsWith("powershell", StringComparison.InvariantCultureIgnoreCase) && Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    // A 32-bit process on 64-bit Windows is redirected to SysWOW64; the sysnative
                    // path reaches the 64-bit PowerShell.
                    pgmName = Path.Combine(Environment.GetEnvironmentVariable("windir"), "sysnative\\windowspowershell\\v1.0\\powershell.exe");
                }

                clr.Run(pgmName, cmdLine, timeout, true);  // blocking call

                Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
            }
            catch (Exception ex)
            {
                Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
            }
        }
    }
}
