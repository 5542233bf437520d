/*
 * Runs a real ClientSessionController against a LoopbackRelay over a loopback WebSocket and checks
 * both the packets it sends and the events it raises. ConnectionTests cover registration,
 * generated IDs and passwords, reconnecting after a dropped link, and settings changes that must
 * be saved and pushed to the relay. SessionTests cover consent, session start and end, chat,
 * clipboard, elevation and the consent dialog's countdown. Most tests begin with ConnectAsync,
 * which leaves the controller registered as 987654321 with password 1234. Each event is turned
 * into a task before the action that raises it, and each wait is bounded by Within.
 */
using System;
using System.Threading.Tasks;
using LorviNex.Client.Config;
using LorviNex.Client.Network;
using LorviNex.Client.UI;
using LorviNex.Shared;
using Xunit;
using static LorviNex.Tests.LoopbackRelay;

namespace LorviNex.Tests
{
    /// <summary>
    /// Registration, credential generation, reconnection and saved-settings updates, each checked
    /// against what reaches the relay or ClientSettings.Load.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public async Task RegistersWithSavedIdAndKeepsTheAssignedOne()
        {
            // A bare relay rather than ConnectAsync, because this test needs its own settings and
            // must inspect the registration packet itself.
            using var relay = new LoopbackRelay();
            var settings = new ClientSettings { ServerUrl = relay.Url, CustomerName = "Acme", ClientId = "111 222 333" };
            // The second argument becomes the password that the registration packet carries.
            using var controller = new ClientSessionController(settings, "4321");
            // Only a status change with connected = true completes this task, so any earlier "not
            // connected" updates are ignored.
            var status = Event<bool>(h => controller.StatusChanged += (text, connected) => { if (connected) h(true); });
            // Subscribed before Start so that a fast confirmation cannot be missed.
            var confirmed = Event<string>(h => controller.ClientIdConfirmed += h);
            controller.Start();
            await relay.AcceptAsync();

            var reg = PacketCodec.DecodeClientRegister(await relay.NextAsync());
            Assert.Equal(("111222333", "4321", "Acme", Environment.MachineName), (reg.PreferredId, reg.Password, reg.CustomerName, reg.MachineName));

            // The relay assigns an ID that differs from the preferred one, and the controller must
            // adopt it.
            await relay.SendAsync(PacketCodec.EncodeClientRegistered("987654321", "1"));
            Assert.Equal("987654321", await Within(confirmed));
            Assert.True(await Within(status));
            Assert.Equal("987654321", controller.CurrentClientId);
            // Load reads from the scratch folder set up by LoopbackRelay's static constructor,
            // which proves the assigned ID was saved rather than only held in memory.
            Assert.Equal("987654321", ClientSettings.Load().ClientId);

            // The relay's Ping is answered with a Pong carrying the same timestamp.
            await relay.SendAsync(PacketCodec.EncodePing(42));
            Assert.Equal(42, PacketCodec.DecodePong(await relay.ExpectAsync(PacketType.Pong)));
        }

        [Fact]
        public void NewClientGetsAGeneratedIdAndPassword()
        {
            _ = Timeout; // LoopbackRelay's static constructor points saved settings at a scratch folder
            // A leading zero makes this ID invalid (see ClientIdRules), so the controller must
            // replace it and write the new ID back into this same settings object.
            var settings = new ClientSettings { ClientId = "012345678" };
            using var controller = new ClientSessionController(settings, null);
            Assert.True(ProtocolConstants.IsValidClientId(controller.CurrentClientId));
            Assert.Equal(controller.CurrentClientId, settings.ClientId);
            Assert.InRange(int.Parse(controller.CurrentPassword), 1000, 9999);
        }

        [Fact]
        public async Task LostConnectionEndsTheSessionAndReconnects()
        {
            var (relay, controller) = await ConnectAsync();
            using (relay)
            using (controller)
            {
                // Uses the default session ID "s1".
                await relay.EstablishSessionAsync(controller);
                var ended = Event<string>(h => controller.SessionEnded += h);
                var lost = Event<bool>(h => controller.StatusChanged += (text, connected) => { if (!connected) h(true); });
                // Closes the socket without a WebSocket close frame, so the controller notices
                // only through a read failure.
                relay.DropConnection();
                // Dropping the link must both end the session and report disconnected; two
                // separate tasks check each of these.
                await Within(ended);
                await Within(lost);
                Assert.False(controller.IsInActiveSession);

                // No new controller is created: the same controller reconnects on its own, and
                // AcceptAsync waits for it on the same listener.
                await relay.AcceptAsync();
                // On reconnect the preferred ID is the one assigned by the first registration, not
                // the empty ID from ConnectAsync's settings.
                Assert.Equal("987654321", PacketCodec.DecodeClientRegister(await relay.ExpectAsync(PacketType.ClientRegister)).PreferredId);
            }
        }

