/*
 * Declares the commands and subcommands of the primary client's command line.
 */
using primary_client.Internal;
using obdetia_model;
using obdetia_model.PrimaryService;
using garretec.arg_parser;
using garretec.log;
using garretec.system.console_app;
using garretec.system.file_db;
using garretec.system.job_management;
using garretec.system.net;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using garretec.system.validation;


namespace primary_client
{
    public enum Command
    {
        Help,
        Add,
        Remove,
        List,
        Status,
        Wait,
        Clear,
        Create
    }

    public enum Subcommand
    {
        Packages,
        Agent,
        PackagesFile,
        DefaultsJson,
        Certificate,

        // The names the integration test uses for Create DefaultsJson and Create Packages.
        CreateArgsFile = DefaultsJson,
        /// <summary>
        /// With the alias above, Default shares Packages' value and CreateArgsFile shares
        /// DefaultsJson's. Parsing either name gives the same value, and turning that value back
        /// into text may yield either name.
        /// </summary>
        Default = Packages
    }
}
