// Stand-in for the AppStream 2.0 catalog model (Thrift code generated from the agent's definition,
// which no registry serves): the field reading and writing the generated structs share.
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;

namespace AppStream.ApplicationCatalogService.Model;

internal static class ThriftFields
{
    /// <summary>Reads a struct, handing each field to readField; fields it doesn't take are skipped.</summary>
    public static async Task ReadStructAsync(TProtocol iprot, Func<TField, Task<bool>> readField, CancellationToken ct)
    {
        iprot.IncrementRecursionDepth();
        try
        {
            await iprot.ReadStructBeginAsync(ct);
            while (true)
            {
                var field = await iprot.ReadFieldBeginAsync(ct);
                if (field.Type == TType.Stop)
                {
                    break;
                }

                if (!await readField(field))
                {
                    await TProtocolUtil.SkipAsync(iprot, field.Type, ct);
                }

                await iprot.ReadFieldEndAsync(ct);
            }

            await iprot.ReadStructEndAsync(ct);
        }
        finally
        {
            iprot.DecrementRecursionDepth();
        }
    }

    public static void Require(bool isSet, string structName, string fieldName)
    {
        if (!isSet)
        {
            throw new TProtocolException(TProtocolException.INVALID_DATA, $"required field {structName}.{fieldName} not set");
        }
    }

    public static async Task WriteStringAsync(TProtocol oprot, string name, short id, string value, CancellationToken ct)
    {
        if (value == null)
        {
            return;
        }

        await oprot.WriteFieldBeginAsync(new TField(name, TType.String, id), ct);
        await oprot.WriteStringAsync(value, ct);
        await oprot.WriteFieldEndAsync(ct);
    }

    public static async Task WriteStructAsync(TProtocol oprot, string name, short id, TBase value, CancellationToken ct)
    {
        if (value == null)
        {
            return;
        }

        await oprot.WriteFieldBeginAsync(new TField(name, TType.Struct, id), ct);
        await value.WriteAsync(oprot, ct);
        await oprot.WriteFieldEndAsync(ct);
    }

    public static async Task WriteListAsync<T>(TProtocol oprot, string name, short id, TType elementType, List<T> values,
        Func<T, Task> writeElement, CancellationToken ct)
    {
        if (values == null)
        {
            return;
        }

        await oprot.WriteFieldBeginAsync(new TField(name, TType.List, id), ct);
        await oprot.WriteListBeginAsync(new TList(elementType, values.Count), ct);
        foreach (var value in values)
        {
            await writeElement(value);
        }

        await oprot.WriteListEndAsync(ct);
        await oprot.WriteFieldEndAsync(ct);
    }

    public static async Task<List<T>> ReadListAsync<T>(TProtocol iprot, Func<Task<T>> readElement, CancellationToken ct)
    {
        var list = await iprot.ReadListBeginAsync(ct);
        var values = new List<T>(list.Count);
        for (var i = 0; i < list.Count; i++)
        {
            values.Add(await readElement());
        }

        await iprot.ReadListEndAsync(ct);
        return values;
    }

    /// <summary>An empty struct (the responses, and the Thrift end of a struct).</summary>
    public static async Task WriteEmptyStructAsync(TProtocol oprot, string name, CancellationToken ct)
    {
        await oprot.WriteStructBeginAsync(new TStruct(name), ct);
        await oprot.WriteFieldStopAsync(ct);
        await oprot.WriteStructEndAsync(ct);
    }
}
