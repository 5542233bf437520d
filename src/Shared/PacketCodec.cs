/*
 * Turns each protocol message into a byte array and back: the first byte holds the PacketType
 * value and the rest is a payload written by BinaryWriter and read by BinaryReader. Each EncodeX
 * goes through Build, or through the same type-byte-first layout in EncodeScreenFrame. Each
 * DecodeX goes through Read, which checks the type byte before parsing. A receiver can call
 * PeekType first to choose the matching decoder. Strings are length-prefixed UTF-8, so the writer
 * and reader of a packet must list the same fields in the same order with the same sizes. Decoders
 * for lists and byte blocks reject counts or lengths outside fixed limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorviNex.Shared
{
    // Protokol paket kodlama/çözme yardımcısı.
    // Her paketin ilk byte'ı PacketType; geri kalanı tipe özel payload.
    public static class PacketCodec
    {
        /// <summary>
        /// Every writer and reader here uses this encoding, so string bytes written on one side
        /// decode the same way on the other. It keeps no per-call state, so one static instance
        /// serves all calls.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Returns the first byte cast to PacketType without checking that the value is a defined
        /// member, so an unknown byte comes back as a bare number. The payload is not parsed.
        /// </summary>
        public static PacketType PeekType(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
                throw new InvalidDataException("Boş paket.");
            return (PacketType)raw[0];
        }

        /// <summary>
        /// Writes the type byte, then lets writeAction append the payload. A null writeAction gives
        /// a one-byte packet, as EncodeRequestKeyFrame uses. The stream starts with 256 bytes of
        /// capacity and grows as needed.
        /// </summary>
        private static byte[] Build(PacketType type, Action<BinaryWriter> writeAction)
        {
            using (MemoryStream ms = new MemoryStream(256))
            using (BinaryWriter w = new BinaryWriter(ms, Utf8NoBom, leaveOpen: true))
            {
                w.Write((byte)type);
                writeAction?.Invoke(w);
                // Flush pushes anything the writer still holds into the MemoryStream before
                // ToArray copies it. ToArray returns only the bytes written, not the 256-byte
                // capacity.
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Rejects a packet whose first byte differs from expectedType, then parses the rest with
        /// readAction. If the payload is shorter than readAction needs, the reader throws
        /// EndOfStreamException. Bytes left over after readAction returns are not checked.
        /// </summary>
        private static T Read<T>(byte[] raw, PacketType expectedType, Func<BinaryReader, T> readAction)
        {
            if (raw == null || raw.Length == 0)
                throw new InvalidDataException("Boş paket.");
            if (raw[0] != (byte)expectedType)
                throw new InvalidDataException($"Beklenen paket tipi {expectedType}, gelen: {(PacketType)raw[0]}");

            // The view starts at offset 1 and is read-only, so readAction sees only the payload
            // and never the type byte. For a one-byte packet it is an empty stream.
            using (MemoryStream ms = new MemoryStream(raw, 1, raw.Length - 1, writable: false))
            using (BinaryReader r = new BinaryReader(ms, Utf8NoBom, leaveOpen: true))
            {
                return readAction(r);
            }
        }

        /// <summary>
        /// Null is written as an empty string, so decoders return "" rather than null for such
        /// fields. BinaryWriter first writes the UTF-8 byte count as a 7-bit encoded prefix, one
        /// byte for up to 127 bytes, then the bytes.
        /// </summary>
        private static void WriteStr(BinaryWriter w, string value)
        {
            w.Write(value ?? string.Empty);
        }

        // ---------------------------------------------------------------
        //  Heartbeat
        // ---------------------------------------------------------------
        public static byte[] EncodePing(long timestampTicks) =>
            Build(PacketType.Ping, w => w.Write(timestampTicks));

        /// <summary>
        /// Ping and Pong each carry one Int64 tick value, so each packet is 9 bytes: the type byte
        /// plus 8.
        /// </summary>
        public static long DecodePing(byte[] raw) =>
            Read(raw, PacketType.Ping, r => r.ReadInt64());

        public static byte[] EncodePong(long timestampTicks) =>
            Build(PacketType.Pong, w => w.Write(timestampTicks));

        public static long DecodePong(byte[] raw) =>
            Read(raw, PacketType.Pong, r => r.ReadInt64());

        // ---------------------------------------------------------------
        //  Client.Register
        // ---------------------------------------------------------------
        public static byte[] EncodeClientRegister(ClientRegisterPacket p) =>
            Build(PacketType.ClientRegister, w =>
            {
                // The order here must match DecodeClientRegister exactly: five strings, then
                // IsElevated as one byte.
                WriteStr(w, p.PreferredId);
                WriteStr(w, p.Password);
                WriteStr(w, p.CustomerName);
                WriteStr(w, p.MachineName);
                WriteStr(w, p.OsVersion);
                w.Write(p.IsElevated);
            });

        /// <summary>
        /// Object initializer members are assigned in the order written, so the reads consume the
        /// stream in the same order the encoder wrote the fields.
        /// </summary>
        public static ClientRegisterPacket DecodeClientRegister(byte[] raw) =>
            Read(raw, PacketType.ClientRegister, r => new ClientRegisterPacket
            {
                PreferredId = r.ReadString(),
                Password = r.ReadString(),
                CustomerName = r.ReadString(),
                MachineName = r.ReadString(),
                OsVersion = r.ReadString(),
                IsElevated = r.ReadBoolean()
            });

        // ---------------------------------------------------------------
        //  Client.Registered
        // ---------------------------------------------------------------
        public static byte[] EncodeClientRegistered(string assignedId, string serverVersion) =>
            Build(PacketType.ClientRegistered, w =>
            {
                WriteStr(w, assignedId);
                WriteStr(w, serverVersion);
            });

        public static ClientRegisteredPacket DecodeClientRegistered(byte[] raw) =>
            Read(raw, PacketType.ClientRegistered, r => new ClientRegisteredPacket
            {
                AssignedId = r.ReadString(),
                ServerVersion = r.ReadString()
            });

        // ---------------------------------------------------------------
        //  Client.UpdateInfo
        // ---------------------------------------------------------------
        public static byte[] EncodeClientUpdateInfo(ClientUpdateInfoPacket p) =>
            Build(PacketType.ClientUpdateInfo, w =>
            {
                // Carries only three of the register fields, without PreferredId, MachineName or
                // OsVersion, in the order Password, CustomerName, then the flag.
                WriteStr(w, p.Password);
                WriteStr(w, p.CustomerName);
                w.Write(p.IsElevated);
            });

        public static ClientUpdateInfoPacket DecodeClientUpdateInfo(byte[] raw) =>
            Read(raw, PacketType.ClientUpdateInfo, r => new ClientUpdateInfoPacket
            {
                Password = r.ReadString(),
                CustomerName = r.ReadString(),
                IsElevated = r.ReadBoolean()
            });

        // ---------------------------------------------------------------
        //  Error
        // ---------------------------------------------------------------
        public static byte[] EncodeErrorNotice(string code, string message) =>
            Build(PacketType.ErrorNotice, w =>
            {
                WriteStr(w, code);
                WriteStr(w, message);
            });

        /// <summary>
        /// Tuple elements are evaluated left to right, so the first ReadString fills Code and the
        /// second fills Message, matching the encoder.
        /// </summary>
        public static (string Code, string Message) DecodeErrorNotice(byte[] raw) =>
            Read(raw, PacketType.ErrorNotice, r => (r.ReadString(), r.ReadString()));

        // ---------------------------------------------------------------
        //  Bağlantı / onay akışı
        // ---------------------------------------------------------------
        public static byte[] EncodeConnectRequest(string targetClientId, string password) =>
            Build(PacketType.ConnectRequest, w =>
            {
                WriteStr(w, targetClientId);
                WriteStr(w, password);
            });

        public static ConnectRequestPacket DecodeConnectRequest(byte[] raw) =>
            Read(raw, PacketType.ConnectRequest, r => new ConnectRequestPacket
            {
                TargetClientId = r.ReadString(),
                Password = r.ReadString()
            });

        /// <summary>
        /// The method is named IncomingConsent but writes the type
        /// PacketType.IncomingConsentRequest, which is also the type the decoder checks for.
        /// </summary>
        public static byte[] EncodeIncomingConsent(IncomingConsentPacket p) =>
            Build(PacketType.IncomingConsentRequest, w =>
            {
                WriteStr(w, p.SessionId);
                WriteStr(w, p.OperatorUsername);
                WriteStr(w, p.OperatorDisplayName);
            });

        public static IncomingConsentPacket DecodeIncomingConsent(byte[] raw) =>
            Read(raw, PacketType.IncomingConsentRequest, r => new IncomingConsentPacket
            {
                SessionId = r.ReadString(),
                OperatorUsername = r.ReadString(),
                OperatorDisplayName = r.ReadString()
            });

        public static byte[] EncodeConsentResponse(ConsentResponsePacket p) =>
            Build(PacketType.ConsentResponse, w =>
            {
                WriteStr(w, p.SessionId);
                // The boolean sits between two strings, so changing the order on one side only
                // would shift every later read.
                w.Write(p.Accepted);
                WriteStr(w, p.Reason);
            });

        public static ConsentResponsePacket DecodeConsentResponse(byte[] raw) =>
            Read(raw, PacketType.ConsentResponse, r => new ConsentResponsePacket
            {
                SessionId = r.ReadString(),
                Accepted = r.ReadBoolean(),
                Reason = r.ReadString()
            });

        public static byte[] EncodeSessionEstablished(SessionEstablishedPacket p) =>
            Build(PacketType.SessionEstablished, w =>
            {
                WriteStr(w, p.SessionId);
                WriteStr(w, p.ClientId);
                WriteStr(w, p.CustomerName);
                WriteStr(w, p.MachineName);
                WriteStr(w, p.OperatorDisplayName);
                w.Write(p.IsClientElevated);
            });

        public static SessionEstablishedPacket DecodeSessionEstablished(byte[] raw) =>
            Read(raw, PacketType.SessionEstablished, r => new SessionEstablishedPacket
            {
                SessionId = r.ReadString(),
                ClientId = r.ReadString(),
                CustomerName = r.ReadString(),
                MachineName = r.ReadString(),
                OperatorDisplayName = r.ReadString(),
                IsClientElevated = r.ReadBoolean()
            });

        public static byte[] EncodeSessionRejected(string reason) =>
            Build(PacketType.SessionRejected, w => WriteStr(w, reason));

        /// <summary>
        /// The reason is the whole payload, a single length-prefixed string.
        /// </summary>
        public static string DecodeSessionRejected(byte[] raw) =>
            Read(raw, PacketType.SessionRejected, r => r.ReadString());

        public static byte[] EncodeSessionEnded(string sessionId, string reason) =>
            Build(PacketType.SessionEnded, w =>
            {
                WriteStr(w, sessionId);
                WriteStr(w, reason);
            });

        /// <summary>
        /// As with DecodeErrorNotice, left-to-right tuple evaluation puts the first string in
        /// SessionId and the second in Reason.
        /// </summary>
        public static (string SessionId, string Reason) DecodeSessionEnded(byte[] raw) =>
            Read(raw, PacketType.SessionEnded, r => (r.ReadString(), r.ReadString()));

        // ---------------------------------------------------------------
        //  Elevation
        // ---------------------------------------------------------------
        public static byte[] EncodeRequestElevation(string message) =>
            Build(PacketType.RequestElevation, w => WriteStr(w, message));

        public static string DecodeRequestElevation(byte[] raw) =>
            Read(raw, PacketType.RequestElevation, r => r.ReadString());

        public static byte[] EncodeClientElevatingNotice(string clientId, string newPassword) =>
            Build(PacketType.ClientElevatingNotice, w =>
            {
                WriteStr(w, clientId);
                WriteStr(w, newPassword);
            });

        /// <summary>
        /// Two strings in encoder order: the client id first, then the new password.
        /// </summary>
        public static (string ClientId, string NewPassword) DecodeClientElevatingNotice(byte[] raw) =>
            Read(raw, PacketType.ClientElevatingNotice, r => (r.ReadString(), r.ReadString()));

        // ---------------------------------------------------------------
        //  Monitör / Kalite yardımcıları
        // ---------------------------------------------------------------
        public static byte[] EncodeMonitorList(MonitorListPacket p) =>
            Build(PacketType.MonitorList, w =>
            {
                // The selected index comes first, then an Int32 count, then for each monitor its
                // Index, a Name string, four geometry values that the decoder reads as Int32, and
                // the IsPrimary byte. A null Monitors list is sent as count 0.
                w.Write(p.SelectedMonitorIndex);
                int count = p.Monitors?.Count ?? 0;
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    MonitorInfo m = p.Monitors[i];
                    w.Write(m.Index);
                    WriteStr(w, m.Name);
                    w.Write(m.X);
                    w.Write(m.Y);
                    w.Write(m.Width);
                    w.Write(m.Height);
                    w.Write(m.IsPrimary);
                }
            });

        public static MonitorListPacket DecodeMonitorList(byte[] raw) =>
            Read(raw, PacketType.MonitorList, r =>
            {
                MonitorListPacket p = new MonitorListPacket { SelectedMonitorIndex = r.ReadInt32() };
                int count = r.ReadInt32();
                // A count below 0 or above 32 is rejected before any monitor is read, so a corrupt
                // count cannot drive a long loop. A count of 0 gives an empty list.
                if (count < 0 || count > 32)
                    throw new InvalidDataException("Geçersiz monitör sayısı: " + count);
                for (int i = 0; i < count; i++)
                {
                    p.Monitors.Add(new MonitorInfo
                    {
                        Index = r.ReadInt32(),
                        Name = r.ReadString(),
                        X = r.ReadInt32(),
                        Y = r.ReadInt32(),
                        Width = r.ReadInt32(),
                        Height = r.ReadInt32(),
                        IsPrimary = r.ReadBoolean()
                    });
                }
                return p;
            });

        public static byte[] EncodeSelectMonitor(int monitorIndex) =>
            Build(PacketType.SelectMonitor, w => w.Write(monitorIndex));

        public static int DecodeSelectMonitor(byte[] raw) =>
            Read(raw, PacketType.SelectMonitor, r => r.ReadInt32());

        public static byte[] EncodeQualitySettings(QualityConfig cfg) =>
            Build(PacketType.QualitySettings, w =>
            {
                // The decoder reads each of these four values as a single byte, so each must also
                // take exactly one byte here for the stream to line up.
                w.Write((byte)cfg.Preset);
                w.Write(cfg.MaxFps);
                w.Write(cfg.JpegQuality);
                w.Write(cfg.ScalePercent);
            });

        /// <summary>
        /// Preset is cast from the byte without checking that it is a defined QualityPreset value.
        /// </summary>
        public static QualityConfig DecodeQualitySettings(byte[] raw) =>
            Read(raw, PacketType.QualitySettings, r => new QualityConfig
            {
                Preset = (QualityPreset)r.ReadByte(),
                MaxFps = r.ReadByte(),
                JpegQuality = r.ReadByte(),
                ScalePercent = r.ReadByte()
            });

        /// <summary>
        /// A request with no payload: the packet is just the type byte.
        /// </summary>
        public static byte[] EncodeRequestKeyFrame() =>
            Build(PacketType.RequestKeyFrame, null);

        // ---------------------------------------------------------------
        //  Ekran karesi: tile-based protokol
        // ---------------------------------------------------------------
        // Bir karenin tüm tile'ları tek pakette gönderilir.
        public static byte[] EncodeScreenFrame(ScreenFramePacket frame)
        {
            // Toplam boyutu kaba olarak tahmin edip MemoryStream'e uygun yer ver.
            int estimated = 64;
            // The capacity guess is 64 bytes for the header plus, per tile, 12 bytes for four
            // 2-byte dimensions and a 4-byte length, plus the JPEG bytes. For two tiles of 1,000
            // and 500 bytes that is 64 + 1,012 + 512 = 1,588. The stream still grows if the guess
            // is short.
            if (frame.Tiles != null)
            {
                for (int i = 0; i < frame.Tiles.Count; i++)
                {
                    estimated += 12 + (frame.Tiles[i].JpegData?.Length ?? 0);
                }
            }

            using (MemoryStream ms = new MemoryStream(estimated))
            using (BinaryWriter w = new BinaryWriter(ms, Utf8NoBom, leaveOpen: true))
            {
                // Writes the type byte directly instead of calling Build, so the estimated
                // capacity can be used. DecodeScreenFrame still goes through Read, which expects
                // this first byte.
                w.Write((byte)PacketType.ScreenFrame);
                w.Write(frame.FrameId);
                w.Write(frame.MonitorWidth);
                w.Write(frame.MonitorHeight);
                w.Write(frame.CaptureWidth);
                w.Write(frame.CaptureHeight);
                w.Write(frame.IsKeyFrame);
                w.Write(frame.CursorX);
                w.Write(frame.CursorY);
                w.Write(frame.CursorVisible);

                // The tile count goes on the wire as a 2-byte value, and the decoder reads it with
                // ReadUInt16 before any tile.
                ushort tileCount = (ushort)(frame.Tiles?.Count ?? 0);
                w.Write(tileCount);
                for (int i = 0; i < tileCount; i++)
                {
                    ScreenTile t = frame.Tiles[i];
                    w.Write(t.X);
                    w.Write(t.Y);
                    w.Write(t.Width);
                    w.Write(t.Height);
                    // A null JpegData is written as length 0 with no bytes after it, and decodes
                    // to an empty array.
                    int len = t.JpegData?.Length ?? 0;
                    w.Write(len);
                    if (len > 0)
                    {
                        w.Write(t.JpegData, 0, len);
                    }
                }

                w.Flush();
                return ms.ToArray();
            }
        }

        public static ScreenFramePacket DecodeScreenFrame(byte[] raw) =>
            Read(raw, PacketType.ScreenFrame, r =>
            {
                // Header fields are read in the encoder's order: frame id, four sizes, the
                // key-frame flag, the cursor position, then the cursor-visible flag.
                ScreenFramePacket p = new ScreenFramePacket
                {
                    FrameId = r.ReadInt32(),
                    MonitorWidth = r.ReadInt32(),
                    MonitorHeight = r.ReadInt32(),
                    CaptureWidth = r.ReadInt32(),
                    CaptureHeight = r.ReadInt32(),
                    IsKeyFrame = r.ReadBoolean(),
                    CursorX = r.ReadInt32(),
                    CursorY = r.ReadInt32(),
                    CursorVisible = r.ReadBoolean()
                };

                ushort tileCount = r.ReadUInt16();
                // The list is pre-sized from the count, which is at most 65,535 because it is read
                // as a UInt16.
                p.Tiles = new List<ScreenTile>(tileCount);
                for (int i = 0; i < tileCount; i++)
                {
                    // Each tile's X, Y, Width and Height are read as 2-byte unsigned values, so
                    // they range from 0 to 65,535.
                    ushort tx = r.ReadUInt16();
                    ushort ty = r.ReadUInt16();
                    ushort tw = r.ReadUInt16();
                    ushort th = r.ReadUInt16();
                    int len = r.ReadInt32();
                    // MaxPacketSizeBytes (16,777,216 bytes) is also the per-tile limit. A negative
                    // or larger length is treated as corrupt data.
                    if (len < 0 || len > ProtocolConstants.MaxPacketSizeBytes)
                        throw new InvalidDataException("Geçersiz tile boyutu: " + len);
                    // A zero length gives an empty array rather than null, so JpegData from this
                    // decoder is never null.
                    byte[] jpeg = len > 0 ? r.ReadBytes(len) : new byte[0];

                    p.Tiles.Add(new ScreenTile { X = tx, Y = ty, Width = tw, Height = th, JpegData = jpeg });
                }
                return p;
            });

        /// <summary>
        /// Carries one Int32 frame id, making a 5-byte packet.
        /// </summary>
        public static byte[] EncodeFrameAck(int frameId) =>
            Build(PacketType.FrameAck, w => w.Write(frameId));

        public static int DecodeFrameAck(byte[] raw) =>
            Read(raw, PacketType.FrameAck, r => r.ReadInt32());

        // ---------------------------------------------------------------
        //  Giriş olayları
        // ---------------------------------------------------------------
        public static byte[] EncodeMouseMove(float normX, float normY) =>
            Build(PacketType.MouseMove, w => { w.Write(normX); w.Write(normY); });

        /// <summary>
        /// The packet is 9 bytes: the type byte plus two 4-byte floats for the normalized position.
        /// </summary>
        public static MouseMovePacket DecodeMouseMove(byte[] raw) =>
            Read(raw, PacketType.MouseMove, r => new MouseMovePacket { NormX = r.ReadSingle(), NormY = r.ReadSingle() });

        public static byte[] EncodeMouseButton(float normX, float normY, MouseButtonKind button, bool isDown) =>
            Build(PacketType.MouseButton, w =>
            {
                w.Write(normX);
                w.Write(normY);
                // The button travels as one byte, and the decoder casts it back to MouseButtonKind
                // without checking that the value is defined.
                w.Write((byte)button);
                w.Write(isDown);
            });

        public static MouseButtonPacket DecodeMouseButton(byte[] raw) =>
            Read(raw, PacketType.MouseButton, r => new MouseButtonPacket
            {
                NormX = r.ReadSingle(),
                NormY = r.ReadSingle(),
                Button = (MouseButtonKind)r.ReadByte(),
                IsDown = r.ReadBoolean()
            });

        /// <summary>
        /// Delta is a signed 2-byte value, and isHorizontal defaults to false, so vertical-wheel
        /// callers can leave it out. The packet is 12 bytes: 1 + 4 + 4 + 2 + 1.
        /// </summary>
        public static byte[] EncodeMouseWheel(float normX, float normY, short delta, bool isHorizontal = false) =>
            Build(PacketType.MouseWheel, w =>
            {
                w.Write(normX);
                w.Write(normY);
                w.Write(delta);
                w.Write(isHorizontal);
            });

        public static MouseWheelPacket DecodeMouseWheel(byte[] raw) =>
            Read(raw, PacketType.MouseWheel, r => new MouseWheelPacket
            {
                NormX = r.ReadSingle(),
                NormY = r.ReadSingle(),
                Delta = r.ReadInt16(),
                IsHorizontal = r.ReadBoolean()
            });

        /// <summary>
        /// The packet is 7 bytes: two UInt16 codes and two flag bytes, read back in the same order.
        /// </summary>
        public static byte[] EncodeKeyEvent(ushort virtualKey, ushort scanCode, bool isDown, bool isExtended) =>
            Build(PacketType.KeyEvent, w =>
            {
                w.Write(virtualKey);
                w.Write(scanCode);
                w.Write(isDown);
                w.Write(isExtended);
            });

        public static KeyEventPacket DecodeKeyEvent(byte[] raw) =>
            Read(raw, PacketType.KeyEvent, r => new KeyEventPacket
            {
                VirtualKey = r.ReadUInt16(),
                ScanCode = r.ReadUInt16(),
                IsDown = r.ReadBoolean(),
                IsExtended = r.ReadBoolean()
            });

        /// <summary>
        /// Sends one UTF-16 code unit as a UInt16, so a character outside the Basic Multilingual
        /// Plane needs two packets, one per surrogate.
        /// </summary>
        public static byte[] EncodeUnicodeChar(char ch) =>
            Build(PacketType.UnicodeChar, w => w.Write((ushort)ch));

        public static char DecodeUnicodeChar(byte[] raw) =>
            Read(raw, PacketType.UnicodeChar, r => (char)r.ReadUInt16());

        public static byte[] EncodeSpecialAction(SpecialActionKind action) =>
            Build(PacketType.SpecialAction, w => w.Write((byte)action));

        /// <summary>
        /// The action is one byte cast back to SpecialActionKind without checking that the value is
        /// defined.
        /// </summary>
        public static SpecialActionKind DecodeSpecialAction(byte[] raw) =>
            Read(raw, PacketType.SpecialAction, r => (SpecialActionKind)r.ReadByte());

        // ---------------------------------------------------------------
        //  Pano
        // ---------------------------------------------------------------
        // En fazla 256K karakter gönderilir; daha uzun metin kesilir.
        public static byte[] EncodeClipboardText(string text)
        {
            // Null text is sent as an empty string.
            string safe = text ?? string.Empty;
            // MaxClipboardLength is 262,144 UTF-16 chars. Each encodes to at most 3 UTF-8 bytes, so
            // the string body stays at or below 786,432 bytes.
            if (safe.Length > ProtocolConstants.MaxClipboardLength)
            {
                // For a 300,000-character string, only the first 262,144 characters are sent, and
                // the caller is not told about the rest.
                safe = safe.Substring(0, ProtocolConstants.MaxClipboardLength);
            }

            // The lambda captures the already-shortened string, so Build writes at most
            // MaxClipboardLength characters.
            return Build(PacketType.ClipboardText, w => WriteStr(w, safe));
        }

        /// <summary>
        /// The decoder sets no length limit of its own and returns whatever string the payload
        /// holds.
        /// </summary>
        public static string DecodeClipboardText(byte[] raw) =>
            Read(raw, PacketType.ClipboardText, r => r.ReadString());

        // ---------------------------------------------------------------
        //  Sohbet
        // ---------------------------------------------------------------
        public static byte[] EncodeChatMessage(ChatMessagePacket p) =>
            Build(PacketType.ChatMessage, w =>
            {
                WriteStr(w, p.SenderName);
                WriteStr(w, p.Text);
                // UtcTicks follows the two strings as an 8-byte value.
                w.Write(p.UtcTicks);
            });

        public static ChatMessagePacket DecodeChatMessage(byte[] raw) =>
            Read(raw, PacketType.ChatMessage, r => new ChatMessagePacket
            {
                SenderName = r.ReadString(),
                Text = r.ReadString(),
                UtcTicks = r.ReadInt64()
            });

        // ---------------------------------------------------------------
        //  Dosya transferi
        // ---------------------------------------------------------------
        public static byte[] EncodeFileTransferOffer(FileTransferOfferPacket p) =>
            Build(PacketType.FileTransferOffer, w =>
            {
                WriteStr(w, p.TransferId);
                WriteStr(w, p.FileName);
                // FileSize is an Int64 written after the id and the name. The decoder returns
                // FileName unchanged, including any path separators it contains.
                w.Write(p.FileSize);
            });

        public static FileTransferOfferPacket DecodeFileTransferOffer(byte[] raw) =>
            Read(raw, PacketType.FileTransferOffer, r => new FileTransferOfferPacket
            {
                TransferId = r.ReadString(),
                FileName = r.ReadString(),
                FileSize = r.ReadInt64()
            });

        public static byte[] EncodeFileTransferResponse(FileTransferResponsePacket p) =>
            Build(PacketType.FileTransferResponse, w =>
            {
                WriteStr(w, p.TransferId);
                w.Write(p.Accepted);
                WriteStr(w, p.Reason);
            });

        public static FileTransferResponsePacket DecodeFileTransferResponse(byte[] raw) =>
            Read(raw, PacketType.FileTransferResponse, r => new FileTransferResponsePacket
            {
                TransferId = r.ReadString(),
                Accepted = r.ReadBoolean(),
                Reason = r.ReadString()
            });

        /// <summary>
        /// The chunk layout is the transfer id, an 8-byte Offset, an Int32 length, then the data
        /// bytes. A null Data is written as length 0.
        /// </summary>
        public static byte[] EncodeFileTransferChunk(FileTransferChunkPacket p) =>
            Build(PacketType.FileTransferChunk, w =>
            {
                WriteStr(w, p.TransferId);
                w.Write(p.Offset);
                int len = p.Data?.Length ?? 0;
                w.Write(len);
                if (len > 0) w.Write(p.Data, 0, len);
            });

        public static FileTransferChunkPacket DecodeFileTransferChunk(byte[] raw) =>
            Read(raw, PacketType.FileTransferChunk, r =>
            {
                string transferId = r.ReadString();
                long offset = r.ReadInt64();
                int len = r.ReadInt32();
                // 256 KB üzerindeki parçaları kabul etmiyoruz.
                if (len < 0 || len > 256 * 1024) throw new InvalidDataException("Geçersiz dosya parçası boyutu: " + len);
                // A zero-length chunk decodes to an empty array. Any length from 1 to 262,144
                // bytes is read in full from the payload.
                byte[] data = len > 0 ? r.ReadBytes(len) : new byte[0];
                return new FileTransferChunkPacket { TransferId = transferId, Offset = offset, Data = data };
            });

        public static byte[] EncodeFileTransferAck(string transferId, long receivedBytes) =>
            Build(PacketType.FileTransferAck, w =>
            {
                WriteStr(w, transferId);
                // receivedBytes is written as an Int64, so byte counts above the Int32 range fit.
                w.Write(receivedBytes);
            });

        public static FileTransferAckPacket DecodeFileTransferAck(byte[] raw) =>
            Read(raw, PacketType.FileTransferAck, r => new FileTransferAckPacket
            {
                TransferId = r.ReadString(),
                ReceivedBytes = r.ReadInt64()
            });

        public static byte[] EncodeFileTransferComplete(string transferId, string sha256Hex) =>
            Build(PacketType.FileTransferComplete, w =>
            {
                WriteStr(w, transferId);
                // The hash travels as text. ComputeFileSha256Hex in FileTransferHelper produces 64
                // lowercase hex characters for a SHA-256 value.
                WriteStr(w, sha256Hex);
            });

        public static FileTransferCompletePacket DecodeFileTransferComplete(byte[] raw) =>
            Read(raw, PacketType.FileTransferComplete, r => new FileTransferCompletePacket
            {
                TransferId = r.ReadString(),
                Sha256Hex = r.ReadString()
            });

        public static byte[] EncodeFileTransferCancel(string transferId, string reason) =>
            Build(PacketType.FileTransferCancel, w =>
            {
                WriteStr(w, transferId);
                WriteStr(w, reason);
            });

        /// <summary>
        /// Two strings in encoder order: the transfer id first, then the reason.
        /// </summary>
        public static FileTransferCancelPacket DecodeFileTransferCancel(byte[] raw) =>
            Read(raw, PacketType.FileTransferCancel, r => new FileTransferCancelPacket
            {
                TransferId = r.ReadString(),
                Reason = r.ReadString()
            });
    }
}
