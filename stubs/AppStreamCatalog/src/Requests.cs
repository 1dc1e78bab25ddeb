// Stand-in for the AppStream 2.0 catalog model (Thrift code generated from the agent's definition,
// which no registry serves): the requests and responses of AddApplications and RemoveApplications.
using Thrift.Protocol;
using Thrift.Protocol.Entities;

namespace AppStream.ApplicationCatalogService.Model;

public partial class AddApplicationsRequest : TBase
{
    public AddApplicationsRequest()
    {
    }

    public AddApplicationsRequest(string userSid, List<Application> applications) : this()
    {
        UserSid = userSid;
        Applications = applications;
    }

    public string UserSid { get; set; }

    public List<Application> Applications { get; set; }

    public async Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken)
    {
        bool isSetUserSid = false, isSetApplications = false;
        await ThriftFields.ReadStructAsync(iprot, async field =>
        {
            if (field.ID == 1 && field.Type == TType.String)
            {
                UserSid = await iprot.ReadStringAsync(cancellationToken);
                return isSetUserSid = true;
            }

            if (field.ID == 2 && field.Type == TType.List)
            {
                Applications = await ThriftFields.ReadListAsync(iprot, async () =>
                {
                    var application = new Application();
                    await application.ReadAsync(iprot, cancellationToken);
                    return application;
                }, cancellationToken);
                return isSetApplications = true;
            }

            return false;
        }, cancellationToken);
        ThriftFields.Require(isSetUserSid, nameof(AddApplicationsRequest), "userSid");
        ThriftFields.Require(isSetApplications, nameof(AddApplicationsRequest), "applications");
    }

    public async Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken)
    {
        await oprot.WriteStructBeginAsync(new TStruct(nameof(AddApplicationsRequest)), cancellationToken);
        await ThriftFields.WriteStringAsync(oprot, "userSid", 1, UserSid, cancellationToken);
        await ThriftFields.WriteListAsync(oprot, "applications", 2, TType.Struct, Applications,
            application => application.WriteAsync(oprot, cancellationToken), cancellationToken);
        await oprot.WriteFieldStopAsync(cancellationToken);
        await oprot.WriteStructEndAsync(cancellationToken);
    }
}

public partial class AddApplicationsResponse : TBase
{
    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
        ThriftFields.ReadStructAsync(iprot, _ => Task.FromResult(false), cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
        ThriftFields.WriteEmptyStructAsync(oprot, nameof(AddApplicationsResponse), cancellationToken);

    public override string ToString() => "AddApplicationsResponse()";
}

public partial class RemoveApplicationsRequest : TBase
{
    public RemoveApplicationsRequest()
    {
    }

    public RemoveApplicationsRequest(string userSid, List<string> applicationIds) : this()
    {
        UserSid = userSid;
        ApplicationIds = applicationIds;
    }

    public string UserSid { get; set; }

    public List<string> ApplicationIds { get; set; }

    public async Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken)
    {
        bool isSetUserSid = false, isSetApplicationIds = false;
        await ThriftFields.ReadStructAsync(iprot, async field =>
        {
            if (field.ID == 1 && field.Type == TType.String)
            {
                UserSid = await iprot.ReadStringAsync(cancellationToken);
                return isSetUserSid = true;
            }

            if (field.ID == 2 && field.Type == TType.List)
            {
                ApplicationIds = await ThriftFields.ReadListAsync(iprot,
                    async () => await iprot.ReadStringAsync(cancellationToken), cancellationToken);
                return isSetApplicationIds = true;
            }

            return false;
        }, cancellationToken);
        ThriftFields.Require(isSetUserSid, nameof(RemoveApplicationsRequest), "userSid");
        ThriftFields.Require(isSetApplicationIds, nameof(RemoveApplicationsRequest), "applicationIds");
    }

    public async Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken)
    {
        await oprot.WriteStructBeginAsync(new TStruct(nameof(RemoveApplicationsRequest)), cancellationToken);
        await ThriftFields.WriteStringAsync(oprot, "userSid", 1, UserSid, cancellationToken);
        await ThriftFields.WriteListAsync(oprot, "applicationIds", 2, TType.String, ApplicationIds,
            id => oprot.WriteStringAsync(id, cancellationToken), cancellationToken);
        await oprot.WriteFieldStopAsync(cancellationToken);
        await oprot.WriteStructEndAsync(cancellationToken);
    }
}

public partial class RemoveApplicationsResponse : TBase
{
    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
        ThriftFields.ReadStructAsync(iprot, _ => Task.FromResult(false), cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
        ThriftFields.WriteEmptyStructAsync(oprot, nameof(RemoveApplicationsResponse), cancellationToken);

    public override string ToString() => "RemoveApplicationsResponse()";
}
