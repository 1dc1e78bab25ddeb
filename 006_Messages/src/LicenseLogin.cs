/*
 * Pairs a login request, which describes the user, computer and session, with a response that
 * holds a validity flag, a session id and a tag; unlike the cluster messages, neither type has
 * Queue or Exchange attributes.
 */
using System;

namespace Messages
{
    [Serializable]
    public class LicenseLoginRequest : ProfileUnityMessage
    {
        public string Domain { get; set; }
        public string UserSid { get; set; }
        public string UserName { get; set; }        
        public String ComputerName { get; set; }
        public String ComputerBiosUuid { get; set; }        
        public bool IsLaptop { get; set; }
        public Int32 SessionId { get; set; }
    }
    [Serializable]
    public class LicenseLoginResponse : ProfileUnityMessage
    {
        public bool LoginValid { get; set; }

        public Int32 SessionId { get; set; }

        public string Tag { get; set; }
    }
}
