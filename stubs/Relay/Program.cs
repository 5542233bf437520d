// STAND-IN: the relay server and the technician's console in one small console program, for
// running and trying the LorviNex client on a machine without the real ones. It is not the relay:
// it serves one technician (this console), keeps no accounts and has no TLS. It listens on the port
// of ProtocolConstants.DefaultServerUrl on localhost, speaks the protocol through src/Shared's
// codec, prints each packet a client sends as one line and reads technician commands from standard
// input, one a line (type "help").
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using LorviNex.Shared;

const string ClientPath = "/ws/client"; // ClientSessionController.ClientEndpointPath
var clients = new ConcurrentDictionary<string, RelayClient>();
var elevating = new ConcurrentDictionary<string, bool>();
RelayClient? target = null;       // the client that the last connect went to
string? sessionId = null;         // its session, once the customer consents
OutgoingFile? sending = null;     // technician -> customer
var receiving = new ConcurrentDictionary<string, IncomingFile>(); // customer -> technician
float lastX = 0.5f, lastY = 0.5f;
string framesDir = Path.GetFullPath("relay-frames"), filesDir = Path.GetFullPath("relay-files");

int port = new Uri(ProtocolConstants.DefaultServerUrl).Port;
var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Relay stand-in on ws://localhost:{port}{ClientPath}; frames go to {framesDir}, files to {filesDir}. Type help.");
_ = AcceptLoopAsync();

string? line;
while ((line = Console.ReadLine()) != null)
{
    try { await CommandAsync(line.Trim()); }
    catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
}
await Task.Delay(Timeout.Infinite); // standard input closed: keep serving

async Task AcceptLoopAsync()
{
    while (true)
    {
        var ctx = await listener.GetContextAsync();
        if (!ctx.Request.IsWebSocketRequest || ctx.Request.Url!.AbsolutePath != ClientPath)
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            continue;
        }
        var ws = await ctx.AcceptWebSocketAsync(null);
        _ = ServeAsync(new RelayClient { Channel = new WebSocketChannel(ws.WebSocket) });
    }
}

async Task ServeAsync(RelayClient client)
{
    try
    {
        byte[]? raw;
        while ((raw = await client.Channel.ReceivePacketAsync(CancellationToken.None)) != null)
        {
            try { await HandleAsync(client, raw); }
            catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
        }
    }
    catch (Exception) { }
    if (client.Id != "" && clients.TryGetValue(client.Id, out var held) && held == client) clients.TryRemove(client.Id, out _);
    if (target == client) { target = null; sessionId = null; }
    Console.WriteLine($"[{client.Id}] disconnected");
    client.Channel.Dispose();
}

