/*
 * Envelope returned by every mock endpoint: Type holds a TypeValue name, Message an explanation
 * and Tag the payload, while the internal Response property is not serialized.
 */
using garretec.log;
using System;
using System.Net;
using System.Web;
using System.Xml.Serialization;


namespace pu_mock
{
    public class ProUWebResponse<TTag> where TTag : class
    {
        public enum TypeValue { success, error };
        public string Message { get; set; }
        public TTag Tag { get; set; }
        public string Type { get; set; }
        public int WebMessageType { get; set; }
        internal HttpWebResponse Response { get; set; }
    }
}
