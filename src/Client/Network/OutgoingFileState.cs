/*
 * Holds the state of one file being sent, with a cancellation source and two completion sources
 * that sending code can await, one yielding a bool and one a long.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LorviNex.Client.Network
{
    public sealed class OutgoingFileState
    {
        public string TransferId { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public CancellationTokenSource Cts { get; set; }
        public TaskCompletionSource<bool> AcceptedTcs { get; set; }
        public TaskCompletionSource<long> AckTcs { get; set; }
    }
}
