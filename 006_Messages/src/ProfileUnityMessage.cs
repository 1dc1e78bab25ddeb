using System;

namespace Messages
{
    /// <summary>
    /// Read-only view of the sender, time and id every message carries.
    /// </summary>
    public interface IProfileUnityMessage
    {
        // Timestamp of the message.
        DateTime FromDate { get; }

        // Hostname of the server that originated the message.
        String FromHost { get; }

        // IP Address of the server that originated the message.
        String FromIp { get; }

        // Unique id for this message.
        String Id { get; }
    }

    // Base class for all messages.
    [Serializable] 
    public abstract class ProfileUnityMessage : IProfileUnityMessage
    {
        // Timestamp of the message.        
        public DateTime FromDate { get; set; }

        // Hostname of the server that originated the message.        
        public String FromHost { get; set; }

        // IP Address of the server that originated the message.        
        public String FromIp { get; set; }

        // Unique id for this message.        
        public String Id { get; } = Guid.NewGuid().ToString();        

    }
}
