/*
 * Mocks the endpoint that attaches a package to a configuration: it logs the posted fields and
 * always answers success, echoing the request object back as Tag without storing or checking
 * anything.
 */
using obdetia_model;
using obdetia_model.PuService;
using garretec.log;
using Microsoft.AspNetCore.Mvc;
using System;

namespace pu_mock
{
    [Route("api/configuration/[controller]")]
    [ApiController]
    public class AddFlexappToConfigController : ControllerBase
    {
        [HttpPost]
        public ProUWebResponse<UpdateConfigWithFlexApp> Post(UpdateConfigWithFlexApp updateConfigWithFlexApp)
        {
            Log.Debug($"POST api/configuration/AddFlexappToConfig");
            Log.Debug($"   ConfigurationName : {updateConfigWithFlexApp.ConfigurationName}");
            Log.Debug($"   FilterName        : {updateConfigWithFlexApp.FilterName}");
            Log.Debug($"   Description       : {updateConfigWithFlexApp.Description}");
            Log.Debug($"   PackageName       : {updateConfigWithFlexApp.PackageName}");
            Log.Debug($"   PackageId         : {updateConfigWithFlexApp.PackageId}");

            // Nothing is validated, so even a body with every field unset is reported as success,
            // and the caller gets back exactly the object it sent.
            ProUWebResponse<UpdateConfigWithFlexApp> resp = new ProUWebResponse<UpdateConfigWithFlexApp>()
            {
                Type = ProUWebResponse<FlexAppPackage>.TypeValue.success.ToString(),
                Tag = updateConfigWithFlexApp
            };

            Console.WriteLine($"   add successful");

            return resp;
        }
    }
}
