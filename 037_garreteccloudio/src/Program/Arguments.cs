/*
 * Turns the raw command-line array into typed settings. The first argument is parsed as the
 * command and the second as the subcommand, both ignoring case. Only then are named options read
 * through ArgumentParser with the prefixes "/", "-" and "--", and the resulting strings are
 * expanded, converted or defaulted before being stored. Help is the fallback whenever the
 * arguments are empty or the command or subcommand does not parse, and in those cases no option is
 * read. Print echoes the stored values with secret values hidden.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using garretec.cloud.io.Framework;

namespace garretec.cloud.io.Program;

public class Arguments
{
    /// <summary>
    /// RawArgs stays null here, and Print reads it, so it must be set before printing.
    /// </summary>
    public Arguments()
    {
        Command = Command.Help;
    }

    public Arguments(string[] args)
    {
        // Set before Initialize so the raw arguments are kept even when parsing stops early.
        RawArgs = args;
        Command = Command.Help;

        Initialize(args);
    }


    public string[] RawArgs { get; set; }
    public Command Command { get; set; }
    public Subcommand Subcommand { get; set; }
    public string File { get; set; }
    public string Path { get; set; }
    public int Runs { get; set; }
    public string Sizes { get; set; }

    public int Size { get; set; }
    public string Source { get; set; }
    public string Destination { get; set; }
    public bool Overwrite { get; set; }
    public Encoding Encoding { get; set; }
    public string Contents { get; set; }
    public bool Help { get; set; }
    public string Folder { get; set; }
    public bool Recursive { get; set; }
    public string SearchPattern { get; set; }
    public SearchOption? SearchOption { get; set; }

    public string S3AccessKey { get; set; }
    public string S3SecretKey { get; set; }
    public string S3ServiceUrl { get; set; }

    public string AzAccountName { get; set; }
    public string AzAccountKey { get; set; }
    public string AzSasUri { get; set; }
    public int AzMaximumConcurrency { get; set; }
    public int AzInitialTransferSizeMb { get; set; }
    public int AzMaximumTransferSizeMb { get; set; }
    public string AzEndpointSuffix { get; set; }

    public string GoCredFile { get; set; }

    public string Concurrencies { get; set; }

    public string TransferSizes { get; set; }

    /// <summary>
    /// Each option name is tried behind every one of these prefixes, so "/File", "-File" and
    /// "--File" all match.
    /// </summary>
    internal static readonly string[] ValidPrefixes = { "/", "-", "--" };

    private void Initialize(string[] args)
    {
        Command = Command.Help;

        if (args == null || args.Length == 0)
        {
            return;
        }

        //
        // analyze command
        //
        if (!Enum.TryParse(args.FirstOrDefault(), true, out Command command))
        {
            return;
        }

        // Help and Version take no subcommand.
        if (command == Command.Help || command == Command.Version)
        {
            // Any further arguments are ignored for these two commands.
            Command = command;
            return;
        }

        //
        // analyze sub-command
        //
        if (!Enum.TryParse(args.Skip(1).FirstOrDefault(), true, out Subcommand subcommand))
        {
            // The parsed command is dropped because Command is only assigned at the end, so an
            // unknown subcommand falls back to Help.
            return;
        }

        //
        // analyze arguments
        //
        var parser = new ArgumentParser(ValidPrefixes, args, StringComparison.InvariantCultureIgnoreCase);

        // The long name is tried before the short one, across all prefixes, and the first match
        // wins.
        string file = parser.Parse(false, "File", "F");
        string path = parser.Parse(false, "Path", "P");
        string runs = parser.Parse(false, "Runs", "R");
        string sizes = parser.Parse(false, "Sizes", "Z");
        // The colon in the "Name:" form and the exact match in the "Name value" form keep "Size"
        // from matching a "-Sizes" argument.
        string size = parser.Parse(false, "Size", "ZE");
        string source = parser.Parse(false, "Source", "S");
        string destination = parser.Parse(false, "Destination", "D");
        // Boolean options only test for the exact token, so "-Overwrite" gives true while
        // "-Overwrite:false" is not matched and leaves the value false.
        string overwrite = parser.Parse(true, "Overwrite", "O");
        string encoding = parser.Parse(false, "Encoding", "E");
        string contents = parser.Parse(false, "Contents", "C");
        string help = parser.Parse(true, "Help", "H");
        string folder = parser.Parse(false, "Folder", "L");
        string recursive = parser.Parse(true, "Recursive", "R");
        string searchPattern = parser.Parse(false, "SearchPattern", "SP");
        string searchOption = parser.Parse(false, "SearchOption", "SO");


        //
        // aws cloud
        //
        string s3AccessKey = parser.Parse(false, "S3AccessKey", "S3A");
        string s3SecretKey = parser.Parse(false, "S3SecretKey", "S3S");
        string s3ServiceUrl = parser.Parse(false, "S3ServiceUrl", "S3U");

        //
        // azure cloud
        //
        string azAccountName = parser.Parse(false, "AzAccountName", "AZN");
        string azAccountKey = parser.Parse(false, "AzAccountKey", "AZK");
        string azSasUri = parser.Parse(false, "AzSasUri", "AZS");
        string azMaximumConcurrency = parser.Parse(false, "AzMaximumConcurrency", "AZMC");
        string azInitialTransferSizeMb = parser.Parse(false, "AzInitialTransferSizeMb", "AZITS");
        string azMaximumTransferSizeMb = parser.Parse(false, "AzMaximumTransferSizeMb", "AZMTS");
        string azEndpointSuffix = parser.Parse(false, "AzEndpointSuffix", "AZE");

        //
        // google cloud
        //
        string goCredFile = parser.Parse(false, "GoCredFile", "GOC");

        //
        // misc
        //
        string concurrencies = parser.Parse(false, "Concurrencies", "CON");

        string transferSizes = parser.Parse(false, "TransferSizes", "TS");

        // With exactly three arguments the third one is taken as the file; for example, a command,
        // a subcommand and "a.txt" give File "a.txt".
        if (args.Length == 3)
        {
            // allow file name without -File prefix
            file = args.Skip(2).FirstOrDefault();
        }

        if (file != null)
        {
            // Replaces %NAME% references with environment values and leaves unknown names as
            // written. Only the file, path, source, destination, credential file and folder values
            // are expanded.
            file = Environment.ExpandEnvironmentVariables(file);
        }

        if (path != null)
        {
            path = Environment.ExpandEnvironmentVariables(path);
        }

        // int.TryParse fails on null as well as on bad text, so 0 means both "not given" and "not
        // a number".
        if (!int.TryParse(size, out int sizeValue))
        {
            sizeValue = 0;
        }

        if (!int.TryParse(runs, out int runsValue))
        {
            runsValue = 0;
        }

        if (source != null)
        {
            source = Environment.ExpandEnvironmentVariables(source);
        }

        if (destination != null)
        {
            destination = Environment.ExpandEnvironmentVariables(destination);
        }

        if (goCredFile != null)
        {
            goCredFile = Environment.ExpandEnvironmentVariables(goCredFile);
        }

        if (folder != null)
        {
            folder = Environment.ExpandEnvironmentVariables(folder);
        }

        // The boolean parse returns only "true" or null, so this yields true when the flag is
        // present and false otherwise.
        if (!bool.TryParse(overwrite, out bool overwriteValue))
        {
            overwriteValue = false;
        }

        Encoding encodingValue = null;
        if (!string.IsNullOrEmpty(encoding))
        {
            // Encoding.GetEncoding throws for an unknown name, so a bad encoding value makes
            // construction fail rather than fall back.
            encodingValue = Encoding.GetEncoding(encoding);
        }

        if (!bool.TryParse(help, out bool helpValue))
        {
            helpValue = false;
        }

        // The help flag overrides the parsed command, while the subcommand and all other options
        // are still stored.
        if (helpValue == true)
        {
            command = Command.Help;
        }

        if (!bool.TryParse(recursive, out bool recursiveValue))
        {
            recursiveValue = false;
        }

        SearchOption? parsedSearchOption = null;

        // A missing or unknown value leaves the result null, which Print uses to tell "not given"
        // apart from a chosen option; the name match ignores case.
        if (Enum.TryParse(searchOption, true, out SearchOption searchOptionValue))
        {
            parsedSearchOption = searchOptionValue;
        }

        if (!int.TryParse(azMaximumConcurrency, out int parsedAzMaximumConcurrency))
        {
            parsedAzMaximumConcurrency = 0;
        }

        if (!int.TryParse(azInitialTransferSizeMb, out int parsedAzInitialTransferSizeMb))
        {
            parsedAzInitialTransferSizeMb = 0;
        }

        if (!int.TryParse(azMaximumTransferSizeMb, out int parsedAzMaximumTransferSizeMb))
        {
            parsedAzMaximumTransferSizeMb = 0;
        }


        // All fields are assigned together here, so after an early return everything except
        // Command and RawArgs keeps its default.
        RawArgs = args;
        Command = command;
        Subcommand = subcommand;
        File = file;
        Path = path;
        Runs = runsValue;
        Sizes = sizes;
        Size = sizeValue;
        Source = source;
        Destination = destination;
        Overwrite = overwriteValue;
        Encoding = encodingValue;
        Contents = contents;
        Help = helpValue;
        Folder = folder;
        Recursive = recursiveValue;
        SearchPattern = searchPattern;
        SearchOption = parsedSearchOption;

        S3AccessKey = s3AccessKey;
        S3SecretKey = s3SecretKey;
        S3ServiceUrl = s3ServiceUrl;

        AzAccountName = azAccountName;
        AzAccountKey = azAccountKey;
        AzSasUri = azSasUri;
        AzMaximumConcurrency = parsedAzMaximumConcurrency;
        AzInitialTransferSizeMb = parsedAzInitialTransferSizeMb;
        AzMaximumTransferSizeMb = parsedAzMaximumTransferSizeMb;
        AzEndpointSuffix = azEndpointSuffix;

        GoCredFile = goCredFile;

        Concurrencies = concurrencies;

        TransferSizes = transferSizes;
    }


    /// <summary>
    /// Replaces every occurrence of the S3 secret key, Azure account key and SAS URI in one
    /// argument with "xxxxx"; for example, "-S3S:abc123" with secret "abc123" becomes "-S3S:xxxxx".
    /// Empty secrets are skipped because string.Replace throws on an empty search value.
    /// </summary>
    private string MaskSecrets(string arg)
    {
        foreach (string secret in new[] { S3SecretKey, AzAccountKey, AzSasUri })
        {
            if (arg != null && !string.IsNullOrEmpty(secret) && arg.Contains(secret))
            {
                arg = arg.Replace(secret, "xxxxx");
            }
        }

        return arg;
    }

    /// <summary>
    /// Apart from args and command, most lines are written only when their value is set: non-empty
    /// strings, non-zero numbers, true flags and non-null options.
    /// </summary>
    public void Print(TextWriter writer)
    {
        // RawArgs is printed with the parsed key and SAS values replaced by a placeholder.
        writer.WriteLine($"args        : " + string.Join(" ", RawArgs.Select(MaskSecrets)));
        writer.WriteLine($"command     : {Command}");

        if (!(String.IsNullOrEmpty(File)))
        {
            writer.WriteLine($"file        : " + File);
        }

        if (!(String.IsNullOrEmpty(Path)))
        {
            writer.WriteLine($"path        : " + Path);
        }

        if (!(String.IsNullOrEmpty(Path)))
        {
            writer.WriteLine($"runs        : {Runs}");
        }

        if (!String.IsNullOrEmpty(Sizes))
        {
            writer.WriteLine($"sizes       : " + Sizes);
        }

        if (Size != 0)
        {
            writer.WriteLine($"size        : {Size}");
        }

        if (!(String.IsNullOrEmpty(Source)))
        {
            writer.WriteLine($"source      : " + Source);
        }

        if (!(String.IsNullOrEmpty(Destination)))
        {
            writer.WriteLine($"destination : " + Destination);
        }

        if (Overwrite)
        {
            writer.WriteLine($"overwrite   : {Overwrite}");
        }

        if (Encoding != null)
        {
            writer.WriteLine($"encoding    : {Encoding}");
        }

        if (!(String.IsNullOrEmpty(Contents)))
        {
            writer.WriteLine($"contents    : " + Contents);
        }

        if (Help)
        {
            writer.WriteLine($"help        : {Help}");
        }

        if (!(String.IsNullOrEmpty(Folder)))
        {
            writer.WriteLine($"folder      : " + Folder);
        }

        if (Recursive)
        {
            writer.WriteLine($"recursive   : {Recursive}");
        }

        if (!(String.IsNullOrEmpty(SearchPattern)))
        {
            writer.WriteLine($"srchpattern : " + SearchPattern);
        }

        if (SearchOption != null)
        {
            writer.WriteLine($"srchoption  : {SearchOption}");
        }

        if (!(String.IsNullOrEmpty(S3AccessKey)))
        {
            writer.WriteLine($"s3accesskey  : " + S3AccessKey);
        }

        if (!(String.IsNullOrEmpty(S3SecretKey)))
        {
            // Only the last five characters follow the placeholder, so key "abcdefgh" prints
            // "xxxxxdefgh"; a key of five characters or fewer is printed whole after it.
            writer.WriteLine($"s3secretkey  : xxxxx" + string.Concat(S3SecretKey.TakeLast(5)));
        }

        if (!(String.IsNullOrEmpty(S3ServiceUrl)))
        {
            writer.WriteLine($"s3ServiceUrl : " + S3ServiceUrl);
        }

        if (!(String.IsNullOrEmpty(AzAccountName)))
        {
            writer.WriteLine($"azacctname  : " + AzAccountName);
        }

        if (!(String.IsNullOrEmpty(AzAccountKey)))
        {
            // Uses the same masking as the S3 secret key.
            writer.WriteLine($"azacctkey   : xxxxx" + string.Concat(AzAccountKey.TakeLast(5)));
        }

        if (!(String.IsNullOrEmpty(AzSasUri)))
        {
            // The SAS URI goes through the MaskSasUri extension rather than the last-five rule.
            writer.WriteLine($"azsasuri    : " + AzSasUri.MaskSasUri());
        }

        if (AzMaximumConcurrency != 0)
        {
            writer.WriteLine($"AzMaximumConcurrency   : {AzMaximumConcurrency}");
        }

        if (AzInitialTransferSizeMb != 0)
        {
            writer.WriteLine($"AzInitialTransferSizeMb : {AzInitialTransferSizeMb}");
        }

        if (AzMaximumTransferSizeMb != 0)
        {
            writer.WriteLine($"AzMaximumTransferSizeMb  : {AzMaximumTransferSizeMb}");
        }

        if (!(String.IsNullOrEmpty(AzEndpointSuffix)))
        {
            writer.WriteLine($"azendpoint  : " + AzEndpointSuffix);
        }

        if (!(String.IsNullOrEmpty(GoCredFile)))
        {
            writer.WriteLine($"gocredfile  : " + GoCredFile);
        }
    }
}
