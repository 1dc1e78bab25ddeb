/*
 * Runs the tool from the command line. It parses switches and a template path, starts a log file
 * beside the executable, then loads the XML template and walks its group elements. Each step
 * element inside a root-level group, at any nesting depth, is passed to ActionStepFactory, and
 * each step object it returns gets Execute with the timeout in milliseconds. The template's
 * version is recorded in the registry before any step runs, and the machine restarts after the
 * walk unless -norestart was given. Any early return, such as for a missing template, ends the run
 * without a restart.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Xml;
using Utilities;
using Utilities.Interfaces;
using MachineOptimizationTool.Template;
using System.Diagnostics;

namespace MachineOptimizationTool
{
    public class Program
    {
        /// <summary>
        /// Switches that match none of the known names are ignored without any message, and a later
        /// plain argument replaces an earlier one.
        /// </summary>
        static void Main(string[] args)
        {
            // setup logging
            string logLevelString = "Info";
            // Any argument that does not start with a dash becomes the template path, so when
            // several are given the last one wins.
            string optimizationFileName = null;
            bool restartOnCompletion = true;
            bool showConsoleMessages = true;
            // userTimeout doubles as a status: -1 means no value followed -t, -2 means the value
            // did not parse, and a non-negative number is the parsed timeout in milliseconds.
            bool userTimeoutParameter = false;
            int userTimeout = -1;

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    if (args[i].Equals("-h", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Console.Out.WriteLine("\nOptimizes the machine using a provided optimization template.\n\n" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " [-d] [-h] [-norestart] [-t seconds] template\n\ntemplate\tSpecifies the template filename and path\n\n-d\t\tEnables debug logging (Info level logging otherwise)\n-h\t\tDisplays this help information\n-q\t\tHides console logging messages\n-norestart\tDo not restart the machine after optimization completes\n-t seconds\tThe number of seconds to wait for a command to execute (default is 60)\n\n");
                        // -h returns before any log file is archived or created.
                        return;
                    }

                    if (args[i].Equals("-d", StringComparison.InvariantCultureIgnoreCase))
                    {
                        logLevelString = "Debug";
                    }
                    else if (args[i].Equals("-norestart", StringComparison.InvariantCultureIgnoreCase))
                    {
                        restartOnCompletion = false;
                    }
                    else if (args[i].Equals("-q", StringComparison.InvariantCultureIgnoreCase))
                    {
                        showConsoleMessages = false;
                    }
                    else if (args[i].Equals("-t", StringComparison.InvariantCultureIgnoreCase))
                    {
                        userTimeoutParameter = true;
                        // A value is taken only if it exists and does not start with a dash, so
                        // '-t -5' leaves userTimeout at -1, and '-5' then goes through the switch
                        // checks, matches none and is ignored.
                        if (args.Length > i+1 && !(args[i+1].StartsWith("-")))
                        {
                            if (!Int32.TryParse(args[i + 1], out userTimeout))
                            {
                                // ignore the invalid value
                                userTimeout = -2;
                            }
                            else
                            {
                                // Seconds become milliseconds, e.g. '-t 90' gives 90000.
                                userTimeout = userTimeout * 1000;  // match the timespan requirements
                            }
                        }
                    }
                }
                else
                {
                    // if previous arg was -t and this arg is a valid int, skip it.
                    if (((i - 1) >= 0) && args[i - 1].Equals("-t", StringComparison.InvariantCultureIgnoreCase) && userTimeout >= 0)
                    {
                        // Only a value that parsed is skipped here, e.g. '-t 30 tpl.xml' gives a
                        // 30000 ms timeout and tpl.xml as the template; any other plain argument
                        // falls through to the filename assignment.
                        continue;
                    }

                    // assume any non-parameter based argument is the template filename.
                    optimizationFileName = args[i];
                }
            }

            // get the execution path for the executable
            string executionPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The log is named after the assembly and placed in the executable's directory, not
            // the current working directory.
            string logFile = Path.Combine(executionPath, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".log");

            // archive the existing log file
            if (File.Exists(logFile))
            {
                try
                {
                    // The previous log is renamed with a timestamp suffix so this run starts a new
                    // file; a failed rename is ignored.
                    File.Move(logFile, logFile + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".log");
                }
                catch
                {
                    /* not a critical path in execution; this block intentionally left blank */
                }
            }

            // Created only after parsing, so the level and console flag chosen by -d and -q take
            // effect from the first message.
            ILogManager logger = new LogManager(logLevelString, logFile, showConsoleMessages, false);
            logger.WriteInfo("Machine Optimization Tool logging started.");
            logger.WriteInfo("******************************************");

            // start a stopwatch to enable performance tracking
            var sw = new Stopwatch();
            sw.Start();

            logger.WriteInfo(string.Format("Is OS 64bit:{0}", Environment.Is64BitOperatingSystem));
            logger.WriteInfo(string.Format("Is Process 64bit:{0}", Environment.Is64BitProcess));

            #region Parameter and File Validation
            // check that a file name has been set; the last parameter should be the templatefile name/path
            if (string.IsNullOrEmpty(optimizationFileName))
            {
                // A missing template path ends the run here, after the error is logged, and skips
                // the restart.
                logger.WriteError("Missing template file name.");
                return;
            }

            // check that the file exists.
            if (!File.Exists(optimizationFileName))
            {
                logger.WriteError("The provided template file (" + optimizationFileName + ") does not exist.");
                return;
            }

            // The default below applies only when -t was given; without -t, userTimeout keeps its
            // initial -1, and that is the value passed to every step.
            if (userTimeoutParameter && userTimeout < 0)
            {
                if (userTimeout == -1)
                {
                    logger.WriteWarning("The timeout parameter was specified without a value; defaults will be used.");
                }
                else if (userTimeout == -2)
                {
                    logger.WriteWarning("The timeout parameter was specified with an invalid value; defaults will be used.");
                }

                userTimeout = 60000;  // default value is 1 minute
            }
            #endregion

            #region Load Template/Configure Registry
            var doc = new XmlDocument();

            try
            {
                // Load throws on malformed XML or an unreadable file; the error is logged and the
                // run ends without a restart.
                doc.Load(optimizationFileName);
            }
            catch (Exception ex)
            {
                logger.WriteError("The provided file (" + optimizationFileName + ") failed to load with error " + ex.Message + ".");
                return;
            }

            // Find  the document version; if none is found, we assume this is a legacy (version 1.0) file.
            string docVersion = "1.0";
            // A root element without a version attribute keeps 1.0; any other value is stored as
            // written, with no format check.
            if (doc.DocumentElement != null && doc.DocumentElement.HasAttributes)
            {
                XmlAttribute version = doc.DocumentElement.Attributes["version"];
                if (version != null)
                {
                    docVersion = version.Value;
                }
            }

            var regManager = new RegistryManager();
            // The version is written before any step runs, so it is recorded even if every step
            // later fails.
            regManager.SetValue("hklm\\software\\Renvetor Labs", "MachineOpt", docVersion, RegistryValueKind.String, true);

            if (doc.DocumentElement != null)
            {

                // begin processing the template
                foreach (XmlNode node in doc.DocumentElement.SelectNodes("group"))
                {
                    // Only direct children named exactly group, a case-sensitive XPath match, are
                    // visited here; step elements placed directly under the root are not run.
                    ParseForExecution(node, userTimeout, logger);
                }
            }
            #endregion

            sw.Stop();
            logger.WriteInfo(String.Format("Machine Optimization processing complete.  Duration: {0}", sw.Elapsed));

            // Steps log FAILURE for the errors they catch instead of stopping the loop, so the
            // restart still happens when some steps failed.
            if (restartOnCompletion)
            {
                // restart the machine
                Common.Restart(logger);
            }
        }
        #region Parsers
        /// <summary>
        /// Walks one group depth first in document order: a nested group is processed fully before
        /// its following siblings, and children named neither group nor step are ignored.
        /// </summary>
        public static void ParseForExecution(XmlNode node, int timeout, ILogManager logger)
        {
            // Children that are not elements, such as comments or text nodes, are skipped.
            foreach (XmlNode child in node)
            {
                XmlElement e = child as XmlElement;
                if (e == null)
                {
                    continue;
                }

                // Unlike the root-level selection in Main, names here compare case-insensitively,
                // so nested Group or STEP elements are accepted.
                if (e.Name.Equals("group", StringComparison.InvariantCultureIgnoreCase))
                {
                    ParseForExecution(e, timeout, logger);
                }

                if (e.Name.Equals("step", StringComparison.InvariantCultureIgnoreCase))
                {
                    HandleStepNode(e, timeout, logger);
                }
            }
        }
        #endregion

        #region helpers
        /// <summary>
        /// ActionStepFactory returns null for an unknown type or a malformed action, so the
        /// null-conditional call skips such steps.
        /// </summary>
        public static void HandleStepNode(XmlElement node, int timeout, ILogManager logger)
        {
            var rsh = ActionStepFactory.GetActionStep(node, logger);
            rsh?.Execute(timeout);
        }
        #endregion
    }
}
