/*
 * Logout request that identifies the user and computer; unlike the login request, it carries no
 * session id.
 */
using System;

namespace Messages
{
    [Serializable]
    public class LicenseLogoutRequest : ProfileUnityMessage
    {
        public string Domain { get; set; }
        public string UserSid { get; set; }
        public string UserName { get; set; }
        public String ComputerName { get; set; }
        public String ComputerBiosUuid { get; set; }      
        public bool IsLaptop { get; set; }
    }
}
