/*
 * Cluster change message naming a host, routed through fixed EasyNetQ queue and exchange names.
 */
using System;
using System.Collections.Generic;
using EasyNetQ;

namespace Messages
{
    [Serializable]    
    [Queue(Name = "ProfileUnity.Q.ClusterModification")]
    [Exchange(Name = "ProfileUnity.E.ClusterModification")]        
    public class ClusterModification : ProfileUnityMessage
    {
        /// <summary>
        /// Add and Remove are separate flags; nothing here stops both being set.
        /// </summary>
        public bool Add { get; set; }
        public bool Remove { get; set; }
        public string Host {get;set;}

    }
}
