/*
 * Mocks a license-information query with one fixed record, returned as a one-element array wrapped
 * in a success response. No input is read and nothing is stored, so every call returns the same
 * values.
 */
using garretec.log;
using Microsoft.AspNetCore.Mvc;

namespace pu_mock
{
    [Route("[controller]")]
    [ApiController]
    public class LicenseInfoController : ControllerBase
    {
        [HttpGet]
        public ProUWebResponse<LicenseInfo[]> Get()
        {
            Log.Debug($"GET LicenseInfo");

            ProUWebResponse<LicenseInfo[]> resp = new ProUWebResponse<LicenseInfo[]>();
            // TypeValue.success.ToString() yields "success" whatever type argument names the enum,
            // so using FlexAppPackage's generic form here gives the same text.
            resp.Type = ProUWebResponse<obdetia_model.FlexAppPackage>.TypeValue.success.ToString();
            resp.Tag = new LicenseInfo[1] {
                new LicenseInfo() { 
                    RegisteredTo = "EXAMPLEDEV",
                    LicenseMode = "Named User",
                    LicenseProduct = "ProU+FlexApp",
                    SupportEnds =  "02/19/2040",
                    TotalLicenses = "25",
                    UsedLicenses = "1",
                    Evalutation = "No",
                    ConsoleVersion = "6.8.4.7656 5bd95ab7 2020-12-17",
                    IsTrialExpired = "false",
                    IsTrial = "false",
                    IsProUOnly = "false",
                    IsFlexOnly = "false"
                }
            };

            Log.Debug($"   get successful");

            return resp;
        }
    }

    /// <summary>
    /// Every field, counts and yes/no flags included, is a string, so they serialize as JSON
    /// strings such as "25" or "false" rather than numbers or booleans.
    /// </summary>
    public class LicenseInfo
    {
        public string RegisteredTo { get; set; }
        public string LicenseMode { get; set; }
        public string LicenseProduct { get; set; }
        public string SupportEnds { get; set; }
        public string TotalLicenses { get; set; }
        public string UsedLicenses { get; set; }
        public string Evalutation { get; set; }
        public string ConsoleVersion { get; set; }
        public string IsTrialExpired { get; set; }
        public string IsTrial { get; set; }
        public string IsProUOnly { get; set; }
        public string IsFlexOnly { get; set; }
    }
}
