/*
 * Accepts POST requests at /Obdetia and binds the JSON body to ObdetiaDataImport. It logs the
 * installer name and arguments, stores the import in memory and answers with an
 * ObdetiaStatsResponse whose ErrorMsg is null.
 */
using garretec.log;
using Microsoft.AspNetCore.Mvc;

namespace receiver_mock;

[Route("[controller]")]
[ApiController]
public class ObdetiaController : ControllerBase
{
    /// <summary>
    /// Static, so imports collect across requests for the life of the process, even though a new
    /// controller instance serves each request.
    /// </summary>
    static readonly List<ObdetiaDataImport> Data = new();

    // POST Obdetia
    [HttpPost]
    public ObdetiaStatsResponse Post(ObdetiaDataImport obdetiaDataImport)
    {
        Log.Debug("POST Obdetia");
        Log.Debug("   InstallerName : " + obdetiaDataImport.InstallerName);
        Log.Debug("   Args          : " + obdetiaDataImport.Args);
        // Requests may run concurrently and List<T> is not thread-safe, so adds go through the
        // lock.
        lock (Data) Data.Add(obdetiaDataImport);

        ObdetiaStatsResponse response = new ObdetiaStatsResponse
        {
            ErrorMsg = null
        };
        Console.WriteLine("   add successful");
        return response;
    }
}

public class ObdetiaDataImport 
{
    public string   InstallerName { get; set; }

    public string   Args { get; set; }

    public string   FileVersion {get; set; }

    public string   ProductVersion { get; set; }

    public string   Organization { get; set; }

    public string   ContactName { get; set; }

    public string   LicenseType  { get; set; }

    public int?     MaxUsers { get; set; }

    public string   ConcurrentLicense { get; set; }

    public string   LicenseVersion { get; set; }

    public DateTime? SupportExpires { get; set; }

    public List<string> DetailNames { get; set; }

    public List<string>? DetailValues { get; set; }
}

public class ObdetiaStatsResponse 
{
    public string ErrorMsg { get; set; }
}
