// Stand-in for the AppStream 2.0 catalog model (Thrift code generated from the agent's definition,
// which no registry serves): the service ApplicationCatalogService, its Client (send and receive
// over a TProtocol), and IAsync with AsyncProcessor for a server.
using Thrift;
using Thrift.Processor;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;

namespace AppStream.ApplicationCatalogService.Model;

public partial class ApplicationCatalogService
{
    public interface IAsync
    {
        Task<AddApplicationsResponse> AddApplications(AddApplicationsRequest request, CancellationToken cancellationToken = default);

        Task<RemoveApplicationsResponse> RemoveApplications(RemoveApplicationsRequest request, CancellationToken cancellationToken = default);
    }

    public class Client : TBaseClient, IDisposable, IAsync
    {
        public Client(TProtocol protocol) : this(protocol, protocol)
        {
        }

        public Client(TProtocol inputProtocol, TProtocol outputProtocol) : base(inputProtocol, outputProtocol)
        {
        }

        public Task<AddApplicationsResponse> AddApplications(AddApplicationsRequest request, CancellationToken cancellationToken = default) =>
            CallAsync<AddApplicationsRequest, AddApplicationsResponse>("AddApplications", request, cancellationToken);

        public Task<RemoveApplicationsResponse> RemoveApplications(RemoveApplicationsRequest request, CancellationToken cancellationToken = default) =>
            CallAsync<RemoveApplicationsRequest, RemoveApplicationsResponse>("RemoveApplications", request, cancellationToken);

