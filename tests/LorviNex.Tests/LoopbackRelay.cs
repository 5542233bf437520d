/*
 * Lets tests play the relay server. The listener accepts the controller's TCP connection, and
 * AcceptAsync completes the WebSocket upgrade by hand and then starts PumpAsync. PumpAsync unmasks
 * each incoming binary frame and queues its payload in _received. SendAsync writes unmasked binary
 * frames back to the client, while NextAsync, ExpectAsync and TryExpectAsync take packets from the
 * queue and differ only in which types they discard. ConnectAsync and EstablishSessionAsync build
 * on these to bring a controller to the registered or in-session state. AcceptAsync must run
 * before any send, because SendAsync writes to the stream it opens.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LorviNex.Client.Config;
using LorviNex.Client.Network;
using LorviNex.Shared;

namespace LorviNex.Tests
{
    /// <summary>
    /// The relay's side of one client connection, on a loopback port: a minimal WebSocket server
    /// (Mono's HttpListener can't serve WebSockets) that hands binary messages to the tests.
    /// </summary>
    internal sealed class LoopbackRelay : IDisposable
    {
        /// <summary>
        /// The bound on every wait in the tests, whether on the socket, the queue or a controller
        /// event.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which Url reads back once the
        /// listener has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient? _tcp;
        private Stream? _stream;
        /// <summary>
        /// Filled by the pump and drained by the test's take methods; it is not cleared when
        /// AcceptAsync takes a new connection.
        /// </summary>
        private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();

        /// <summary>
        /// As a static constructor it runs before the first use of any member, which is why a test
        /// that never builds a relay still reads Timeout.
        /// </summary>
        static LoopbackRelay()
        {
            // Settings the controller saves go to a scratch folder, not the user's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "lorvinex-tests"));
        }

        /// <summary>
        /// Starting in the constructor means Url and its port are valid as soon as the object
        /// exists.
        /// </summary>
        public LoopbackRelay() => _listener.Start();

        public string Url => "ws://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts a controller against this relay, registers it and answers with assignedId.
        /// </summary>
        public static async Task<(LoopbackRelay Relay, ClientSessionController Controller)> ConnectAsync(string assignedId = "987654321")
        {
            var relay = new LoopbackRelay();
            // The password 1234 is what ElevationRequestAndNotice expects back in the elevating
            // notice.
            var controller = new ClientSessionController(new ClientSettings { ServerUrl = relay.Url }, "1234");
            controller.Start();
            await relay.AcceptAsync();
            // ExpectAsync discards anything the client sends before its registration.
            await relay.ExpectAsync(PacketType.ClientRegister);
            // Subscribed after the registration arrives but before the reply is sent, so the
            // confirmation cannot be missed.
            var confirmed = Event<string>(h => controller.ClientIdConfirmed += h);
            await relay.SendAsync(PacketCodec.EncodeClientRegistered(assignedId, "test"));
            await Within(confirmed);
            return (relay, controller);
        }

        /// <summary>
        /// Establishes a session and drains its MonitorList and first key frame.
        /// </summary>
        public async Task<ScreenFramePacket> EstablishSessionAsync(ClientSessionController controller, string sessionId = "s1")
        {
            var started = Event<SessionEstablishedPacket>(h => controller.SessionStarted += h);
            await SendAsync(PacketCodec.EncodeSessionEstablished(new SessionEstablishedPacket { SessionId = sessionId, OperatorDisplayName = "Ayşe" }));
            // The controller's SessionStarted event is awaited first; the monitor list and key
            // frame are then found by type, and any other packets are discarded.
            await Within(started);
            await ExpectAsync(PacketType.MonitorList);
            return PacketCodec.DecodeScreenFrame(await ExpectAsync(PacketType.ScreenFrame));
        }

        public async Task AcceptAsync()
        {
            // Disposes the previous connection, if any, so a reconnect test can accept a fresh one
            // on the same listener.
            _tcp?.Dispose();
            _tcp = await Within(_listener.AcceptTcpClientAsync());
            _stream = _tcp.GetStream();
            // The request is read one byte at a time up to the blank line, so no bytes of the
            // first frame after the headers are consumed here.
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n")) request.Append((char)await ReadByteAsync(_stream));
            // 18 is the length of "Sec-WebSocket-Key:"; Trim also removes the '\r' left over from
            // splitting on '\n'.
            string key = request.ToString().Split('\n').First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)).Substring(18).Trim();
            // The accept value is the Base64 SHA-1 of the client's key joined with the fixed GUID
            // that the WebSocket handshake defines.
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            await _stream.WriteAsync(response, 0, response.Length);
            // Deliberately not awaited: the pump runs for the life of the connection and ends on
            // close or on a read error.
            _ = PumpAsync(_stream);
        }

        /// <summary>Drops the TCP connection without a close handshake, as a failing relay would.</summary>
        public void DropConnection() => _tcp?.Dispose();

        public async Task SendAsync(byte[] payload)
        {
            var frame = new MemoryStream();
            // 0x82 sets the FIN bit with the binary opcode; no mask bit is set, because
            // server-to-client frames go unmasked.
            frame.WriteByte(0x82);
            // Length encoding follows WebSocket framing: under 126 fits in one byte, 300 becomes
            // 126, 0x01, 0x2C, and anything above 65,535 uses 127 followed by eight bytes reversed
            // into network order.
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= ushort.MaxValue) frame.Write(new byte[] { 126, (byte)(payload.Length >> 8), (byte)payload.Length }, 0, 3);
            else frame.Write(new byte[] { 127 }.Concat(BitConverter.GetBytes((long)payload.Length).Reverse()).ToArray(), 0, 9);
            frame.Write(payload, 0, payload.Length);
            // The null-forgiving operator relies on AcceptAsync having already run.
            await _stream!.WriteAsync(frame.ToArray(), 0, (int)frame.Length);
        }

        /// <summary>
        /// The next packet the client sends, skipping its keep-alive Pings and, unless asked for,
        /// the screen stream.
        /// </summary>
        public Task<byte[]> NextAsync() => Task.Run(() => Take(Timeout, PacketType.Ping, PacketType.ScreenFrame, PacketType.MonitorList)
            ?? throw new TimeoutException());

        /// <summary>The next packet of this type; others are dropped.</summary>
        public async Task<byte[]> ExpectAsync(PacketType type) =>
            await TryExpectAsync(type, (int)Timeout.TotalMilliseconds) ?? throw new TimeoutException("No " + type);

        /// <summary>The next packet of this type within the time, else null; others are dropped.</summary>
        public Task<byte[]?> TryExpectAsync(PacketType type, int milliseconds) => Task.Run(() =>
        {
            // Non-matching packets are removed from the queue, not put back, so they are lost to
            // later takes as well.
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < deadline)
            {
                // Each wait is the time left until the single deadline, so several skipped packets
                // cannot stretch the total wait.
                if (_received.TryTake(out var packet, deadline - DateTime.UtcNow) && PacketCodec.PeekType(packet) == type) return packet;
            }
            return (byte[]?)null;
        });

        /// <summary>
        /// Shared by NextAsync: returns the first packet whose type is not in skipped, discarding
        /// skipped ones, or null when the time runs out.
        /// </summary>
        private byte[]? Take(TimeSpan wait, params PacketType[] skipped)
        {
            var deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                if (_received.TryTake(out var packet, deadline - DateTime.UtcNow) && !skipped.Contains(PacketCodec.PeekType(packet))) return packet;
            }
            return null;
        }

        private async Task PumpAsync(Stream stream)
        {
            try
            {
                while (true)
                {
                    // Only the opcode nibble of the first byte is used; the FIN bit is ignored,
                    // which is enough for the single-frame messages seen here.
                    int opcode = await ReadByteAsync(stream) & 0x0F;
                    int second = await ReadByteAsync(stream);
                    // Lengths of 126 and 127 mean that the true length follows in 2 or 8 extra
                    // bytes.
                    long length = second & 0x7F;
                    if (length >= 126)
                    {
                        byte[] ext = await ReadExactAsync(stream, length == 126 ? 2 : 8);
                        // Folds big-endian bytes into a number; for example, 0x01, 0x2C gives 1 ×
                        // 256 + 44 = 300.
                        length = ext.Aggregate(0L, (acc, b) => (acc << 8) | b);
                    }
                    // Client frames carry a four-byte mask; an unmasked frame gets a zero mask, so
                    // the XOR below leaves its payload unchanged.
                    byte[] mask = (second & 0x80) != 0 ? await ReadExactAsync(stream, 4) : new byte[4];
                    byte[] payload = await ReadExactAsync(stream, (int)length);
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                    // A close frame ends the pump without sending a reply.
                    if (opcode == 0x8) return;
                    // Only binary frames are queued; text, ping and pong frames are read and
                    // dropped.
                    if (opcode == 0x2) _received.Add(payload);
                }
            }
            catch { /* connection gone */ }
        }

        /// <summary>
        /// Throws EndOfStreamException on a closed stream rather than returning −1.
        /// </summary>
        private static async Task<int> ReadByteAsync(Stream stream) => (await ReadExactAsync(stream, 1))[0];

        private static async Task<byte[]> ReadExactAsync(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                // ReadAsync may return fewer bytes than asked for, so the loop continues until
                // count bytes have been read; a result of 0 means the peer closed the connection.
                int n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        /// <summary>A task that completes with the first value the event raises.</summary>
        public static Task<T> Event<T>(Action<Action<T>> subscribe)
        {
            // Continuations run asynchronously, so the awaiting test never runs inline on the
            // thread raising the controller's event.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps the first value; later raises are ignored, although the handler
            // stays subscribed.
            subscribe(v => tcs.TrySetResult(v));
            return tcs.Task;
        }

        public static async Task<T> Within<T>(Task<T> task)
        {
            // On timeout the task is abandoned, not cancelled; the exception only fails the test.
            if (await Task.WhenAny(task, Task.Delay(Timeout)) != task) throw new TimeoutException();
            return await task;
        }

        public void Dispose()
        {
            _tcp?.Dispose();
            _listener.Stop();
        }
    }
}
