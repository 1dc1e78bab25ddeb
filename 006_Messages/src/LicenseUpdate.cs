/*
 * The update request holds the current user name and SID next to separate UserNameUpdate and
 * SidUpdate fields, plus the computer and session details; the response returns a user name, a
 * SID, a validity flag, a session id and a tag.
 */
using System;

namespace Messages
{
    [Serializable]    
    public class LicenseUpdateRequest : ProfileUnityMessage
    {
        public string Domain { get; set; }
        public string UserSid { get; set; }
        public string UserName { get; set; }
        public string UserNameUpdate { get; set; }
        public string SidUpdate { get; set; }
        public String ComputerName { get; set; }
        public String ComputerBiosUuid { get; set; }
        public bool IsLaptop { get; set; }
        public Int32 SessionId { get; set; }
    }
    [Serializable]
    public class LicenseUpdateResponse : ProfileUnityMessage 
    {
        public string UserName { get; set; }
        public string UserSid { get; set; }

        public bool UpdateValid { get; set; }

        public Int32 SessionId { get; set; }

        public string Tag { get; set; }
    }
}
