// Stand-in for the AppStream 2.0 catalog model (Thrift code generated from the agent's definition,
// which no registry serves): the errors the agent returns for a bad request and for its own faults.
using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;

namespace AppStream.ApplicationCatalogService.Model;

/// <summary>The definition declares no values; the agent sends its own numbers.</summary>
public enum ErrorCode
{
}

public partial class AppStreamClientException : AppStreamException
{
    public AppStreamClientException()
    {
    }

    public AppStreamClientException(string errorMessage, ErrorCode errorCode) : base(errorMessage, errorCode)
    {
    }
}

public partial class AppStreamServerException : AppStreamException
{
    public AppStreamServerException()
    {
    }

    public AppStreamServerException(string errorMessage, ErrorCode errorCode) : base(errorMessage, errorCode)
    {
    }
}

/// <summary>The fields both exceptions declare: 1: string errorMessage, 2: ErrorCode errorCode.</summary>
public abstract class AppStreamException : TException, TBase
{
    protected AppStreamException()
    {
    }

    protected AppStreamException(string errorMessage, ErrorCode errorCode) : base(errorMessage, null)
    {
        ErrorMessage = errorMessage;
        ErrorCode = errorCode;
    }

    public string ErrorMessage { get; set; }

    public ErrorCode ErrorCode { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken)
    {
        return ThriftFields.ReadStructAsync(iprot, async field =>
        {
            if (field.ID == 1 && field.Type == TType.String)
            {
                ErrorMessage = await iprot.ReadStringAsync(cancellationToken);
                return true;
            }

            if (field.ID == 2 && field.Type == TType.I32)
            {
                ErrorCode = (ErrorCode)await iprot.ReadI32Async(cancellationToken);
                return true;
            }

            return false;
        }, cancellationToken);
    }

    public async Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken)
    {
        await oprot.WriteStructBeginAsync(new TStruct(GetType().Name), cancellationToken);
        await ThriftFields.WriteStringAsync(oprot, "errorMessage", 1, ErrorMessage, cancellationToken);
        await oprot.WriteFieldBeginAsync(new TField("errorCode", TType.I32, 2), cancellationToken);
        await oprot.WriteI32Async((int)ErrorCode, cancellationToken);
        await oprot.WriteFieldEndAsync(cancellationToken);
        await oprot.WriteFieldStopAsync(cancellationToken);
        await oprot.WriteStructEndAsync(cancellationToken);
    }

    public override string Message => $"{GetType().Name}(ErrorMessage: {ErrorMessage}, ErrorCode: {(int)ErrorCode})";
}
