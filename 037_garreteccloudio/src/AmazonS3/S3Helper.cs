/*
 * Small static helpers for the S3 code: converting key separators both ways, and a handler that
 * tags outgoing SDK requests.
 */
using System;
using System.Collections.Concurrent;
using System.Security;

using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using Amazon.Util;

using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.Program;

namespace garretec.cloud.io.AmazonS3
{
    internal static class S3Helper
    {
        /// <summary>
        /// EncodeKey and DecodeKey undo each other only for keys with a single kind of separator;
        /// e.g. "a\b/c" encodes to "a/b/c" and decodes to "a\b\c".
        /// </summary>
        internal static string EncodeKey(string key) => key.Replace('\\', '/');
        internal static string DecodeKey(string key) => key.Replace('/', '\\');

        /// <summary>
        /// Has the shape of an SDK request event handler; appends " FileIO" to the User-Agent
        /// header of web service requests and leaves other request kinds alone.
        /// </summary>
        internal static void FileIORequestEventHandler(object? sender, RequestEventArgs args)
        {
            if (args is WebServiceRequestEventArgs wsArgs)
            {
                var userAgent = wsArgs.Headers[AWSSDKUtils.UserAgentHeader];
                wsArgs.Headers[AWSSDKUtils.UserAgentHeader] = userAgent + " FileIO";
            }
        }
    }
}
