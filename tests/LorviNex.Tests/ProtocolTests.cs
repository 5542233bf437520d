/*
 * Network-free unit tests of the shared protocol code. They cover PacketCodec round trips,
 * clipboard truncation and rejection of malformed input, the ProtocolConstants rules for client
 * IDs, server URLs, byte formatting and quality presets, and FileTransferHelper's name sanitizing
 * and hashing. The assembly attribute above the namespace disables xUnit's parallel runs for every
 * test class in the assembly. As a result, the loopback tests, which save and load ClientSettings
 * in one scratch folder, never run at the same time.
 */
using System;
using System.IO;
using System.Linq;
using LorviNex.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviNex.Tests
{
    public class PacketCodecTests
    {
        [Fact]
        public void PacketsRoundTripFieldForField()
        {
            // Every field is set to a value other than its default, including non-ASCII text, so a
            // field dropped or misordered by the codec would show as a mismatch.
            var reg = PacketCodec.DecodeClientRegister(PacketCodec.EncodeClientRegister(new ClientRegisterPacket
            {
                PreferredId = "123456789", Password = "4321", CustomerName = "Çağrı Ltd", MachineName = "PC", OsVersion = "Win", IsElevated = true
            }));
            Assert.Equal(("123456789", "4321", "Çağrı Ltd", "PC", "Win", true), (reg.PreferredId, reg.Password, reg.CustomerName, reg.MachineName, reg.OsVersion, reg.IsElevated));

            // Null strings travel as empty ones.
            var consent = PacketCodec.DecodeConsentResponse(PacketCodec.EncodeConsentResponse(new ConsentResponsePacket { SessionId = "s", Accepted = true, Reason = null }));
            Assert.Equal(("s", true, ""), (consent.SessionId, consent.Accepted, consent.Reason));

            var frame = PacketCodec.DecodeScreenFrame(PacketCodec.EncodeScreenFrame(new ScreenFramePacket
            {
                FrameId = 7, MonitorWidth = 1920, MonitorHeight = 1080, CaptureWidth = 960, CaptureHeight = 540, IsKeyFrame = true,
                CursorX = 10, CursorY = 20, CursorVisible = true,
                Tiles = { new ScreenTile { X = 128, Y = 256, Width = 64, Height = 32, JpegData = new byte[] { 1, 2, 3 } }, new ScreenTile { JpegData = null } }
            }));
            Assert.Equal((7, 1920, 1080, 960, 540, true, 10, 20, true), (frame.FrameId, frame.MonitorWidth, frame.MonitorHeight, frame.CaptureWidth, frame.CaptureHeight, frame.IsKeyFrame, frame.CursorX, frame.CursorY, frame.CursorVisible));
            Assert.Equal((128, 256, 64, 32), (frame.Tiles[0].X, frame.Tiles[0].Y, frame.Tiles[0].Width, frame.Tiles[0].Height));
            Assert.Equal(new byte[] { 1, 2, 3 }, frame.Tiles[0].JpegData);
            Assert.Empty(frame.Tiles[1].JpegData);

            // The monitor's X is negative, so signed coordinates must survive the round trip.
            var monitors = PacketCodec.DecodeMonitorList(PacketCodec.EncodeMonitorList(new MonitorListPacket
            {
                SelectedMonitorIndex = 1, Monitors = { new MonitorInfo { Index = 1, Name = "B", X = -1280, Y = 0, Width = 1280, Height = 1024, IsPrimary = true } }
            }));
            var m = monitors.Monitors.Single();
            Assert.Equal((1, 1, "B", -1280, 1280, 1024, true), (monitors.SelectedMonitorIndex, m.Index, m.Name, m.X, m.Width, m.Height, m.IsPrimary));

            // 1L << 33 is 8,589,934,592, beyond the int range, so Offset must travel as a 64-bit
            // value.
            var chunk = PacketCodec.DecodeFileTransferChunk(PacketCodec.EncodeFileTransferChunk(new FileTransferChunkPacket { TransferId = "t", Offset = 1L << 33, Data = new byte[] { 9 } }));
            Assert.Equal(("t", 1L << 33), (chunk.TransferId, chunk.Offset));
            Assert.Equal(new byte[] { 9 }, chunk.Data);

            // 0.25 and 0.75 are exact in binary floating point, so an exact equality check is
            // sound here.
            var button = PacketCodec.DecodeMouseButton(PacketCodec.EncodeMouseButton(0.25f, 0.75f, MouseButtonKind.Middle, true));
            Assert.Equal((0.25f, 0.75f, MouseButtonKind.Middle, true), (button.NormX, button.NormY, button.Button, button.IsDown));
            Assert.Equal(QualityPreset.Low, PacketCodec.DecodeQualitySettings(PacketCodec.EncodeQualitySettings(QualityConfig.FromPreset(QualityPreset.Low))).Preset);
            Assert.Equal('ç', PacketCodec.DecodeUnicodeChar(PacketCodec.EncodeUnicodeChar('ç')));
            // A packet with no body encodes as a single byte holding its type.
            Assert.Equal(new[] { (byte)PacketType.RequestKeyFrame }, PacketCodec.EncodeRequestKeyFrame());
        }

        [Fact]
        public void ClipboardTextIsCutAtTheLimit()
        {
            // Five characters over the limit; exactly MaxClipboardLength survive, with the rest
            // cut off rather than the call throwing.
            string text = PacketCodec.DecodeClipboardText(PacketCodec.EncodeClipboardText(new string('x', ProtocolConstants.MaxClipboardLength + 5)));
            Assert.Equal(ProtocolConstants.MaxClipboardLength, text.Length);
        }

        [Fact]
        public void MalformedPacketsAreRejected()
        {
            // Both an empty buffer and a packet of the wrong type (a Ping decoded as a Pong) fail
            // with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => PacketCodec.PeekType(new byte[0]));
            Assert.Throws<InvalidDataException>(() => PacketCodec.DecodePing(new byte[0]));
            Assert.Throws<InvalidDataException>(() => PacketCodec.DecodePong(PacketCodec.EncodePing(1)));
            // Cutting the packet to five bytes keeps the right type byte, so the failure comes
            // from reading past the end of the body instead.
            Assert.Throws<EndOfStreamException>(() => PacketCodec.DecodePing(PacketCodec.EncodePing(1).Take(5).ToArray()));

            byte[] monitors = PacketCodec.EncodeMonitorList(new MonitorListPacket());
            // The four bytes at offset 5 of an empty monitor list are overwritten;
            // InvalidDataException is required, so the decoder must catch the bad value with a
            // check, not by running out of data.
            BitConverter.GetBytes(33).CopyTo(monitors, 5);
            Assert.Throws<InvalidDataException>(() => PacketCodec.DecodeMonitorList(monitors));

            byte[] frame = PacketCodec.EncodeScreenFrame(new ScreenFramePacket { Tiles = { new ScreenTile { JpegData = new byte[1] } } });
            // Puts −1 into the four bytes that end one byte before the frame's end, and that
            // negative value must be rejected.
            BitConverter.GetBytes(-1).CopyTo(frame, frame.Length - 5);
            Assert.Throws<InvalidDataException>(() => PacketCodec.DecodeScreenFrame(frame));

            byte[] chunk = PacketCodec.EncodeFileTransferChunk(new FileTransferChunkPacket { TransferId = "t" });
            // The last four bytes of an empty chunk are set to 262,145, one byte over 256 KiB, and
            // decoding must refuse it.
            BitConverter.GetBytes(256 * 1024 + 1).CopyTo(chunk, chunk.Length - 4);
            Assert.Throws<InvalidDataException>(() => PacketCodec.DecodeFileTransferChunk(chunk));
        }
    }

    public class ProtocolConstantsTests
    {
        [Fact]
        public void ClientIdRules()
        {
            // Spaces and dashes are stripped, leaving only the digits.
            Assert.Equal("123456789", ProtocolConstants.NormalizeClientId(" 123-456 789 "));
            Assert.Equal(string.Empty, ProtocolConstants.NormalizeClientId(null!));
            // Validation accepts the spaced display form, but rejects a leading zero or only eight
            // digits.
            Assert.True(ProtocolConstants.IsValidClientId("123 456 789"));
            Assert.False(ProtocolConstants.IsValidClientId("023456789"));
            Assert.False(ProtocolConstants.IsValidClientId("12345678"));
            Assert.Equal("123 456 789", ProtocolConstants.FormatClientId("123456789"));
            // Input that isn't nine digits is returned as bare digits, with no grouping.
            Assert.Equal("1234", ProtocolConstants.FormatClientId("12-34"));
            // 50 rounds of random IDs and passwords, each of which must pass the same rules.
            for (int i = 0; i < 50; i++)
            {
                Assert.True(ProtocolConstants.IsValidClientId(ProtocolConstants.GenerateClientId()));
                int pwd = int.Parse(ProtocolConstants.GenerateTemporaryPassword());
                Assert.InRange(pwd, 1000, 9999);
            }
            // Bounds given the wrong way round, 5 then 1, still return 5 rather than throwing.
            Assert.Equal(5, ProtocolConstants.NextCryptoInt(5, 1));
        }

        [Fact]
        public void ServerUrlRules()
        {
            // Blank input falls back to the default URL.
            Assert.Equal(ProtocolConstants.DefaultServerUrl, ProtocolConstants.NormalizeServerUrl("  "));
            Assert.Equal("wss://relay.example:443", ProtocolConstants.NormalizeServerUrl(" relay.example:443/ "));
            Assert.Equal("ws://localhost:5190", ProtocolConstants.NormalizeServerUrl("ws://localhost:5190//"));
            // https maps to wss and http to ws; base and path are joined with exactly one slash,
            // whether or not either side supplies it.
            Assert.Equal(new Uri("wss://relay.example/ws/client"), ProtocolConstants.BuildWebSocketUri("https://relay.example/", "ws/client"));
            Assert.Equal(new Uri("ws://relay.example/x"), ProtocolConstants.BuildWebSocketUri("http://relay.example", "/x"));
            Assert.Equal("https://relay.example", ProtocolConstants.BuildHttpBaseUrl("wss://relay.example"));
            Assert.Equal(ProtocolConstants.DefaultServerUrl, ProtocolConstants.GetEmbeddedDefaultServerUrl());
        }

        [Fact]
        public void FormatBytesAndQualityPresets()
        {
            // The 1,024 base shows in 1536 → 1.5 KB. The expected strings use ToString, so the
            // decimal separator follows the current culture, just as the formatter's does.
            Assert.Equal("1023 B", ProtocolConstants.FormatBytes(1023));
            Assert.Equal((1.5).ToString("0.0") + " KB", ProtocolConstants.FormatBytes(1536));
            // Megabytes use two decimals; on that base the limit formats as 100.00 MB, about
            // 104,857,600 bytes.
            Assert.Equal((100.0).ToString("0.00") + " MB", ProtocolConstants.FormatBytes(ProtocolConstants.MaxFileSizeBytes));
            // An undefined preset value falls back to Medium.
            Assert.Equal(QualityPreset.Medium, QualityConfig.FromPreset((QualityPreset)77).Preset);
            Assert.True(QualityConfig.FromPreset(QualityPreset.Low).ScalePercent < QualityConfig.FromPreset(QualityPreset.High).ScalePercent);
        }
    }

    public class FileTransferHelperTests
    {
        [Fact]
        public void SanitizerDropsPathsAndReplacesInvalidCharacters()
        {
            // Directory parts are dropped for both backslash and forward-slash paths, leaving only
            // the final name.
            Assert.Equal("cmd.exe", FileTransferHelper.SanitizeFileName(@"..\..\cmd.exe"));
            Assert.Equal("passwd", FileTransferHelper.SanitizeFileName("../etc/passwd"));
            // Blank or null names get the fallback name dosya.bin.
            Assert.Equal("dosya.bin", FileTransferHelper.SanitizeFileName("   "));
            Assert.Equal("dosya.bin", FileTransferHelper.SanitizeFileName(null!));

            // Characters invalid in paths on Windows must be replaced, not make the call throw.
            string name = FileTransferHelper.SanitizeFileName("a\"b<c>d|e\0.txt");
            // The input is 14 characters, and so is the result, so each invalid character is
            // replaced one for one rather than removed.
            Assert.Equal(14, name.Length);
            Assert.DoesNotContain(name, c => Path.GetInvalidFileNameChars().Contains(c));
        }

        [Fact]
        public void Sha256IsLowercaseHex()
        {
            string path = Path.GetTempFileName();
            // WriteAllText writes UTF-8 with no byte-order mark, so the file is exactly the three
            // bytes of "abc".
            File.WriteAllText(path, "abc");
            // Expects lowercase hex with no separators, in the same format as ContentHash in
            // FileTransferTests.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", FileTransferHelper.ComputeFileSha256Hex(path));
            File.Delete(path);
        }
    }
}
