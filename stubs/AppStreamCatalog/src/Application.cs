// Stand-in for the AppStream 2.0 catalog model (Thrift code generated from the agent's definition,
// which no registry serves): an application of a user's catalog.
using Thrift.Protocol;
using Thrift.Protocol.Entities;

namespace AppStream.ApplicationCatalogService.Model;

public partial class Application : TBase
{
    public Application()
    {
    }

    public Application(string id, string displayName, string launchPath, string iconData) : this()
    {
        Id = id;
        DisplayName = displayName;
        LaunchPath = launchPath;
        IconData = iconData;
    }

    public string Id { get; set; }

    public string DisplayName { get; set; }

    public string LaunchPath { get; set; }

    /// <summary>Base-64 PNG or JPEG shown in the catalog.</summary>
    public string IconData { get; set; }

    public string LaunchParams { get; set; }

    public string WorkingDirectory { get; set; }

    public async Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken)
    {
        bool isSetId = false, isSetDisplayName = false, isSetLaunchPath = false, isSetIconData = false;
        await ThriftFields.ReadStructAsync(iprot, async field =>
        {
            if (field.Type != TType.String)
            {
                return false;
            }

            var value = await iprot.ReadStringAsync(cancellationToken);
            switch (field.ID)
            {
                case 1: Id = value; isSetId = true; return true;
                case 2: DisplayName = value; isSetDisplayName = true; return true;
                case 3: LaunchPath = value; isSetLaunchPath = true; return true;
                case 4: IconData = value; isSetIconData = true; return true;
                case 5: LaunchParams = value; return true;
                case 6: WorkingDirectory = value; return true;
                default: return true;
            }
        }, cancellationToken);
        ThriftFields.Require(isSetId, nameof(Application), "id");
        ThriftFields.Require(isSetDisplayName, nameof(Application), "displayName");
        ThriftFields.Require(isSetLaunchPath, nameof(Application), "launchPath");
        ThriftFields.Require(isSetIconData, nameof(Application), "iconData");
    }

    public async Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken)
    {
        oprot.IncrementRecursionDepth();
        try
        {
            await oprot.WriteStructBeginAsync(new TStruct(nameof(Application)), cancellationToken);
            await ThriftFields.WriteStringAsync(oprot, "id", 1, Id, cancellationToken);
            await ThriftFields.WriteStringAsync(oprot, "displayName", 2, DisplayName, cancellationToken);
            await ThriftFields.WriteStringAsync(oprot, "launchPath", 3, LaunchPath, cancellationToken);
            await ThriftFields.WriteStringAsync(oprot, "iconData", 4, IconData, cancellationToken);
            await ThriftFields.WriteStringAsync(oprot, "launchParams", 5, LaunchParams, cancellationToken);
            await ThriftFields.WriteStringAsync(oprot, "workingDirectory", 6, WorkingDirectory, cancellationToken);
            await oprot.WriteFieldStopAsync(cancellationToken);
            await oprot.WriteStructEndAsync(cancellationToken);
        }
        finally
        {
            oprot.DecrementRecursionDepth();
        }
    }

    /// <summary>Field by field, as Thrift's generated structs compare.</summary>
    public override bool Equals(object that)
    {
        return that is Application other
               && Id == other.Id
               && DisplayName == other.DisplayName
               && LaunchPath == other.LaunchPath
               && IconData == other.IconData
               && LaunchParams == other.LaunchParams
               && WorkingDirectory == other.WorkingDirectory;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Id, DisplayName, LaunchPath, IconData, LaunchParams, WorkingDirectory);
    }

    public override string ToString()
    {
        return $"Application(Id: {Id}, DisplayName: {DisplayName}, LaunchPath: {LaunchPath}, LaunchParams: {LaunchParams}, WorkingDirectory: {WorkingDirectory})";
    }
}
