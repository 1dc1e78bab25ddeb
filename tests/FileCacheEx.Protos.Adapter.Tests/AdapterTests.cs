using System.Runtime.Caching;
using FileCacheEx.Protos;
using FileCacheEx.Protos.Adapter;
using Google.Protobuf;
using Xunit;

namespace FileCacheEx.Protos.Adapter.Tests;

public class AdapterTests
{
    [Fact]
    public void Payloads_and_policies_survive_the_trip_through_protobuf_bytes()
    {
        var policy = new SerializableCacheItemPolicy
        {
            AbsoluteExpiration = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero)
        };

        foreach (var payload in new object[] { new byte[] { 1, 2, 3 }, "text", 42L })
        {
            var bytes = new FileCachePayloadAdapter(new FileCachePayload(payload, policy)).ToProto().ToByteArray();
            var back = new FileCachePayloadAdapter(FileCachePayloadProto.Parser.ParseFrom(bytes)).Original;

            Assert.Equal(payload, back.Payload);
            Assert.Equal(policy.AbsoluteExpiration, back.Policy.AbsoluteExpiration);
        }

        var sliding = new SerializableCacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(7) };
        Assert.Equal(sliding.SlidingExpiration, new SerializableCacheItemPolicyAdapter(new SerializableCacheItemPolicyAdapter(sliding).ToProto()).Original.SlidingExpiration);
    }

    [Fact]
    public void Other_payload_types_and_empty_messages_are_refused()
    {
        var policy = new SerializableCacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow };
        Assert.Throws<InvalidOperationException>(() => new FileCachePayloadAdapter(new FileCachePayload(42, policy)).ToProto());
        Assert.Throws<InvalidOperationException>(() => new FileCachePayloadAdapter(new FileCachePayloadProto
        {
            Policy = new SerializableCacheItemPolicyAdapter(policy).ToProto()
        }));
    }
}
