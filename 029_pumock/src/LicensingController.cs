/*
 * Mocks a server licensing query whose response wraps each license attribute in a PerformanceSpec
 * that pairs a display label with its value. The controller builds a fixed LicenseInfo2 on every
 * call and returns it as the Tag of a success response; nothing is read from the request.
 */
using garretec.log;
using Microsoft.AspNetCore.Mvc;


namespace pu_mock
{
    [Route("api/server/[controller]")]
    [ApiController]
    public class LicensingController : ControllerBase
    {
        [HttpGet]
        public ProUWebResponse<LicenseInfo2> Get()
        {
            Log.Debug($"GET api/server/licensing");

            ProUWebResponse<LicenseInfo2> resp = new ProUWebResponse<LicenseInfo2>()
            {
                Type = ProUWebResponse<obdetia_model.FlexAppPackage>.TypeValue.success.ToString(),
                Tag = new LicenseInfo2()
                {
                    Mode = new PerformanceSpec<string>("Mode", "Named User"),
                    Organization = new PerformanceSpec<string>("Organization", "EXAMPLEDEV"),
                    ContactName = new PerformanceSpec<string>("Contact Name", "EXAMPLEDEV"),
                    ContactEmail = new PerformanceSpec<string>("Contact Email", "jane.doe@vendor.example"),
                    ContactNumber = new PerformanceSpec<string>("Contact Number", "0000000000"),
                    LicenseType = new PerformanceSpec<string>("Type", "Perpetual"),
                    ProductType = new PerformanceSpec<string>("Product Type", "ProfileUnity+FlexApp"),
                    MaxUsers = new PerformanceSpec<string>("Maximum Users", "25"),
                    UsedLicensed = new PerformanceSpec<string>("Used Licensed", "1"),
                    ValidUntil = new PerformanceSpec<string>("Support Ends", "02/19/2040"),
                }

            };

            Log.Debug($"   get successful");

            return resp;
        }
    }

    /// <summary>
    /// Label and value pair; T sets the value type, though every use in this code is string.
    /// </summary>
    public class PerformanceSpec<T>
    {
        public PerformanceSpec(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public T Value { get; set; }
    }

    /// <summary>
    /// Each property is a PerformanceSpec, so it serializes as a nested object holding the label
    /// and the value rather than as a bare string.
    /// </summary>
    public class LicenseInfo2
    {
        public PerformanceSpec<string> Mode { get; set; }
        public PerformanceSpec<string> Organization { get; set; }
        public PerformanceSpec<string> ContactName { get; set; }
        public PerformanceSpec<string> ContactEmail { get; set; }
        public PerformanceSpec<string> ContactNumber { get; set; }
        public PerformanceSpec<string> LicenseType { get; set; }
        public PerformanceSpec<string> ProductType { get; set; }
        public PerformanceSpec<string> MaxUsers { get; set; }
        public PerformanceSpec<string> UsedLicensed { get; set; }
        public PerformanceSpec<string> ValidUntil { get; set; }
    }
}
