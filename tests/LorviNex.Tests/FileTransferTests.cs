/*
 * Tests file transfer in both directions through the loopback relay, which plays the technician.
 * For uploads the test reads the controller's offer, accepts it, acks each chunk and reassembles
 * the bytes. For downloads OfferAsync offers Content to the client and feeds it chunk by chunk,
 * each chunk waiting on the client's ack. The cases cover a whole upload checked by SHA-256,
 * refusals outside a session, over the size limit or from the technician, repeated downloads saved
 * under unique names, and hash mismatch or cancel leaving no file behind. Finished turns
 * FileTransferFinished into a task, optionally filtered by transfer ID.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using LorviNex.Client.Network;
using LorviNex.Shared;
using Xunit;
using static LorviNex.Tests.LoopbackRelay;

namespace LorviNex.Tests
{
    public class FileTransferTests
    {
        /// <summary>
        /// Byte i holds the low eight bits of i × 7; for example, i = 40 gives 280, stored as 24.
        /// The data is therefore varied rather than constant, and 150,000 bytes long.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 150_000).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// Lowercase, unseparated hex, matching the format FileTransferHelper.ComputeFileSha256Hex
        /// produces.
        /// </summary>
        private static readonly string ContentHash = string.Concat(SHA256.Create().ComputeHash(Content).Select(b => b.ToString("x2")));

        /// <summary>
        /// With no transferId the first finished transfer of any ID completes the task; with one,
        /// other transfers' events are ignored.
        /// </summary>
        private static Task<(bool Success, string Info)> Finished(ClientSessionController controller, string? transferId = null) =>
            Event<(bool, string)>(h => controller.FileTransferFinished += (id, name, ok, info) => { if (transferId == null || id == transferId) h((ok, info)); });

        /// <summary>Offers Content to the client and sends chunks up to length, each after the previous ack.</summary>
        private static async Task OfferAsync(LoopbackRelay relay, string id, string name, int length)
        {
            // The offer always announces the full Content length, even when the caller will send
            // only part of it, as in the cancel case.
            await relay.SendAsync(PacketCodec.EncodeFileTransferOffer(new FileTransferOfferPacket { TransferId = id, FileName = name, FileSize = Content.Length }));
            Assert.True(PacketCodec.DecodeFileTransferResponse(await relay.NextAsync()).Accepted);
            // With length = FileChunkSize the loop sends exactly one chunk; the last chunk may be
            // shorter than FileChunkSize.
            for (int offset = 0; offset < length; offset += ProtocolConstants.FileChunkSize)
            {
                byte[] data = Content.Skip(offset).Take(ProtocolConstants.FileChunkSize).ToArray();
                await relay.SendAsync(PacketCodec.EncodeFileTransferChunk(new FileTransferChunkPacket { TransferId = id, Offset = offset, Data = data }));
                // Each ack must report the running total of bytes received, not the size of the
                // latest chunk.
                Assert.Equal(offset + data.Length, PacketCodec.DecodeFileTransferAck(await relay.NextAsync()).ReceivedBytes);
            }
        }

        [Fact]
        public async Task FileReachesTheTechnicianWhole()
        {
            var (relay, controller) = await ConnectAsync();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Content);
            using (relay)
            using (controller)
            {
                await relay.EstablishSessionAsync(controller);
                // Both the finish task and the progress handler are set up before SendFileAsync
                // starts, so no early event is lost.
                var finished = Finished(controller);
                long uploaded = 0;
                controller.FileTransferProgress += (id, name, done, total, isUpload) => { if (isUpload) uploaded = done; };
                // Not awaited here: the upload waits on the relay's responses, which the test
                // supplies below.
                var sending = controller.SendFileAsync(path);

                var offer = PacketCodec.DecodeFileTransferOffer(await relay.NextAsync());
                Assert.Equal((Path.GetFileName(path), (long)Content.Length), (offer.FileName, offer.FileSize));
                await relay.SendAsync(PacketCodec.EncodeFileTransferResponse(new FileTransferResponsePacket { TransferId = offer.TransferId, Accepted = true }));
                var received = new MemoryStream();
                byte[] packet;
                // Reads chunk packets until the first packet of another type, which must be the
                // FileTransferComplete with the sender's hash.
                while (PacketCodec.PeekType(packet = await relay.NextAsync()) == PacketType.FileTransferChunk)
                {
                    var chunk = PacketCodec.DecodeFileTransferChunk(packet);
                    // Chunks must arrive in order with no gaps, each starting where the received
                    // data ends.
                    Assert.Equal(received.Length, chunk.Offset);
                    received.Write(chunk.Data, 0, chunk.Data.Length);
                    await relay.SendAsync(PacketCodec.EncodeFileTransferAck(chunk.TransferId, received.Length));
                }
                Assert.Equal(ContentHash, PacketCodec.DecodeFileTransferComplete(packet).Sha256Hex);
                // ContinueWith turns the upload into a Task<bool> that Within can wait on; it
                // completes even if the upload faulted, so any failure shows in the checks that
                // follow.
                await Within(sending.ContinueWith(t => true));
                Assert.Equal(Content, received.ToArray());
                Assert.True((await Within(finished)).Success);
                Assert.Equal(Content.Length, uploaded);
            }
            File.Delete(path);
        }

        [Fact]
        public async Task OffersAreRefusedOutsideASessionOverTheLimitOrByTheTechnician()
        {
            var (relay, controller) = await ConnectAsync();
            string path = Path.GetTempFileName();
            using (relay)
            using (controller)
            {
                // No session has been established yet, so the upload must throw before anything is
                // sent.
                await Assert.ThrowsAsync<InvalidOperationException>(() => controller.SendFileAsync(path));
                await relay.EstablishSessionAsync(controller);

                // SetLength makes the file one byte over MaxFileSizeBytes without writing its
                // contents.
                using (var fs = File.OpenWrite(path)) fs.SetLength(ProtocolConstants.MaxFileSizeBytes + 1);
                await Assert.ThrowsAsync<InvalidOperationException>(() => controller.SendFileAsync(path));
                // The same limit applies to incoming offers: they are refused with a non-empty
                // reason.
                await relay.SendAsync(PacketCodec.EncodeFileTransferOffer(new FileTransferOfferPacket { TransferId = "big", FileName = "big.bin", FileSize = ProtocolConstants.MaxFileSizeBytes + 1 }));
                var response = PacketCodec.DecodeFileTransferResponse(await relay.NextAsync());
                Assert.False(response.Accepted);
                Assert.NotEmpty(response.Reason);

                // Rewrites the temp file with Content, which also truncates it back from its
                // oversized length.
                File.WriteAllBytes(path, Content);
                var finished = Finished(controller);
                var sending = controller.SendFileAsync(path);
                var offer = PacketCodec.DecodeFileTransferOffer(await relay.NextAsync());
                // The technician's refusal reason reaches FileTransferFinished as its info text.
                await relay.SendAsync(PacketCodec.EncodeFileTransferResponse(new FileTransferResponsePacket { TransferId = offer.TransferId, Accepted = false, Reason = "Yer yok." }));
                Assert.Equal((false, "Yer yok."), await Within(finished));
            }
            File.Delete(path);
        }

        [Fact]
        public async Task FilesFromTheTechnicianLandWholeUnderUniqueNames()
        {
            var (relay, controller) = await ConnectAsync();
            // A GUID in the name keeps these files from clashing with anything already in
            // ReceivedFilesFolder.
            string name = "lorvinex-test-" + Guid.NewGuid().ToString("N");
            // A second download with the same name is expected under " (1)" before the extension.
            string first = Path.Combine(controller.ReceivedFilesFolder, name + ".bin"), second = Path.Combine(controller.ReceivedFilesFolder, name + " (1).bin");
            using (relay)
            using (controller)
            {
                await relay.EstablishSessionAsync(controller);
                foreach (string id in new[] { "t1", "t2" })
                {
                    // Filtering by ID keeps the first transfer's completion from satisfying the
                    // second transfer's wait.
                    var finished = Finished(controller, id);
                    await OfferAsync(relay, id, name + ".bin", Content.Length);
                    await relay.SendAsync(PacketCodec.EncodeFileTransferComplete(id, ContentHash));
                    Assert.True((await Within(finished)).Success);
                }
                Assert.Equal(Content, File.ReadAllBytes(first));
                Assert.Equal(Content, File.ReadAllBytes(second));
            }
            File.Delete(first);
            File.Delete(second);
        }

        [Fact]
        public async Task MismatchOrCancelLeavesNoFileBehind()
        {
            var (relay, controller) = await ConnectAsync();
            string name = "lorvinex-test-" + Guid.NewGuid().ToString("N") + ".bin";
            using (relay)
            using (controller)
            {
                await relay.EstablishSessionAsync(controller);
                var finished = Finished(controller, "bad");
                await OfferAsync(relay, "bad", name, Content.Length);
                // A 64-character hex string that is not Content's hash, so the completed download
                // must be rejected.
                await relay.SendAsync(PacketCodec.EncodeFileTransferComplete("bad", new string('0', 64)));
                Assert.False((await Within(finished)).Success);

                finished = Finished(controller, "cut");
                // Only one chunk is sent before the cancel, leaving a partial download.
                await OfferAsync(relay, "cut", name, ProtocolConstants.FileChunkSize);
                await relay.SendAsync(PacketCodec.EncodeFileTransferCancel("cut", "Vazgeçildi."));
                Assert.False((await Within(finished)).Success);
                // The wildcard covers the base name and any numbered variant, so neither the
                // rejected nor the cancelled transfer may leave a file.
                Assert.Empty(Directory.GetFiles(controller.ReceivedFilesFolder, name + "*"));
            }
        }
    }
}
