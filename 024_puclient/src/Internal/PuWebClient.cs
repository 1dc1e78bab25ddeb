/*
 * Talks to the service's REST endpoints through the base JSON web client. Each public method sends
 * one request to a fixed relative path, checks that the reply envelope's Type is success, and
 * returns its Tag. Every operation except LicenseInfo first calls Authenticate, which posts the
 * stored username and password, so those calls need a client built with credentials. A failed
 * check throws and carries the reply's Type and Message. The constructor also sets certificate and
 * TLS settings on the static ServicePointManager, so they affect every web request in the process.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using obdetia_model;
using obdetia_model.PuService;
using garretec.log;
using garretec.system.net;

namespace pu_client.Internal;

internal class PuWebClient : JsonAwareWebClient
{
    private readonly string? _password;
    private readonly string? _username;

    public PuWebClient(string address, string? username, string? password)
        : base(address)
    {
        _username = username;
        _password = password;
        // Accepts a server certificate only when there are no SSL policy errors; this static
        // setting is assigned again each time a client is constructed.
        ServicePointManager.ServerCertificateValidationCallback = (_, _, _, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        // Allows TLS 1.0, 1.1 and 1.2 for the whole process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        DeserializeInMicrosoftDateFormat     = true;
        SerializeInMicrosoftDateFormat       = false;

        Headers.Add(HttpRequestHeader.Accept, "application/json");
    }
    
    public void Authenticate()
    {
        Log.MethodParams();
        var userPass = new NameValueCollection
                       {
                           { "username", _username },
                           { "password", _password }
                       };

        ProUWebResponse<object>? response;
        try
        {
            // Credentials are posted as a name-value collection. Any failure in the call is
            // rethrown as a WebException, with the original exception kept as the inner one.
            response = Post<ProUWebResponse<object>>("authenticate", userPass);
        }
        catch (Exception ex)
        {
            throw new WebException($"'{nameof(PuWebClient)}' was unable to authenticate, '{ex.GetType().Name}' '{ex.Message}'", ex);
        }

        // A null response also fails here, because its Type reads as null and so differs from
        // success; the string comparison is exact and case-sensitive.
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new WebException($"'{nameof(PuWebClient)}' was unable to authenticate, '{response?.Type}' '{response?.Message}'");
        }
    }

    public FlexAppPackage? AddPackage(FlexAppPackage flexAppPackage)
    {
        Log.MethodParams(flexAppPackage.Name);
        Authenticate();

        var response = Post<ProUWebResponse<FlexAppPackage>>("api/FlexAppPackage", flexAppPackage);
        // Past this check the response is known to be non-null, so Tag is read without a null
        // test.
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new Exception($"unable to add package, '{response?.Type}' '{response?.Message}'");
        }

        return response.Tag;
    }

    public void RemovePackage(string id)
    {
        Log.MethodParams(id);
        Authenticate();

        var response = Delete<ProUWebResponse<object>>($"api/FlexAppPackage/{id}?force=true");
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new Exception($"unable to delete package, '{response?.Type}' '{response?.Message}'");
        }
    }

    public FlexAppPackage? GetPackage(string id)
    {
        Log.MethodParams(id);
        Authenticate();
        
        var response = Get<ProUWebResponse<FlexAppPackage>>($"api/FlexAppPackage/{id}", true);
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new Exception($"unable to get package, '{response?.Type}' '{response?.Message}'");
        }

        return response.Tag;
    }

    public System.Collections.Generic.List<FlexAppPackage>? GetPackages()
    {
        Log.MethodParams();
        Authenticate();
        
        var response = Get<ProUWebResponse<DataResults<FlexAppPackage>>>("api/FlexAppPackage", true);
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new Exception($"unable to get packages, '{response?.Type}' '{response?.Message}'");
        }

        // A missing Tag or missing Rows both yield null; the paging counts in DataResults are not
        // read.
        var dataResults = response.Tag;
        if (dataResults == null)
        {
            return null;
        }

        var flexAppPackages = dataResults.Rows?.ToList();
        return flexAppPackages;
    }

    public LicenseInfo? LicenseInfo()
    {
        Log.MethodParams();

        // This is the only call that skips Authenticate, so it works with a client built with null
        // credentials, as PuClient.LicenseInfo builds one.
        var response = Get<ProUWebResponse<LicenseInfo[]>>($"licenseinfo", true);
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new Exception($"unable to get license info, '{response?.Type}' '{response?.Message}'");
        }

        // Returns the first entry of the array in Tag, or null when Tag is null.
        var licenseInfo = response.Tag?[0];
        return licenseInfo;
    }
    
    public LicenseInfo2? LicenseInfo2()
    {
        Log.MethodParams();
        Authenticate();

        var response = Get<ProUWebResponse<LicenseInfo2>>($"api/server/licensing", true);
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new Exception($"unable to get license info 2, '{response?.Type}' '{response?.Message}'");
        }

        var licenseInfo2 = response.Tag;
        return licenseInfo2;
    }

    public bool UpdateConfigWithFlexApp(UpdateConfigWithFlexApp updateConfigWithFlexApp)
    {
        Log.MethodParams(updateConfigWithFlexApp.ConfigurationName);
        Authenticate();

        var response = Post<ProUWebResponse<UpdateConfigWithFlexApp>>($"api/configuration/addflexapptoconfig", updateConfigWithFlexApp);
        if (response?.Type != ProUWebResponse<object>.TypeValue.success.ToString())
        {
            throw new Exception($"unable to update configuration with flexapp, '{response?.Type}' '{response?.Message}'");
        }

        // Failures throw above, so this never returns false.
        return true;
    }
}
