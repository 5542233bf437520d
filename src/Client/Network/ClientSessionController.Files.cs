using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorviNex.Shared;

namespace LorviNex.Client.Network
{
    // Dosya aktarımı: her parça karşı tarafın onayını (ack) bekler; sonunda SHA-256 karşılaştırılır.
    public sealed partial class ClientSessionController
    {
        private readonly ConcurrentDictionary<string, OutgoingFileState> _outgoing = new ConcurrentDictionary<string, OutgoingFileState>();
        private readonly ConcurrentDictionary<string, IncomingFileState> _incoming = new ConcurrentDictionary<string, IncomingFileState>();

        public event Action<string, string, long, long, bool>? FileTransferProgress;
        public event Action<string, string, bool, string>? FileTransferFinished;

        public string ReceivedFilesFolder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ProtocolConstants.AppName, "Gelen Dosyalar");

        /// <summary>
        /// Offers the file to the technician and sends it chunk by chunk once accepted. Throws
        /// outside a session or for a file over the size limit; later failures end with
        /// FileTransferFinished(false, …).
        /// </summary>
        public async Task SendFileAsync(string path)
        {
            if (!IsInActiveSession)
                throw new InvalidOperationException("Dosya göndermek için aktif bir destek oturumu gerekli.");
            var file = new FileInfo(path);
            if (file.Length > ProtocolConstants.MaxFileSizeBytes)
                throw new InvalidOperationException($"Dosya çok büyük ({ProtocolConstants.FormatBytes(file.Length)}). En fazla {ProtocolConstants.FormatBytes(ProtocolConstants.MaxFileSizeBytes)} gönderilebilir.");

            var state = new OutgoingFileState
            {
                TransferId = Guid.NewGuid().ToString("N"),
                FilePath = path,
                FileName = file.Name,
                FileSize = file.Length,
                Cts = new CancellationTokenSource(),
                AcceptedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
            };
            _outgoing[state.TransferId] = state;
            try
            {
                await SendAsync(PacketCodec.EncodeFileTransferOffer(new FileTransferOfferPacket { TransferId = state.TransferId, FileName = state.FileName, FileSize = state.FileSize })).ConfigureAwait(false);
                using (state.Cts.Token.Register(() => state.AcceptedTcs.TrySetCanceled()))
                {
                    await state.AcceptedTcs.Task.ConfigureAwait(false);
                }

                var buffer = new byte[ProtocolConstants.FileChunkSize];
                long offset = 0;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int read;
                    while ((read = await fs.ReadAsync(buffer, 0, buffer.Length, state.Cts.Token).ConfigureAwait(false)) > 0)
                    {
                        var data = new byte[read];
                        Buffer.BlockCopy(buffer, 0, data, 0, read);
                        state.AckTcs = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
                        using (state.Cts.Token.Register(() => state.AckTcs.TrySetCanceled()))
                        {
                            await SendAsync(PacketCodec.EncodeFileTransferChunk(new FileTransferChunkPacket { TransferId = state.TransferId, Offset = offset, Data = data })).ConfigureAwait(false);
                            await state.AckTcs.Task.ConfigureAwait(false);
                        }
                        offset += read;
                        FileTransferProgress?.Invoke(state.TransferId, state.FileName, offset, state.FileSize, true);
                    }
                }

                await SendAsync(PacketCodec.EncodeFileTransferComplete(state.TransferId, FileTransferHelper.ComputeFileSha256Hex(path))).ConfigureAwait(false);
                FileTransferFinished?.Invoke(state.TransferId, state.FileName, true, ProtocolConstants.FormatBytes(offset) + " gönderildi.");
            }
            catch (Exception ex)
            {
                FileTransferFinished?.Invoke(state.TransferId, state.FileName, false, ex is OperationCanceledException ? "Aktarım iptal edildi." : ex.Message);
            }
            finally
            {
                _outgoing.TryRemove(state.TransferId, out _);
            }
        }

        private async Task HandleFilePacketAsync(PacketType type, byte[] raw)
        {
            switch (type)
            {
                case PacketType.FileTransferOffer:
                    await AcceptOfferAsync(PacketCodec.DecodeFileTransferOffer(raw)).ConfigureAwait(false);
                    break;
                case PacketType.FileTransferResponse:
                    var response = PacketCodec.DecodeFileTransferResponse(raw);
                    if (!_outgoing.TryGetValue(response.TransferId, out var offered)) return;
                    if (response.Accepted) offered.AcceptedTcs.TrySetResult(true);
                    else offered.AcceptedTcs.TrySetException(new IOException(string.IsNullOrEmpty(response.Reason) ? "Destek uzmanı dosyayı reddetti." : response.Reason));
                    break;
                case PacketType.FileTransferAck:
                    var ack = PacketCodec.DecodeFileTransferAck(raw);
                    if (_outgoing.TryGetValue(ack.TransferId, out var sending)) sending.AckTcs?.TrySetResult(ack.ReceivedBytes);
                    break;
                case PacketType.FileTransferChunk:
                    var chunk = PacketCodec.DecodeFileTransferChunk(raw);
                    if (!_incoming.TryGetValue(chunk.TransferId, out var receiving)) return;
                    receiving.Stream.Position = chunk.Offset;
                    await receiving.Stream.WriteAsync(chunk.Data, 0, chunk.Data!.Length).ConfigureAwait(false);
                    receiving.ReceivedBytes += chunk.Data.Length;
                    await SendAsync(PacketCodec.EncodeFileTransferAck(receiving.TransferId, receiving.ReceivedBytes)).ConfigureAwait(false);
                    FileTransferProgress?.Invoke(receiving.TransferId, receiving.FileName, receiving.ReceivedBytes, receiving.FileSize, false);
                    break;
                case PacketType.FileTransferComplete:
                    var complete = PacketCodec.DecodeFileTransferComplete(raw);
                    if (!_incoming.TryRemove(complete.TransferId, out var received)) return;
                    received.Stream.Dispose();
                    if (string.Equals(FileTransferHelper.ComputeFileSha256Hex(received.TempPath), complete.Sha256Hex, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Move(received.TempPath, received.FinalPath);
                        FileTransferFinished?.Invoke(received.TransferId, received.FileName, true, $"{ProtocolConstants.FormatBytes(received.ReceivedBytes)} alındı: {received.FinalPath}");
                    }
                    else
                    {
                        File.Delete(received.TempPath);
                        FileTransferFinished?.Invoke(received.TransferId, received.FileName, false, "SHA-256 doğrulaması başarısız, dosya silindi.");
                    }
                    break;
                case PacketType.FileTransferCancel:
                    var cancel = PacketCodec.DecodeFileTransferCancel(raw);
                    if (_outgoing.TryGetValue(cancel.TransferId, out var cancelled)) cancelled.Cts.Cancel();
                    if (_incoming.TryRemove(cancel.TransferId, out var dropped)) DropIncoming(dropped, "Destek uzmanı aktarımı iptal etti.");
                    break;
            }
        }

        /// <summary>
        /// The customer already consented to the session, so any offer within the size limit is
        /// taken.
        /// </summary>
        private async Task AcceptOfferAsync(FileTransferOfferPacket offer)
        {
            string? reason = null;
            if (!IsInActiveSession)
                reason = "Aktif oturum yok.";
            else if (offer.FileSize < 0 || offer.FileSize > ProtocolConstants.MaxFileSizeBytes)
                reason = $"Dosya boyutu sınırı aşıyor (en fazla {ProtocolConstants.FormatBytes(ProtocolConstants.MaxFileSizeBytes)}).";
            else
            {
                try
                {
                    Directory.CreateDirectory(ReceivedFilesFolder);
                    string finalPath = FileTransferHelper.GetUniqueFilePath(ReceivedFilesFolder, offer.FileName);
                    var state = new IncomingFileState
                    {
                        TransferId = offer.TransferId,
                        FileName = Path.GetFileName(finalPath),
                        FileSize = offer.FileSize,
                        FinalPath = finalPath,
                        TempPath = finalPath + ".part"
                    };
                    state.Stream = new FileStream(state.TempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    _incoming[offer.TransferId] = state;
                }
                catch (Exception ex)
                {
                    reason = ex.Message;
                }
            }
            await SendAsync(PacketCodec.EncodeFileTransferResponse(new FileTransferResponsePacket { TransferId = offer.TransferId, Accepted = reason == null, Reason = reason })).ConfigureAwait(false);
        }

        private void DropIncoming(IncomingFileState state, string reason)
        {
            state.Stream.Dispose();
            try { File.Delete(state.TempPath); } catch { }
            FileTransferFinished?.Invoke(state.TransferId, state.FileName, false, reason);
        }

        /// <summary>
        /// The session's end fails every transfer in progress.
        /// </summary>
        private void CancelTransfers()
        {
            foreach (var outgoing in _outgoing.Values) outgoing.Cts.Cancel();
            foreach (var id in _incoming.Keys)
            {
                if (_incoming.TryRemove(id, out var incoming)) DropIncoming(incoming, "Oturum sonlandı.");
            }
        }
    }
}
