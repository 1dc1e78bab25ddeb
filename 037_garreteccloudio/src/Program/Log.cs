using System;
using System.IO;

namespace garretec.cloud.io.Program
{
    /// <summary>
    /// Both writers point to stderr, so stdout carries only command results for the calling
    /// program.
    /// </summary>
    class Log : ILog
    {
        public TextWriter DebugWriter
        {
            get
            {
                return Console.Error;
            }
        }

        public TextWriter ErrorWriter
        {
            get
            {
                return Console.Error;
            }
        }

        //avoid creating a logger specifically for program that wont be used other than here so just falling back on the ones that exist

        public void Debug(object obj)
        {
            Console.Error.WriteLine(obj);
        }

        public void Error(object obj)
        {
            Console.Error.WriteLine(obj);
        }
    }
}