        private async Task<TResponse> CallAsync<TRequest, TResponse>(string name, TRequest request, CancellationToken ct)
            where TRequest : class, TBase, new()
            where TResponse : class, TBase, new()
        {
            // send
            await OutputProtocol.WriteMessageBeginAsync(new TMessage(name, TMessageType.Call, SeqId), ct);
            await new CallArgs<TRequest> { Request = request }.WriteAsync(OutputProtocol, ct);
            await OutputProtocol.WriteMessageEndAsync(ct);
            await OutputProtocol.Transport.FlushAsync(ct);

            // receive
            var message = await InputProtocol.ReadMessageBeginAsync(ct);
            if (message.Type == TMessageType.Exception)
            {
                var x = await TApplicationException.ReadAsync(InputProtocol, ct);
                await InputProtocol.ReadMessageEndAsync(ct);
                throw x;
            }

            var result = new CallResult<TResponse>();
            await result.ReadAsync(InputProtocol, ct);
            await InputProtocol.ReadMessageEndAsync(ct);
            if (result.Success != null)
            {
                return result.Success;
            }

            if (result.Error != null)
            {
                throw result.Error;
            }

            throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, $"{name} failed: unknown result");
        }
    }

    public class AsyncProcessor : ITAsyncProcessor
    {
        private readonly IAsync _iAsync;

        public AsyncProcessor(IAsync iAsync)
        {
            _iAsync = iAsync ?? throw new ArgumentNullException(nameof(iAsync));
        }

        public async Task<bool> ProcessAsync(TProtocol iprot, TProtocol oprot, CancellationToken cancellationToken = default)
        {
            try
            {
                var message = await iprot.ReadMessageBeginAsync(cancellationToken);
                switch (message.Name)
                {
                    case "AddApplications":
                        await ServeAsync<AddApplicationsRequest, AddApplicationsResponse>(message, iprot, oprot, _iAsync.AddApplications, cancellationToken);
                        break;
                    case "RemoveApplications":
                        await ServeAsync<RemoveApplicationsRequest, RemoveApplicationsResponse>(message, iprot, oprot, _iAsync.RemoveApplications, cancellationToken);
                        break;
                    default:
                        await TProtocolUtil.SkipAsync(iprot, TType.Struct, cancellationToken);
                        await iprot.ReadMessageEndAsync(cancellationToken);
                        await ReplyAsync(oprot, new TMessage(message.Name, TMessageType.Exception, message.SeqID),
                            new TApplicationException(TApplicationException.ExceptionType.UnknownMethod, $"Invalid method name: '{message.Name}'").WriteAsync,
                            cancellationToken);
                        break;
                }
            }
            catch (IOException)
            {
                return false;
            }

            return true;
        }

        private static async Task ServeAsync<TRequest, TResponse>(TMessage message, TProtocol iprot, TProtocol oprot,
            Func<TRequest, CancellationToken, Task<TResponse>> handler, CancellationToken ct)
            where TRequest : class, TBase, new()
            where TResponse : class, TBase, new()
        {
            var args = new CallArgs<TRequest>();
            await args.ReadAsync(iprot, ct);
            await iprot.ReadMessageEndAsync(ct);
            var result = new CallResult<TResponse>();
            try
            {
                result.Success = await handler(args.Request, ct);
            }
            catch (AppStreamException error)
            {
                result.Error = error;
            }
            catch (Exception error)
            {
                await ReplyAsync(oprot, new TMessage(message.Name, TMessageType.Exception, message.SeqID),
                    new TApplicationException(TApplicationException.ExceptionType.InternalError, error.Message).WriteAsync, ct);
                return;
            }

            await ReplyAsync(oprot, new TMessage(message.Name, TMessageType.Reply, message.SeqID), result.WriteAsync, ct);
        }

        private static async Task ReplyAsync(TProtocol oprot, TMessage message, Func<TProtocol, CancellationToken, Task> writeBody, CancellationToken ct)
        {
            await oprot.WriteMessageBeginAsync(message, ct);
            await writeBody(oprot, ct);
            await oprot.WriteMessageEndAsync(ct);
            await oprot.Transport.FlushAsync(ct);
        }
    }

    /// <summary>A call's arguments: 1: request.</summary>
    private class CallArgs<TRequest> : TBase where TRequest : class, TBase, new()
    {
        public TRequest Request { get; set; }

        public Task ReadAsync(TProtocol iprot, CancellationToken ct) =>
            ThriftFields.ReadStructAsync(iprot, async field =>
            {
                if (field.ID != 1 || field.Type != TType.Struct)
                {
                    return false;
                }

                Request = new TRequest();
                await Request.ReadAsync(iprot, ct);
                return true;
            }, ct);

        public async Task WriteAsync(TProtocol oprot, CancellationToken ct)
        {
            await oprot.WriteStructBeginAsync(new TStruct("args"), ct);
            await ThriftFields.WriteStructAsync(oprot, "request", 1, Request, ct);
            await oprot.WriteFieldStopAsync(ct);
            await oprot.WriteStructEndAsync(ct);
        }
    }

    /// <summary>A call's result: 0: success, or 1: ce (AppStreamClientException), 2: se (AppStreamServerException).</summary>
    private class CallResult<TResponse> : TBase where TResponse : class, TBase, new()
    {
        public TResponse Success { get; set; }

        public AppStreamException Error { get; set; }

        public Task ReadAsync(TProtocol iprot, CancellationToken ct) =>
            ThriftFields.ReadStructAsync(iprot, async field =>
            {
                if (field.Type != TType.Struct)
                {
                    return false;
                }

                TBase value = field.ID switch
                {
                    0 => Success = new TResponse(),
                    1 => Error = new AppStreamClientException(),
                    2 => Error = new AppStreamServerException(),
                    _ => null
                };
                if (value == null)
                {
                    return false;
                }

                await value.ReadAsync(iprot, ct);
                return true;
            }, ct);

        public async Task WriteAsync(TProtocol oprot, CancellationToken ct)
        {
            await oprot.WriteStructBeginAsync(new TStruct("result"), ct);
            await ThriftFields.WriteStructAsync(oprot, "success", 0, Success, ct);
            await ThriftFields.WriteStructAsync(oprot, "ce", 1, Error as AppStreamClientException, ct);
            await ThriftFields.WriteStructAsync(oprot, "se", 2, Error as AppStreamServerException, ct);
            await oprot.WriteFieldStopAsync(ct);
            await oprot.WriteStructEndAsync(ct);
        }
    }
}
