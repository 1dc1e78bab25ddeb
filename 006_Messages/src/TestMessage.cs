/*
 * Minimal message carrying one string over fixed EasyNetQ queue and exchange names, plus the Id
 * its base class assigns from a new Guid.
 */
using System;
using System.Collections.Generic;
using EasyNetQ;

namespace Messages
{
   [Serializable]    
   [Queue(Name = "ProfileUnity.Q.TestMessage")]
   [Exchange(Name = "ProfileUnity.E.TestMessage")]
   public class TestMessage : ProfileUnityMessage
   {
        /// <summary>
        /// Message.
        /// </summary>
        public string Message { get; set; }
        
    }
}
