/*
 * Callers start with one reference and track further opens through IncrementRef and DecrementRef,
 * which returns the new count. Write and Read seek to an absolute position on every call.
 * EndOfFile is raised to the furthest byte written, but Write never lowers it.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
namespace VirtFsService.Model;
   /// <summary>
   /// A file kept in memory, counted by references. Reads and writes go to the memory stream
   /// mStream.
   /// </summary>
   public class VirtualFile
   {
        private string _fileName = String.Empty;
        private uint mRefCnt;
        private long mEndOfFile;
        private MemoryStream mStream;
        private FileStream targetStream;

        private static readonly log4net.ILog Logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public VirtualFile(string fileName)
        {
            mRefCnt = 1;
            mStream = new MemoryStream();
        }

        public long EndOfFile
        {
            get => mEndOfFile;
            set => mEndOfFile = value;
        }

        /// <summary>
        /// Comes from targetStream rather than the memory stream, and is 0 while targetStream is
        /// null.
        /// </summary>
        public long Size => targetStream?.Length ?? 0;

        public long AllocationSize => 4096;

        public uint Ref => mRefCnt;

        public void IncrementRef()
        {
            mRefCnt++;
        }

        public uint DecrementRef()
        {
            mRefCnt--;
            return mRefCnt;
        }

        public void Close()
        {
            // After Close, further Read or Write calls on the closed MemoryStream throw
            // ObjectDisposedException.
            if (mStream != null)
                mStream.Close();
        }

        public void Write(byte[] WriteBuf, long Position, int BytesToWrite, ref int BytesWritten)
        {
            mStream.Seek(Position, SeekOrigin.Begin);
            // Example: with EndOfFile 10, Position 8 and 5 bytes, 10 - 8 is below 5, so EndOfFile
            // becomes 13.
            if (EndOfFile - Position < BytesToWrite)
                EndOfFile = Position + BytesToWrite;

            var target = mStream.Position;
            // Writing past the current stream length makes the MemoryStream zero-fill the gap
            // first.
            mStream.Write(WriteBuf, 0, BytesToWrite);

            BytesWritten = (int) (mStream.Position - target);
        }

        public void Read(byte[] ReadBuf, long Position, int BytesToRead, ref int BytesRead)
        {
            mStream.Seek(Position, SeekOrigin.Begin);
            // Reads are not bounded by EndOfFile. They read up to the stream's length and return 0
            // at or past it.
            BytesRead = mStream.Read(ReadBuf, 0, BytesToRead);
        }
    }
