using System;
using System.Collections.Generic;
using EasyNetQ;

namespace Messages
{
    /// <summary>
    /// Shared database and broker settings sent over the bus, so the values travel in plain strings
    /// inside the message.
    /// </summary>
    [Serializable]
    [Queue("ProfileUnity.Q.ConnectionStrings", ExchangeName = "ProfileUnity.E.ConnectionStrings")]
    public class ConnectionStrings : ProfileUnityMessage
    {
        public string MongoDbConnectionString { get; set; }
        public string RabbitMqConnectionString { get; set; }
       
    }
}
