/*
 * Static operations behind each command. Each method that talks to the service builds its own
 * PuWebClient for the given address and credentials and disposes it when the method ends. Package
 * uploads accept an XML or JSON file, a PackageXml or a FlexAppPackage, and XML passes through
 * PackageConverter. After an add, the package is fetched back by its new id and that copy is
 * returned. Single and list fetches turn any service error into null, while removal, license and
 * configuration calls let exceptions propagate. ValidateAccess checks reachability by running the
 * two license calls in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using obdetia_model;
using obdetia_model.PuService;
using garretec.log;
using garretec.system.console_app;
using garretec.system.text.json;
using garretec.system.validation;
using pu_client.Internal;

namespace pu_client;

public static class PuClient
{
    /// <summary>
    /// Checks that the service at puAddress answers first its public license call and then its
    /// authenticated one; variableName only labels the error. An empty address skips both checks.
    /// Each failure becomes an ArgumentException naming which level failed, with the exception type
    /// and message, plus those of the inner exception when there is one.
    /// </summary>
    public static void ValidateAccess(string variableName,
                                      string  puAddress,
                                      string  puUsername,
                                      string  puPassword)
    {
        Log.Debug($"PuClient.ValidateAccess '{variableName}' '{puAddress}'");
        if (string.IsNullOrEmpty(puAddress))
        {
            return;
        }

        try
        {
            // The public call runs first, so an unreachable server is reported as such before the
            // credentials are tested.
            PuClient.LicenseInfo(puAddress);
        }
        catch (Exception e)
        {
            throw new ArgumentException($"{variableName} '{puAddress}' public api cannot be accessed. '{e.GetType().Name}' '{e.Message}'{((e.InnerException != null) ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
        }

        try
        {
            PuClient.LicenseInfo2(puAddress, puUsername, puPassword);
        }
        catch (Exception e)
        {
            throw new ArgumentException($"{variableName} '{puAddress}' authenticated api cannot be accessed. '{e.GetType().Name}' '{e.Message}'{((e.InnerException != null) ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
        }
    }

    public static FlexAppPackage? Add(string file, string address, string username, string password)
    {
        Log.MethodParams(file, address, username, password);

        // Expands variables such as %TEMP% before checking that the file exists; the returned path
        // is used from here on.
        file = Validate.FileExists(Environment.ExpandEnvironmentVariables(file), nameof(file));

        FlexAppPackage? flexAppPackage;
        // The extension test is case-sensitive, so a name ending in .XML or .Json falls through to
        // the ArgumentException.
        if (file.EndsWith(".xml"))
        {
            var packageXml = PackageXmlSerializer.Load(file);
            flexAppPackage = PackageConverter.Convert(packageXml);
        }
        else if (file.EndsWith(".json"))
        {
            var json = File.ReadAllText(file);
            flexAppPackage = JsonSerializerUtil.DeserializeString<FlexAppPackage>(json);
        }
        else
        {
            throw new ArgumentException($"{nameof(file)}: '{file}' does not end with .xml or .json");
        }

        // Either branch can produce null, and in that case nothing is uploaded.
        if (flexAppPackage == null)
        {
            throw new ArgumentNullException($"{nameof(flexAppPackage)} cannot be null");
        }

        return Add(flexAppPackage, address, username, password);
    }

    /// <summary>
    /// Converts the PackageXml to a FlexAppPackage and uploads it. It then fetches the new id back
    /// through Get and converts that package back to PackageXml.
    /// </summary>
    public static PackageXml? Add(PackageXml packageXml, string address, string username, string password)
    {
        Log.MethodParams(packageXml.Id, address, username, password);
        using var client = new PuWebClient(address, username, password);

        var flexAppPackage = PackageConverter.Convert(packageXml) ?? throw new ArgumentException($"{nameof(packageXml)}: '{packageXml}' is null");
        
        var result = client.AddPackage(flexAppPackage);
        Log.Debug($"{"   Id       : " + result?.Id}");

        // Get opens a second client and authenticates again; any failure there yields null rather
        // than an exception.
        result = PuClient.Get(result?.Id ?? "", null, address, username, password);
        return PackageConverter.Convert(result);
    }
    
    public static FlexAppPackage? Add(FlexAppPackage flexAppPackage, string address, string username, string password)
    {
        Log.MethodParams(flexAppPackage.Id, address, username, password);
        using var client = new PuWebClient(address, username, password);

        // Fix's return value is not used, so any change it makes is to the object passed in.
        PackageConverter.Fix(flexAppPackage);
        var result = client.AddPackage(flexAppPackage);
        Log.Debug($"{"   Id       : " + result?.Id}");

        // The returned package is the one fetched back from the service, not the object that was
        // sent; a failed fetch returns null.
        result = PuClient.Get(result?.Id ?? "", null, address, username, password);
        return result;
    }

    public static void Remove(string id, string address, string username, string password)
    {
        Log.MethodParams(id, address, username, password);
        using var client = new PuWebClient(address, username, password);

        // Errors are not caught here, so a failed removal propagates to the caller.
        client.RemovePackage(id);
    }

    public static FlexAppPackage? Get(string id, string? file, string address, string username, string password)
    {
        Log.MethodParams(id, file, address, username, password);
        using var client = new PuWebClient(address, username, password);

        FlexAppPackage? flexAppPackage;
        try
        {
            flexAppPackage = client.GetPackage(id);
        }
        catch
        {
            // catching all exceptions except ThreadAbortException and ExecutionEngineException because pu web client can throw several exception types, but they all boil down to the same thing here, such as 'id not found'
            return null;
        }

        // With no file given, the package is only returned.
        if (string.IsNullOrEmpty(file))
        {
            return flexAppPackage;
        }
            
        if (File.Exists(file))
        {
            File.Delete(file);
        }

        if (file.EndsWith(".xml"))
        {
            var packageXml = PackageConverter.Convert(flexAppPackage);
            // Creates the parent directory when it is missing; Test relies on this, since it never
            // creates its output folder itself.
            var  directory = Directory.GetParent(file)?.FullName;
            if (!Directory.Exists(directory) && (directory != null))
            {
                Directory.CreateDirectory(directory);
            }

            // A null conversion writes no file, but the package is still returned.
            if (packageXml != null)
            {
                PackageXmlSerializer.Save(packageXml, file);
            }
        }
        else if (file.EndsWith(".json"))
        {
            var json      = JsonSerializerUtil.SerializeToString(flexAppPackage);
            var directory = Directory.GetParent(file)?.FullName;
            if (!Directory.Exists(directory) && (directory != null))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(file, json);
        }
        else
        {
            throw new ArgumentException($"{nameof(file)}: '{file}' does not end with .xml or .json");
        }

        return flexAppPackage;
    }

    /// <summary>
    /// Lists the packages from the rows of a single reply; any exception yields null, as in the
    /// single-package fetch.
    /// </summary>
    public static List<FlexAppPackage>? Get(string address, string username, string password)
    {
        Log.MethodParams(address, username, password);
        using var client = new PuWebClient(address, username, password);

        List<FlexAppPackage>? flexAppPackages;
        try
        {
            flexAppPackages = client.GetPackages();
        }
        catch
        {
            // catching all exceptions except ThreadAbortException and ExecutionEngineException because pu web client can throw several exception types, but they all boil down to the same thing here, such as 'id not found'
            return null;
        }

        return flexAppPackages;
    }

    /// <summary>
    /// Uses null credentials because the license call does not authenticate; exceptions propagate,
    /// and ValidateAccess depends on that.
    /// </summary>
    public static LicenseInfo? LicenseInfo(string address)
    {
        Log.MethodParams(address);
        using var client = new PuWebClient(address, null, null);

        var licenseInfo = client.LicenseInfo();
        return licenseInfo;
    }

    public static LicenseInfo2? LicenseInfo2(string address, string username, string password)
    {
        Log.MethodParams(address);
        using var client = new PuWebClient(address, username, password);

        var licenseInfo = client.LicenseInfo2();
        return licenseInfo;
    }

    /// <summary>
    /// Requires the configuration name, package name and package id, and checks them before any
    /// client is built or request is sent. Filter name and description may be null. Returns true or
    /// throws.
    /// </summary>
    public static bool UpdateConfigWithFlexApp(string configurationName, string? filterName, string? description, string packageName, string packageId, string address, string username, string password)
    {
        Log.MethodParams(configurationName, filterName, description, packageName, packageId, address);
        Validate.IsNotNullOrEmpty(configurationName, nameof(configurationName));
        Validate.IsNotNullOrEmpty(packageName, nameof(packageName));
        Validate.IsNotNullOrEmpty(packageId, nameof(packageId));

        using var client = new PuWebClient(address, username, password);

        var updateConfigWithFlexApp = new UpdateConfigWithFlexApp
        {
            ConfigurationName = configurationName,
            FilterName = filterName,
            Description = description,
            PackageName = packageName,
            PackageId = packageId
        };

        var result = client.UpdateConfigWithFlexApp(updateConfigWithFlexApp);
        return result;
    }
}
