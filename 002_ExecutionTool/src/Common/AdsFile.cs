using System;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;

namespace ExecutionTool.Common
{
    /// <summary>
    /// Alternate Data Stream Class
    /// </summary>
    /// <example>
    /// <code>
    /// // Write some text to an Alternate Data Stream (ADS)
    /// AdsFile.Write("some ascii text", @"test.txt", "xxx");
    ///
    /// // Read some text from an Alternate Data Stream (ADS)
    /// AdsFile.Read(@"test.txt", "xxx");
    /// </code>
    /// </example>
    public class AdsFile
    {
        // system calls needed to read/write ADSs
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;

        const uint OPEN_ALWAYS = 4;
        const uint CREATE_ALWAYS = 2;
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const uint OPEN_EXISTING = 3;
        const uint CREATE_NEW = 1;

        /// <summary>
        /// The path is marshalled as ANSI, so characters outside the system code page in file or
        /// stream names are not preserved.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern uint CreateFile(string filename, uint desiredAccess, uint shareMode, IntPtr attributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32", SetLastError = true)]
        static extern uint GetFileSize(uint handle, IntPtr size);

        [DllImport("kernel32", SetLastError = true)]
        static extern uint ReadFile(uint handle, byte[] buffer, uint byteToRead, ref uint bytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(uint hFile);

        /// <summary>
        /// Private constructor: the class is used only through the static Read and Write.
        /// </summary>
        private AdsFile()
        { }

        /// <summary>
        /// Reads an Alternate Data Stream (ADS) from a file and returns it
        /// </summary>
        /// <param name="file">File that contains the ADS</param>
        /// <param name="stream">ADS to read</param>
        /// <returns>the contents of the ADS</returns>
        public static string Read(string file, string stream)
        {
            // A stream is addressed as "file:stream"; OPEN_EXISTING makes a missing stream fail
            // instead of creating one.
            uint stream_handle = CreateFile(file + ":" + stream, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            // Through this uint signature, the failure handle returned by CreateFile reads as
            // uint.MaxValue. Any open failure, not only a missing stream, surfaces as
            // StreamNotFoundException.
            if (stream_handle == uint.MaxValue)
                throw new StreamNotFoundException(file, stream);
            
            // IntPtr.Zero for the high word means only the low 32 bits of the size are read, and
            // the buffer is sized to that.
            uint len = GetFileSize(stream_handle, IntPtr.Zero);
            byte[] buffer = new byte[len];
            uint bytes_read = 0;
            uint rv = ReadFile(stream_handle, buffer, len, ref bytes_read, IntPtr.Zero);
            CloseHandle(stream_handle);
            // Decoded as ASCII to match Write; any byte above 0x7F becomes '?'.
            return Encoding.ASCII.GetString(buffer);
        }
        
        /// <summary>
        /// Writes an Alternate Data Stream (ADS) to a file
        /// </summary>
        /// <param name="file">File that contains the ADS</param>
        /// <param name="stream">ADS to write</param>
        /// <returns>number of bytes stored to the stream.</returns>
        /// <param name="data">string of data to store in ADS</param>
        /// <remarks>will replace any existing ADS data</remarks>
        public static uint Write(string data, string file, string stream)
        {
            // get the bytes
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            // Encoding is ASCII, so non-ASCII characters in data are stored as '?'.
            uint bytesWritten = 0;

            // write the ADS
            uint stream_handle = CreateFile(file + ":" + stream, GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, CREATE_ALWAYS, 0, IntPtr.Zero);
            if (stream_handle == uint.MaxValue)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            bool writeFile = WriteFile(stream_handle, bytes, (uint)bytes.Length, ref bytesWritten, IntPtr.Zero);
            CloseHandle(stream_handle);

            if (!writeFile)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // This is the count WriteFile reports.
            return bytesWritten;
        }
    }
}
