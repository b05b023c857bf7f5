/*
 * Thrown by AdsFile.Read when a named stream of a file cannot be opened; it keeps the stream name.
 */
using System.IO;

namespace ExecutionTool.Common
{
    public class StreamNotFoundException : FileNotFoundException
    {
        private readonly string _stream = string.Empty;

        /// <summary>
        /// The base message is empty because Message is overridden; the file name is held as
        /// FileName for Message.
        /// </summary>
        public StreamNotFoundException(string file, string stream) : base(string.Empty, file)
        {
            _stream = stream;
        }

        public override string Message
        {
            get
            {
                return "Stream \"" + _stream + "\" not found in \"" + FileName + "\"";
            }
        }

        public string Stream
        {
            get
            {
                return _stream;
            }
        }
    }
}
