/*
 * Gathers protocol constants and helpers, plus the plain data classes carried as packet payloads.
 * The helpers do three jobs. They turn user-typed text into 9-digit client IDs and format them.
 * They draw uniform cryptographic random numbers for new IDs and 4-digit passwords. They normalize
 * server URLs so that the WebSocket and HTTP forms of one address can be derived from each other.
 * The payload classes hold only settable properties; QualityConfig's preset table is their only
 * logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace LorviNex.Shared
{
    public static class ProtocolConstants
    {
        public const string AppName = "LorviNex";
        public const string AppVersion = "1.0.0";
        public const string DefaultServerUrl = "ws://localhost:5190";
        public const string ProductionExampleUrl = "wss://support.example";

        /// <summary>
        /// Upper bound on one received WebSocket message; WebSocketChannel.ReceivePacketAsync
        /// throws once an assembled message would exceed it.
        /// </summary>
        public const int MaxPacketSizeBytes = 16 * 1024 * 1024; // 16 MB max per packet
        public const int FileChunkSize = 65536; // 64 KB chunks
        public const long MaxFileSizeBytes = 100 * 1024 * 1024; // 100 MB limit per file
        public const int MaxClipboardLength = 256 * 1024; // 256 KB max clipboard text

        public const int ConsentTimeoutSeconds = 45;
        public const int KeepAliveIntervalSeconds = 15;
        public const int MaxUnackedFrames = 2;

        /// <summary>
        /// Giriş derlemesindeki LorviNexDefaultServerUrl metadata değerini normalize ederek döndürür; yoksa DefaultServerUrl.
        /// </summary>
        public static string GetEmbeddedDefaultServerUrl()
        {
            // The entry assembly can be null in some hosts, so this assembly is searched instead.
            // The first case-insensitive key match with a non-blank value wins, and any reflection
            // failure falls back to DefaultServerUrl.
            try
            {
                foreach (var meta in (Assembly.GetEntryAssembly() ?? typeof(ProtocolConstants).Assembly)
                    .GetCustomAttributes<AssemblyMetadataAttribute>())
                {
                    if (string.Equals(meta.Key, "LorviNexDefaultServerUrl", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(meta.Value))
                        return NormalizeServerUrl(meta.Value!);
                }
            }
            catch { /* yoksay */ }

            return DefaultServerUrl;
        }

        // URL Normalization and ID Helpers
        public static string NormalizeClientId(string input)
        {
            // Keeps only ASCII digits in order, so typed separators vanish: 123 456-789 becomes
            // 123456789. Blank input yields an empty string. The capacity of 9 is only an initial
            // size, so longer inputs keep all their digits.
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            StringBuilder builder = new StringBuilder(9);
            foreach (char c in input)
            {
                if (c >= '0' && c <= '9')
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        public static bool IsValidClientId(string input)
        {
            string norm = NormalizeClientId(input);
            // Valid means exactly nine digits after stripping, not starting with 0, which matches
            // the range GenerateClientId draws from.
            return norm.Length == 9 && norm[0] != '0';
        }

        public static string FormatClientId(string input)
        {
            string norm = NormalizeClientId(input);
            // Digit strings of any length other than 9 are returned stripped but ungrouped; nine
            // digits are grouped in threes, so 123456789 becomes 123 456 789.
            if (norm.Length != 9) return norm;
            return $"{norm.Substring(0, 3)} {norm.Substring(3, 3)} {norm.Substring(6, 3)}";
        }

        /// <summary>
        /// Yardımcı masa kimliği: 100000000–999999999
        /// </summary>
        public static string GenerateClientId()
        {
            // Both bounds are nine-digit numbers without a leading zero, so every generated ID
            // passes IsValidClientId.
            int id = NextCryptoInt(100_000_000, 999_999_999);
            return id.ToString();
        }

        public static string GenerateTemporaryPassword()
        {
            // Draws four digits from 1000 to 9999, so the password never starts with a zero.
            int pwd = NextCryptoInt(1000, 9999);
            return pwd.ToString();
        }

        /// <summary>Kriptografik rastgele: [min, max] (her ikisi dahil).</summary>
        public static int NextCryptoInt(int minInclusive, int maxInclusive)
        {
            // An empty or single-value range returns minInclusive without drawing randomness.
            if (minInclusive >= maxInclusive)
                return minInclusive;

            uint range = (uint)(maxInclusive - minInclusive + 1);
            byte[] buf = new byte[4];
            using var rng = RandomNumberGenerator.Create();
            // Rejection sampling keeps the result uniform. maxAllowed is the largest multiple of
            // range not above uint.MaxValue, and draws at or beyond it are retried. For
            // 1000..9999, range is 9000 and uint.MaxValue % 9000 is 5295. maxAllowed is then
            // 4294962000, so each of the 9000 results comes from exactly 477218 accepted draws.
            uint maxAllowed = uint.MaxValue - (uint.MaxValue % range);
            uint draw;
            do
            {
                rng.GetBytes(buf);
                draw = BitConverter.ToUInt32(buf, 0);
            }
            while (draw >= maxAllowed);

            // The modulo is below range, so the sum stays within [minInclusive, maxInclusive].
            return (int)(minInclusive + (draw % range));
        }

        /// <summary>
        /// Şema öneki yoksa wss:// ekler; boş değer için DefaultServerUrl kullanılır.
        /// Mevcut ws:// / wss:// / http:// / https:// değerleri aynen korunur.
        /// </summary>
        public static string NormalizeServerUrl(string serverUrl)
        {
            var u = (serverUrl ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(u))
                u = DefaultServerUrl;

            if (!u.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
                && !u.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
                && !u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                u = "wss://" + u;

            return u.TrimEnd('/');
        }

        /// <summary>https:// → wss://, http:// → ws:// dönüşümü.</summary>
        public static Uri BuildWebSocketUri(string serverUrl, string pathAndQuery)
        {
            // HTTP schemes are swapped for their WebSocket counterparts, and a path without a
            // leading slash gets one. Any accepted form of the address, with either path form,
            // therefore builds the same URI. The Uri constructor throws UriFormatException for a
            // malformed result.
            var u = NormalizeServerUrl(serverUrl);
            if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                u = "wss://" + u.Substring("https://".Length);
            else if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                u = "ws://" + u.Substring("http://".Length);

            if (!pathAndQuery.StartsWith("/")) pathAndQuery = "/" + pathAndQuery;
            return new Uri(u + pathAndQuery);
        }

        public static string BuildHttpBaseUrl(string serverUrl)
        {
            var u = NormalizeServerUrl(serverUrl);
            if (u.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                u = "https://" + u.Substring("wss://".Length);
            else if (u.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
                u = "http://" + u.Substring("ws://".Length);

            return u.TrimEnd('/');
        }

        public static string FormatBytes(long bytes)
        {
            // Steps by 1024 and uses the current culture's number format: 1536 gives 1.5 KB,
            // 1048576 gives 1.00 MB, and values from 1024 GB upward stay in GB.
            if (bytes < 1024) return $"{bytes} B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return $"{kb:0.0} KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return $"{mb:0.00} MB";
            double gb = mb / 1024.0;
            return $"{gb:0.00} GB";
        }
    }

    public sealed class MonitorInfo
    {
        public int Index { get; set; }
        public string? Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsPrimary { get; set; }
    }

    public sealed class QualityConfig
    {
        public QualityPreset Preset { get; set; }
        public byte MaxFps { get; set; }
        public byte JpegQuality { get; set; }
        public byte ScalePercent { get; set; }

        public static QualityConfig FromPreset(QualityPreset preset)
        {
            // Unlisted preset values fall through to the Medium settings, as Medium does; each
            // call returns a new object.
            switch (preset)
            {
                case QualityPreset.Low:
                    return new QualityConfig { Preset = QualityPreset.Low, MaxFps = 10, JpegQuality = 42, ScalePercent = 70 };
                case QualityPreset.High:
                    return new QualityConfig { Preset = QualityPreset.High, MaxFps = 22, JpegQuality = 78, ScalePercent = 100 };
                case QualityPreset.Medium:
                default:
                    return new QualityConfig { Preset = QualityPreset.Medium, MaxFps = 16, JpegQuality = 60, ScalePercent = 85 };
            }
        }
    }

    public sealed class ScreenTile
    {
        /// <summary>
        /// Tile position and size are 16-bit unsigned, so each is limited to 0..65535.
        /// </summary>
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public ushort Width { get; set; }
        public ushort Height { get; set; }
        public byte[]? JpegData { get; set; }
    }

    public sealed class ScreenFramePacket
    {
        public int FrameId { get; set; }
        public int MonitorWidth { get; set; }
        public int MonitorHeight { get; set; }
        public int CaptureWidth { get; set; }
        public int CaptureHeight { get; set; }
        public bool IsKeyFrame { get; set; }
        /// <summary>
        /// A new frame starts with an empty Tiles list rather than null.
        /// </summary>
        public List<ScreenTile> Tiles { get; set; } = new();
        public int CursorX { get; set; }
        public int CursorY { get; set; }
        public bool CursorVisible { get; set; }
    }

    // ============================================================
    // Specific Payload Packets
    // ============================================================

    public sealed class ClientRegisterPacket
    {
        public string? PreferredId { get; set; }
        public string? Password { get; set; }
        public string? CustomerName { get; set; }
        public string? MachineName { get; set; }
        public string? OsVersion { get; set; }
        public bool IsElevated { get; set; }
    }

    public sealed class ClientRegisteredPacket
    {
        public string AssignedId { get; set; } = string.Empty;
        public string? ServerVersion { get; set; }
    }

    public sealed class ClientUpdateInfoPacket
    {
        public string? Password { get; set; }
        public string? CustomerName { get; set; }
        public bool IsElevated { get; set; }
    }

    public sealed class ConnectRequestPacket
    {
        public string TargetClientId { get; set; } = string.Empty;
        public string? Password { get; set; }
    }

    public sealed class IncomingConsentPacket
    {
        public string SessionId { get; set; } = string.Empty;
        public string? OperatorUsername { get; set; }
        public string? OperatorDisplayName { get; set; }
    }

    public sealed class ConsentResponsePacket
    {
        public string SessionId { get; set; } = string.Empty;
        public bool Accepted { get; set; }
        public string? Reason { get; set; }
    }

    public sealed class SessionEstablishedPacket
    {
        public string SessionId { get; set; } = string.Empty;
        public string? ClientId { get; set; }
        public string? CustomerName { get; set; }
        public string? MachineName { get; set; }
        public string? OperatorDisplayName { get; set; }
        public bool IsClientElevated { get; set; }
    }

    public sealed class MonitorListPacket
    {
        public int SelectedMonitorIndex { get; set; }
        public List<MonitorInfo> Monitors { get; set; } = new();
    }

    public sealed class MouseMovePacket
    {
        public float NormX { get; set; }
        public float NormY { get; set; }
    }

    public sealed class MouseButtonPacket
    {
        public float NormX { get; set; }
        public float NormY { get; set; }
        public MouseButtonKind Button { get; set; }
        public bool IsDown { get; set; }
    }

    public sealed class MouseWheelPacket
    {
        public float NormX { get; set; }
        public float NormY { get; set; }
        public short Delta { get; set; }
        public bool IsHorizontal { get; set; }
    }

    public sealed class KeyEventPacket
    {
        public ushort VirtualKey { get; set; }
        public ushort ScanCode { get; set; }
        public bool IsDown { get; set; }
        public bool IsExtended { get; set; }
    }

    public sealed class ChatMessagePacket
    {
        public string SenderName { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public long UtcTicks { get; set; }
    }

    public sealed class FileTransferOfferPacket
    {
        public string TransferId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
    }

    public sealed class FileTransferResponsePacket
    {
        public string TransferId { get; set; } = string.Empty;
        public bool Accepted { get; set; }
        public string? Reason { get; set; }
    }

    public sealed class FileTransferChunkPacket
    {
        public string TransferId { get; set; } = string.Empty;
        public long Offset { get; set; }
        public byte[]? Data { get; set; }
    }

    public sealed class FileTransferAckPacket
    {
        public string TransferId { get; set; } = string.Empty;
        public long ReceivedBytes { get; set; }
    }

    public sealed class FileTransferCompletePacket
    {
        public string TransferId { get; set; } = string.Empty;
        public string Sha256Hex { get; set; } = string.Empty;
    }

    public sealed class FileTransferCancelPacket
    {
        public string TransferId { get; set; } = string.Empty;
        public string? Reason { get; set; }
    }
}
