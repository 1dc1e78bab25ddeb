/*
 * Status reply giving a validity flag, a session id and a tag.
 */
using System;

namespace Messages
{
    [Serializable]  
    public class LicenseStatusResponse : ProfileUnityMessage
    {
       
        public bool IsValid { get; set; }

        public int SessionId { get; set; }

        public string Tag { get; set; }
    }
}
