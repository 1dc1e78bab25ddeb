/*
 * Carries a version number and a list of node groups, each a list of strings, over fixed EasyNetQ
 * queue and exchange names.
 */
using System;
using System.Collections.Generic;
using EasyNetQ;

namespace Messages
{
    [Serializable]  
    [Queue(Name = "ProfileUnity.Q.ClusterNodes")]
    [Exchange(Name = "ProfileUnity.E.ClusterNodes")]    
    public class ClusterNodes : ProfileUnityMessage
    {
        /// <summary>
        /// Starts as an empty list, so Nodes is not null unless the setter assigns null.
        /// </summary>
        List<List<string>> _nodes = new List<List<string>>();
        public List<List<string>> Nodes { get { return _nodes; } set { _nodes = value; } }

        long _version = 0;
        public long Version { get { return _version; } set { _version = value; } }
    }
}
