/*
 * Wraps one WebSocket as a binary packet channel. Sends are serialized through a one-slot
 * semaphore because a WebSocket allows only one outstanding send. Receives reassemble message
 * fragments into a single byte array. Dispose disposes the socket, so the channel owns it;
 * CloseSafelyAsync performs the close handshake but leaves disposal to the caller.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace LorviNex.Shared
{
    public sealed class WebSocketChannel : IDisposable
    {
        private readonly WebSocket _socket;
        private bool _disposed;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public WebSocketChannel(WebSocket socket)
        {
            _socket = socket ?? throw new ArgumentNullException(nameof(socket));
        }

        public WebSocketState State => _socket.State;
        public bool IsOpen => !_disposed && _socket.State == WebSocketState.Open;

        public async Task SendAsync(byte[] packet, CancellationToken ct)
        {
            // Null, empty, disposed or not-open cases return silently. The state is checked again
            // after taking the lock because it may change while waiting.
            if (_disposed || packet == null || packet.Length == 0) return;
            if (_socket.State != WebSocketState.Open) return;

            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_disposed || _socket.State != WebSocketState.Open) return;
                await _socket.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task<byte[]?> ReceivePacketAsync(CancellationToken ct)
        {
            var buffer = new byte[32 * 1024];
            using var ms = new MemoryStream();

            while (true)
            {
                // A close frame ends the read with null and discards any partial data.
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                if (result.Count > 0)
                {
                    // The check runs before writing, so a message is rejected as soon as its
                    // fragments would pass 16 MB.
                    if (ms.Length + result.Count > ProtocolConstants.MaxPacketSizeBytes)
                    {
                        throw new InvalidDataException("Maksimum paket boyutu aşıldı.");
                    }
                    ms.Write(buffer, 0, result.Count);
                }

                if (result.EndOfMessage)
                {
                    // Text messages are read fully, discarded, and the loop waits for the next
                    // message; only a complete binary message is returned.
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        // Sadece binary paketlerle çalışıyoruz, metin desteği yok
                        ms.SetLength(0);
                        continue;
                    }
                    break;
                }
            }

            return ms.ToArray();
        }

        public async Task CloseSafelyAsync(string description = "Kapatıldı")
        {
            if (_disposed) return;
            try
            {
                // Only the Open or CloseReceived state can start or complete the close handshake.
                // The 2-second timeout and the swallowed errors keep shutdown from hanging or
                // throwing.
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, description, cts.Token).ConfigureAwait(false);
                }
            }
            catch { /* Güvenli yoksay */ }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Setting the flag first turns repeat calls into no-ops and makes later sends return
            // silently.
            _disposed = true;
            try { _sendLock.Dispose(); } catch { }
            try { _socket.Dispose(); } catch { }
        }
    }
}
