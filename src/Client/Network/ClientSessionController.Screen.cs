using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorviNex.Shared;

namespace LorviNex.Client.Network
{
    // Ekran paylaşımı: seçili monitör JPEG tile'lar halinde gönderilir; anahtar kare tüm tile'ları,
    // sonraki kareler yalnızca değişenleri taşır.
    public sealed partial class ClientSessionController
    {
        private const int TileSize = 128;
        private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        private QualityConfig _quality = QualityConfig.FromPreset(QualityPreset.Medium);
        private int _monitorIndex;
        private int _keyFrameRequested;
        private int _unackedFrames;
        private int _frameId;
        private int[]? _lastPixels;
        private Point _lastCursor;
        private CancellationTokenSource? _streamCts;

        private Rectangle SelectedMonitorBounds
        {
            get
            {
                var screens = Screen.AllScreens;
                return screens[Math.Min(_monitorIndex, screens.Length - 1)].Bounds;
            }
        }

        private void StartStreaming()
        {
            var screens = Screen.AllScreens;
            _monitorIndex = Math.Max(0, Array.FindIndex(screens, s => s.Primary));
            _unackedFrames = 0;
            _lastPixels = null;
            var cts = new CancellationTokenSource();
            Interlocked.Exchange(ref _streamCts, cts)?.Cancel();
            var monitors = new MonitorListPacket { SelectedMonitorIndex = _monitorIndex };
            for (int i = 0; i < screens.Length; i++)
            {
                var b = screens[i].Bounds;
                monitors.Monitors.Add(new MonitorInfo { Index = i, Name = screens[i].DeviceName, X = b.X, Y = b.Y, Width = b.Width, Height = b.Height, IsPrimary = screens[i].Primary });
            }
            Task.Run(() => StreamAsync(PacketCodec.EncodeMonitorList(monitors), cts.Token));
        }

        private void StopStreaming() => Interlocked.Exchange(ref _streamCts, null)?.Cancel();

        private void HandleScreenPacket(PacketType type, byte[] raw)
        {
            switch (type)
            {
                case PacketType.SelectMonitor:
                    int index = PacketCodec.DecodeSelectMonitor(raw);
                    if (index < 0 || index >= Screen.AllScreens.Length) return;
                    _monitorIndex = index;
                    break;
                case PacketType.QualitySettings:
                    _quality = PacketCodec.DecodeQualitySettings(raw);
                    break;
                case PacketType.FrameAck:
                    if (Interlocked.Decrement(ref _unackedFrames) < 0) Interlocked.Exchange(ref _unackedFrames, 0);
                    return;
            }
            Interlocked.Exchange(ref _keyFrameRequested, 1);
        }

        private async Task StreamAsync(byte[] monitorList, CancellationToken ct)
        {
            await SendAsync(monitorList).ConfigureAwait(false);
            var clock = Stopwatch.StartNew();
            while (!ct.IsCancellationRequested)
            {
                var quality = _quality;
                long started = clock.ElapsedMilliseconds;
                if (Volatile.Read(ref _unackedFrames) < ProtocolConstants.MaxUnackedFrames)
                {
                    try
                    {
                        var frame = CaptureFrame(quality);
                        if (frame != null && !ct.IsCancellationRequested)
                        {
                            Interlocked.Increment(ref _unackedFrames);
                            await SendAsync(PacketCodec.EncodeScreenFrame(frame)).ConfigureAwait(false);
                        }
                    }
                    catch { /* ekran alınamadı; sonraki turda yeniden denenir */ }
                }
                // At most MaxFps frames a second.
                int wait = 1000 / Math.Max(1, (int)quality.MaxFps) - (int)(clock.ElapsedMilliseconds - started);
                try
                {
                    await Task.Delay(Math.Max(5, wait), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// Captures the selected monitor. Null when this is not a key frame and neither a tile
        /// nor the cursor changed since the last frame sent.
        /// </summary>
        private ScreenFramePacket? CaptureFrame(QualityConfig quality)
        {
            Rectangle bounds = SelectedMonitorBounds;
            int capWidth = Math.Max(1, bounds.Width * quality.ScalePercent / 100);
            int capHeight = Math.Max(1, bounds.Height * quality.ScalePercent / 100);
            bool key = Interlocked.Exchange(ref _keyFrameRequested, 0) == 1;

            using var shot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(shot))
            {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            using var scaled = new Bitmap(shot, capWidth, capHeight);

            var pixels = new int[capWidth * capHeight];
            var data = scaled.LockBits(new Rectangle(0, 0, capWidth, capHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < capHeight; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * capWidth, capWidth);
            }
            scaled.UnlockBits(data);

            int[]? last = _lastPixels;
            key |= last == null || last.Length != pixels.Length;

            Point cursor = Cursor.Position;
            var frame = new ScreenFramePacket
            {
                MonitorWidth = bounds.Width,
                MonitorHeight = bounds.Height,
                CaptureWidth = capWidth,
                CaptureHeight = capHeight,
                IsKeyFrame = key,
                CursorX = (cursor.X - bounds.X) * capWidth / bounds.Width,
                CursorY = (cursor.Y - bounds.Y) * capHeight / bounds.Height,
                CursorVisible = bounds.Contains(cursor)
            };

            for (int ty = 0; ty < capHeight; ty += TileSize)
            {
                for (int tx = 0; tx < capWidth; tx += TileSize)
                {
                    var tile = new Rectangle(tx, ty, Math.Min(TileSize, capWidth - tx), Math.Min(TileSize, capHeight - ty));
                    if (!key && !TileChanged(pixels, last!, capWidth, tile)) continue;
                    frame.Tiles.Add(new ScreenTile
                    {
                        X = (ushort)tile.X,
                        Y = (ushort)tile.Y,
                        Width = (ushort)tile.Width,
                        Height = (ushort)tile.Height,
                        JpegData = EncodeJpeg(scaled, tile, quality.JpegQuality)
                    });
                }
            }

            var cursorPoint = new Point(frame.CursorX, frame.CursorY);
            if (!key && frame.Tiles.Count == 0 && cursorPoint == _lastCursor) return null;
            _lastPixels = pixels;
            _lastCursor = cursorPoint;
            frame.FrameId = Interlocked.Increment(ref _frameId);
            return frame;
        }

        private static bool TileChanged(int[] current, int[] previous, int width, Rectangle tile)
        {
            for (int y = tile.Top; y < tile.Bottom; y++)
            {
                int row = y * width;
                for (int x = tile.Left; x < tile.Right; x++)
                {
                    if (current[row + x] != previous[row + x]) return true;
                }
            }
            return false;
        }

        private static byte[] EncodeJpeg(Bitmap source, Rectangle tile, byte jpegQuality)
        {
            using var part = source.Clone(tile, PixelFormat.Format24bppRgb);
            using var ms = new MemoryStream();
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpegQuality);
            part.Save(ms, JpegCodec, parameters);
            return ms.ToArray();
        }
    }
}