async Task HandleAsync(RelayClient c, byte[] raw)
{
    var type = PacketCodec.PeekType(raw);
    string who = $"[{c.Id}]";
    switch (type)
    {
        case PacketType.Ping:
            Console.WriteLine($"{who} Ping");
            await c.Channel.SendAsync(PacketCodec.EncodePong(PacketCodec.DecodePing(raw)), default);
            break;
        case PacketType.Pong:
            Console.WriteLine($"{who} Pong");
            break;
        case PacketType.ClientRegister:
            var reg = PacketCodec.DecodeClientRegister(raw);
            string id = ProtocolConstants.NormalizeClientId(reg.PreferredId);
            bool afterElevation = elevating.TryRemove(id, out _);
            if (!ProtocolConstants.IsValidClientId(id) || (clients.TryGetValue(id, out var holder) && holder != c && !afterElevation))
                id = ProtocolConstants.GenerateClientId();
            c.Id = id;
            c.Password = reg.Password ?? "";
            c.CustomerName = reg.CustomerName;
            c.MachineName = reg.MachineName;
            c.IsElevated = reg.IsElevated;
            clients[id] = c;
            Console.WriteLine($"[{id}] ClientRegister preferred={reg.PreferredId} password={reg.Password} name=\"{reg.CustomerName}\" machine={reg.MachineName} os=\"{reg.OsVersion}\" elevated={reg.IsElevated}" +
                (afterElevation ? " (re-registered after ClientElevatingNotice)" : ""));
            await c.Channel.SendAsync(PacketCodec.EncodeClientRegistered(id, ProtocolConstants.AppVersion), default);
            break;
        case PacketType.ClientUpdateInfo:
            var info = PacketCodec.DecodeClientUpdateInfo(raw);
            c.Password = info.Password ?? "";
            c.CustomerName = info.CustomerName;
            c.IsElevated = info.IsElevated;
            Console.WriteLine($"{who} ClientUpdateInfo password={info.Password} name=\"{info.CustomerName}\" elevated={info.IsElevated}");
            break;
        case PacketType.ConsentResponse:
            var consent = PacketCodec.DecodeConsentResponse(raw);
            Console.WriteLine($"{who} ConsentResponse session={consent.SessionId} accepted={consent.Accepted} reason=\"{consent.Reason}\"");
            if (c == target && consent.SessionId == sessionId && consent.Accepted)
            {
                await c.Channel.SendAsync(PacketCodec.EncodeSessionEstablished(new SessionEstablishedPacket
                {
                    SessionId = sessionId,
                    ClientId = c.Id,
                    CustomerName = c.CustomerName,
                    MachineName = c.MachineName,
                    OperatorDisplayName = "Teknisyen (stand-in)",
                    IsClientElevated = c.IsElevated
                }), default);
                Console.WriteLine($"{who} SessionEstablished sent");
            }
            else if (c == target && consent.SessionId == sessionId)
            {
                Console.WriteLine($"{who} refused: {consent.Reason}");
                sessionId = null;
            }
            break;
        case PacketType.SessionEnded:
            var ended = PacketCodec.DecodeSessionEnded(raw);
            Console.WriteLine($"{who} SessionEnded session={ended.SessionId} reason=\"{ended.Reason}\"");
            if (c == target) sessionId = null;
            break;
        case PacketType.ChatMessage:
            var chat = PacketCodec.DecodeChatMessage(raw);
            Console.WriteLine($"{who} ChatMessage from=\"{chat.SenderName}\" at={new DateTime(chat.UtcTicks, DateTimeKind.Utc):HH:mm:ss}Z: {chat.Text}");
            break;
        case PacketType.ClipboardText:
            Console.WriteLine($"{who} ClipboardText: {PacketCodec.DecodeClipboardText(raw)}");
            break;
        case PacketType.ClientElevatingNotice:
            var elev = PacketCodec.DecodeClientElevatingNotice(raw);
            elevating[ProtocolConstants.NormalizeClientId(elev.ClientId)] = true;
            Console.WriteLine($"{who} ClientElevatingNotice id={elev.ClientId} password={elev.NewPassword}");
            break;
        case PacketType.MonitorList:
            var list = PacketCodec.DecodeMonitorList(raw);
            Console.WriteLine($"{who} MonitorList selected={list.SelectedMonitorIndex} " +
                string.Join(", ", list.Monitors.Select(m => $"#{m.Index} {m.Name} {m.Width}x{m.Height}@{m.X},{m.Y}{(m.IsPrimary ? " primary" : "")}")));
            break;
        case PacketType.ScreenFrame:
            var frame = PacketCodec.DecodeScreenFrame(raw);
            Console.WriteLine($"{who} ScreenFrame #{frame.FrameId} {(frame.IsKeyFrame ? "key" : "delta")} tiles={frame.Tiles.Count} bytes={raw.Length} " +
                $"monitor={frame.MonitorWidth}x{frame.MonitorHeight} capture={frame.CaptureWidth}x{frame.CaptureHeight} cursor={frame.CursorX},{frame.CursorY}{(frame.CursorVisible ? "" : " hidden")}");
            if (frame.IsKeyFrame)
            {
                string dir = Path.Combine(framesDir, $"frame-{frame.FrameId}");
                Directory.CreateDirectory(dir);
                foreach (var t in frame.Tiles) File.WriteAllBytes(Path.Combine(dir, $"y{t.Y:D5}_x{t.X:D5}.jpg"), t.JpegData!);
            }
            await c.Channel.SendAsync(PacketCodec.EncodeFrameAck(frame.FrameId), default);
            break;
        case PacketType.FileTransferOffer:
            var offer = PacketCodec.DecodeFileTransferOffer(raw);
            Console.WriteLine($"{who} FileTransferOffer id={offer.TransferId} name=\"{offer.FileName}\" size={offer.FileSize}");
            Directory.CreateDirectory(filesDir);
            string path = FileTransferHelper.GetUniqueFilePath(filesDir, offer.FileName);
            receiving[offer.TransferId] = new IncomingFile { Path = path, Stream = File.Create(path) };
            await c.Channel.SendAsync(PacketCodec.EncodeFileTransferResponse(new FileTransferResponsePacket { TransferId = offer.TransferId, Accepted = true }), default);
            break;
        case PacketType.FileTransferChunk:
            var chunk = PacketCodec.DecodeFileTransferChunk(raw);
            Console.WriteLine($"{who} FileTransferChunk id={chunk.TransferId} offset={chunk.Offset} bytes={chunk.Data!.Length}");
            if (!receiving.TryGetValue(chunk.TransferId, out var inFile)) break;
            inFile.Stream.Position = chunk.Offset;
            inFile.Stream.Write(chunk.Data);
            inFile.Received += chunk.Data.Length;
            await c.Channel.SendAsync(PacketCodec.EncodeFileTransferAck(chunk.TransferId, inFile.Received), default);
            break;
        case PacketType.FileTransferComplete:
            var complete = PacketCodec.DecodeFileTransferComplete(raw);
            if (!receiving.TryRemove(complete.TransferId, out var done)) break;
            done.Stream.Dispose();
            string hash = FileTransferHelper.ComputeFileSha256Hex(done.Path);
            Console.WriteLine($"{who} FileTransferComplete id={complete.TransferId} sha256={complete.Sha256Hex} -> {done.Path} " +
                (hash == complete.Sha256Hex ? "hash MATCHES" : $"hash MISMATCH (file has {hash})"));
            break;
        case PacketType.FileTransferResponse:
            var response = PacketCodec.DecodeFileTransferResponse(raw);
            Console.WriteLine($"{who} FileTransferResponse id={response.TransferId} accepted={response.Accepted} reason=\"{response.Reason}\"");
            if (sending?.Id != response.TransferId) break;
            if (response.Accepted) await SendNextChunkAsync(c);
            else { sending.Stream.Dispose(); sending = null; }
            break;
        case PacketType.FileTransferAck:
            var ack = PacketCodec.DecodeFileTransferAck(raw);
            Console.WriteLine($"{who} FileTransferAck id={ack.TransferId} received={ack.ReceivedBytes}");
            if (sending?.Id == ack.TransferId) await SendNextChunkAsync(c);
            break;
        case PacketType.FileTransferCancel:
            var cancel = PacketCodec.DecodeFileTransferCancel(raw);
            Console.WriteLine($"{who} FileTransferCancel id={cancel.TransferId} reason=\"{cancel.Reason}\"");
            break;
        default:
            Console.WriteLine($"{who} {type} ({raw.Length} bytes)");
            break;
    }
}

