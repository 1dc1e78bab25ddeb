using EasyNetQ;
using Messages;
using Xunit;

namespace Messages.Tests;

public class ConventionTests
{
    // The names EasyNetQ's own conventions give each message type are the queue and exchange it uses on the bus.
    [Theory]
    [InlineData(typeof(TestMessage))]
    [InlineData(typeof(ClusterNodes))]
    [InlineData(typeof(ConnectionStrings))]
    [InlineData(typeof(ClusterModification))]
    public void EachNamedMessage_GoesToItsProfileUnityQueueAndExchange(Type messageType)
    {
        var conventions = new Conventions(new DefaultTypeNameSerializer());

        Assert.Equal("ProfileUnity.Q." + messageType.Name, conventions.QueueNamingConvention(messageType, ""));
        Assert.Equal("ProfileUnity.E." + messageType.Name, conventions.ExchangeNamingConvention(messageType));
        Assert.Equal(ExchangeType.Topic, conventions.ExchangeTypeConvention(messageType));
    }
}
