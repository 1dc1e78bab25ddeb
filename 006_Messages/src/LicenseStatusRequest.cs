/*
 * Status request naming the user, computer and session, with its own timestamp; unlike the login
 * request, it carries no user name.
 */
using System;

namespace Messages
{
    [Serializable]
    public class LicenseStatusRequest : ProfileUnityMessage
    {
        public string Domain { get; set; }
        public string UserSid { get; set; }                
        public string ComputerName { get; set; }   
        public string ComputerBiosUuid { get; set; }
        public DateTime Timestamp { get; set; }
        public bool IsLaptop { get; set; }
        public Int32 SessionId { get; set; }
    }
}
