/*
 * Holds the state of one file being received: its declared size, temporary and final paths, the
 * open write stream and the bytes received so far.
 */
using System.IO;

namespace LorviNex.Client.Network
{
    public sealed class IncomingFileState
    {
        public string TransferId { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string FinalPath { get; set; }
        public string TempPath { get; set; }
        public FileStream Stream { get; set; }
        public long ReceivedBytes { get; set; }
    }
}