        [Fact]
        public async Task NewPasswordAndNameReachTheRelay()
        {
            var (relay, controller) = await ConnectAsync();
            using (relay)
            using (controller)
            {
                // The returned password must equal CurrentPassword, and it is pushed to the relay
                // at once as a ClientUpdateInfo.
                string pwd = controller.RegeneratePassword();
                Assert.Equal(controller.CurrentPassword, pwd);
                Assert.Equal(pwd, PacketCodec.DecodeClientUpdateInfo(await relay.NextAsync()).Password);

                // A name change sends another ClientUpdateInfo that still carries the regenerated
                // password, and the name is persisted as well.
                controller.UpdateCustomerName("Yeni Ad");
                var info = PacketCodec.DecodeClientUpdateInfo(await relay.NextAsync());
                Assert.Equal(("Yeni Ad", pwd), (info.CustomerName, info.Password));
                Assert.Equal("Yeni Ad", ClientSettings.Load().CustomerName);
            }
        }

        [Fact]
        public async Task NewServerUrlIsSavedAndConnectedTo()
        {
            var (relay, controller) = await ConnectAsync();
            using var other = new LoopbackRelay();
            using (relay)
            using (controller)
            {
                controller.UpdateServerUrl(other.Url + "/");
                await other.AcceptAsync();
                await other.ExpectAsync(PacketType.ClientRegister);
                Assert.Equal(other.Url, ClientSettings.Load().ServerUrl);

                // An empty URL falls back to the default, which is only checked in saved settings
                // because nothing listens there.
                controller.UpdateServerUrl("");
                Assert.Equal(ProtocolConstants.DefaultServerUrl, ClientSettings.Load().ServerUrl);
            }
        }
    }

    /// <summary>
    /// Session-level behaviour, driven by packets the relay sends and calls the test makes on the
    /// controller.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public async Task ConsentLeadsToASession()
        {
            var (relay, controller) = await ConnectAsync();
            using (relay)
            using (controller)
            {
                var asked = Event<IncomingConsentPacket>(h => controller.ConsentRequested += h);
                await relay.SendAsync(PacketCodec.EncodeIncomingConsent(new IncomingConsentPacket { SessionId = "s9", OperatorDisplayName = "Ayşe" }));
                // The consent request is surfaced as an event carrying the relay's session ID,
                // which the test echoes back in its decision.
                var consent = await Within(asked);
                await controller.SendConsentDecisionAsync(consent.SessionId, false, "Müşteri reddetti.");
                var refusal = PacketCodec.DecodeConsentResponse(await relay.NextAsync());
                Assert.Equal(("s9", false, "Müşteri reddetti."), (refusal.SessionId, refusal.Accepted, refusal.Reason));
                // A refusal must not open a session.
                Assert.False(controller.IsInActiveSession);

                await controller.SendConsentDecisionAsync("s9", true, "");
                Assert.True(PacketCodec.DecodeConsentResponse(await relay.NextAsync()).Accepted);
                // Accepting only sends the response; the session starts when the relay's
                // SessionEstablished arrives.
                await relay.EstablishSessionAsync(controller, "s9");
                Assert.True(controller.IsInActiveSession);
                // The operator name comes from the SessionEstablished packet that
                // EstablishSessionAsync sends.
                Assert.Equal("Ayşe", controller.ConnectedOperatorName);
            }
        }

        [Fact]
        public async Task EitherSideEndsTheSession()
        {
            var (relay, controller) = await ConnectAsync();
            using (relay)
            using (controller)
            {
                await relay.EstablishSessionAsync(controller, "s1");
                var ended = Event<string>(h => controller.SessionEnded += h);
                // First case: the relay ends the session, and its reason reaches SessionEnded
                // unchanged.
                await relay.SendAsync(PacketCodec.EncodeSessionEnded("s1", "Teknisyen bitirdi."));
                Assert.Equal("Teknisyen bitirdi.", await Within(ended));
                Assert.False(controller.IsInActiveSession);

                await relay.EstablishSessionAsync(controller, "s2");
                // A fresh task is needed because the previous one has already completed and would
                // return the old reason.
                ended = Event<string>(h => controller.SessionEnded += h);
                // Second case: the client ends the session, sending the active session ID with the
                // reason and raising SessionEnded locally too.
                await controller.DisconnectActiveSessionAsync("Müşteri kesti.");
                Assert.Equal(("s2", "Müşteri kesti."), PacketCodec.DecodeSessionEnded(await relay.NextAsync()));
                Assert.Equal("Müşteri kesti.", await Within(ended));
                Assert.False(controller.IsInActiveSession);
            }
        }

        [Fact]
        public async Task ChatGoesBothWays()
        {
            var (relay, controller) = await ConnectAsync();
            using (relay)
            using (controller)
            {
                var received = Event<ChatMessagePacket>(h => controller.ChatReceived += h);
                await relay.SendAsync(PacketCodec.EncodeChatMessage(new ChatMessagePacket { SenderName = "Ayşe", Text = "Merhaba" }));
                Assert.Equal("Merhaba", (await Within(received)).Text);

                long before = DateTime.UtcNow.Ticks;
                // UtcTicks is taken before and after this call, so the timestamp the controller
                // stamps on the message must fall between them.
                await controller.SendChatMessageAsync("Selam");
                var sent = PacketCodec.DecodeChatMessage(await relay.NextAsync());
                // Outgoing chat always uses the controller's fixed sender name, not anything the
                // test supplies.
                Assert.Equal(("Müşteri", "Selam"), (sent.SenderName, sent.Text));
                Assert.InRange(sent.UtcTicks, before, DateTime.UtcNow.Ticks);
            }
        }

        [Fact]
        public async Task ClipboardSyncsOnlyDuringASession()
        {
            var (relay, controller) = await ConnectAsync();
            using (relay)
            using (controller)
            {
                var remote = Event<string>(h => controller.RemoteClipboardReceived += h);
                await relay.SendAsync(PacketCodec.EncodeClipboardText("önce"));
                await controller.SendClipboardTextAsync("önce");
                // The chat message acts as a marker: if it is the next packet, then the clipboard
                // text sent just before it was held back.
                await controller.SendChatMessageAsync("sınır");
                Assert.Equal(PacketType.ChatMessage, PacketCodec.PeekType(await relay.NextAsync()));

                await relay.EstablishSessionAsync(controller);
                await relay.SendAsync(PacketCodec.EncodeClipboardText("uzak"));
                Assert.Equal("uzak", await Within(remote));
                await controller.SendClipboardTextAsync("yerel");
                Assert.Equal("yerel", PacketCodec.DecodeClipboardText(await relay.NextAsync()));
            }
        }

        [Fact]
        public async Task ElevationRequestAndNotice()
        {
            var (relay, controller) = await ConnectAsync();
            using (relay)
            using (controller)
            {
                var requested = Event<string>(h => controller.ElevationRequested += h);
                // The relay's reason text is passed to ElevationRequested as it arrived.
                await relay.SendAsync(PacketCodec.EncodeRequestElevation("Yönetici gerekli"));
                Assert.Equal("Yönetici gerekli", await Within(requested));

                await controller.NotifyElevatingAsync();
                // The notice carries the ID and password that ConnectAsync set up.
                Assert.Equal(("987654321", "1234"), PacketCodec.DecodeClientElevatingNotice(await relay.NextAsync()));
            }
        }

        [Fact]
        public void ConsentDialogRefusesWhenTheCountdownEnds()
        {
            using var dialog = new ConsentDialog(new IncomingConsentPacket { SessionId = "s", OperatorDisplayName = "Ayşe" });
            // With N = ConsentTimeoutSeconds, N − 1 ticks leave the dialog undecided and tick N
            // refuses; OnCountdownTick is called directly, so no timer or message loop is
            // involved.
            for (int i = 1; i < ProtocolConstants.ConsentTimeoutSeconds; i++) dialog.OnCountdownTick();
            Assert.Equal(System.Windows.Forms.DialogResult.None, dialog.DialogResult);
            dialog.OnCountdownTick();
            Assert.Equal(System.Windows.Forms.DialogResult.Cancel, dialog.DialogResult);
        }
    }
}