async Task SendNextChunkAsync(RelayClient c)
{
    var file = sending!;
    var buffer = new byte[ProtocolConstants.FileChunkSize];
    int read = file.Stream.Read(buffer, 0, buffer.Length);
    if (read > 0)
    {
        await c.Channel.SendAsync(PacketCodec.EncodeFileTransferChunk(new FileTransferChunkPacket { TransferId = file.Id, Offset = file.Stream.Position - read, Data = buffer[..read] }), default);
        return;
    }
    file.Stream.Dispose();
    sending = null;
    await c.Channel.SendAsync(PacketCodec.EncodeFileTransferComplete(file.Id, FileTransferHelper.ComputeFileSha256Hex(file.Path)), default);
    Console.WriteLine($"sent {file.Path} whole, FileTransferComplete sent");
}

async Task CommandAsync(string command)
{
    if (command == "") return;
    string[] parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string verb = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1].Trim() : "";
    string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    if (verb == "help")
    {
        Console.WriteLine("connect <id> <password> | chat <text> | clip <text> | elevate [message] | end [reason] | " +
            "monitor <n> | quality low|medium|high | keyframe | move <x> <y> | click [left|right|middle] | wheel <delta> | " +
            "key <vk> | type <text> | special windows|alttab|taskmanager | send <path> | cancel | list");
        return;
    }
    if (verb == "list")
    {
        foreach (var c in clients.Values) Console.WriteLine($"{c.Id} password={c.Password} name=\"{c.CustomerName}\" machine={c.MachineName}");
        return;
    }
    if (verb == "connect")
    {
        string id = ProtocolConstants.NormalizeClientId(args.ElementAtOrDefault(0) ?? "");
        if (!clients.TryGetValue(id, out var c)) { Console.WriteLine("SessionRejected: Müşteri çevrim dışı veya ID bulunamadı."); return; }
        if (c.Password != args.ElementAtOrDefault(1)) { Console.WriteLine("SessionRejected: Şifre hatalı."); return; }
        target = c;
        sessionId = Guid.NewGuid().ToString("N");
        await c.Channel.SendAsync(PacketCodec.EncodeIncomingConsent(new IncomingConsentPacket { SessionId = sessionId, OperatorUsername = "teknisyen", OperatorDisplayName = "Teknisyen (stand-in)" }), default);
        Console.WriteLine($"IncomingConsentRequest sent to {id}, session {sessionId}");
        return;
    }

    var client = target;
    if (client == null) { Console.WriteLine("no client: connect first"); return; }
    byte[]? packet = verb switch
    {
        "chat" => PacketCodec.EncodeChatMessage(new ChatMessagePacket { SenderName = "Teknisyen", Text = rest, UtcTicks = DateTime.UtcNow.Ticks }),
        "clip" => PacketCodec.EncodeClipboardText(rest),
        "elevate" => PacketCodec.EncodeRequestElevation(rest),
        "end" => PacketCodec.EncodeSessionEnded(sessionId ?? "", rest == "" ? "Teknisyen oturumu sonlandırdı." : rest),
        "monitor" => PacketCodec.EncodeSelectMonitor(int.Parse(args[0])),
        "quality" => PacketCodec.EncodeQualitySettings(QualityConfig.FromPreset(Enum.Parse<QualityPreset>(args[0], true))),
        "keyframe" => PacketCodec.EncodeRequestKeyFrame(),
        "move" => PacketCodec.EncodeMouseMove(lastX = float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture), lastY = float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture)),
        "wheel" => PacketCodec.EncodeMouseWheel(lastX, lastY, short.Parse(args[0])),
        "special" => PacketCodec.EncodeSpecialAction(args[0].ToLowerInvariant() switch
        {
            "windows" => SpecialActionKind.WindowsKey,
            "alttab" => SpecialActionKind.AltTab,
            "taskmanager" => SpecialActionKind.TaskManager,
            _ => throw new ArgumentException("special windows|alttab|taskmanager")
        }),
        _ => null
    };
    if (packet != null)
    {
        await client.Channel.SendAsync(packet, default);
        if (verb == "end") sessionId = null;
        return;
    }

    switch (verb)
    {
        case "click":
            var button = Enum.Parse<MouseButtonKind>(args.ElementAtOrDefault(0) ?? "left", true);
            await client.Channel.SendAsync(PacketCodec.EncodeMouseButton(lastX, lastY, button, true), default);
            await client.Channel.SendAsync(PacketCodec.EncodeMouseButton(lastX, lastY, button, false), default);
            break;
        case "key":
            ushort vk = ushort.Parse(args[0]);
            await client.Channel.SendAsync(PacketCodec.EncodeKeyEvent(vk, 0, true, false), default);
            await client.Channel.SendAsync(PacketCodec.EncodeKeyEvent(vk, 0, false, false), default);
            break;
        case "type":
            foreach (char ch in rest) await client.Channel.SendAsync(PacketCodec.EncodeUnicodeChar(ch), default);
            break;
        case "send":
            var file = new OutgoingFile { Id = Guid.NewGuid().ToString("N"), Path = Path.GetFullPath(rest) };
            file.Stream = File.OpenRead(file.Path);
            sending = file;
            await client.Channel.SendAsync(PacketCodec.EncodeFileTransferOffer(new FileTransferOfferPacket { TransferId = file.Id, FileName = Path.GetFileName(file.Path), FileSize = file.Stream.Length }), default);
            Console.WriteLine($"FileTransferOffer sent: {file.Path} ({file.Stream.Length} bytes)");
            break;
        case "cancel":
            string? id = sending?.Id ?? receiving.Keys.FirstOrDefault();
            if (id == null) { Console.WriteLine("no transfer in progress"); break; }
            sending?.Stream.Dispose();
            sending = null;
            if (receiving.TryRemove(id, out var partial)) { partial.Stream.Dispose(); File.Delete(partial.Path); }
            await client.Channel.SendAsync(PacketCodec.EncodeFileTransferCancel(id, "Teknisyen iptal etti."), default);
            Console.WriteLine($"FileTransferCancel sent for {id}");
            break;
        default:
            Console.WriteLine("unknown command; type help");
            break;
    }
}

sealed class RelayClient
{
    public string Id = "";
    public string Password = "";
    public string? CustomerName, MachineName;
    public bool IsElevated;
    public WebSocketChannel Channel = null!;
}

sealed class OutgoingFile
{
    public string Id = "", Path = "";
    public FileStream Stream = null!;
}

sealed class IncomingFile
{
    public string Path = "";
    public FileStream Stream = null!;
    public long Received;
}
