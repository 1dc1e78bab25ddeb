/*
 * Carries a MongoDB and a RabbitMQ connection string together in one message, routed by fixed
 * EasyNetQ queue and exchange names.
 */
using System;
using System.Collections.Generic;
using EasyNetQ;

namespace Messages
{
    [Serializable]
    [Queue(Name = "ProfileUnity.Q.ConnectionStrings")]
    [Exchange(Name = "ProfileUnity.E.ConnectionStrings")]
    public class ConnectionStrings : ProfileUnityMessage
    {
        public string MongoDbConnectionString { get; set; }
        public string RabbitMqConnectionString { get; set; }
       
    }
}
