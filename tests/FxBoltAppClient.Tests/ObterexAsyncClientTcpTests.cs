/*
 * Tests ObterexAsyncClientTcp against a live peer on the loopback address. That peer is either the
 * SocketServer Server or a bare TcpListener whose bytes the test writes and reads itself. The
 * client's handlerCustomEvent parses each event into a BlockingCollection, and Next waits there
 * for the event kind a step expects. Messages on the wire are UTF-8 JSON, each ended by <EOF>.
 * HeartbeatTests reuses the helpers of the first class, which are internal for that reason.
 */
using Newtonsoft.Json.Linq;
using SocketServer;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TelteVio;
using Xunit;

namespace FxBoltAppClient.Tests {
    public class ObterexAsyncClientTcpTests {
        internal static ObterexAsyncClientTcp NewClient(BlockingCollection<JObject> events) {
            ObterexAsyncClientTcp client = new ObterexAsyncClientTcp();
            client.handlerCustomEvent = sJson => events.Add(JObject.Parse(sJson));
            return client;
        }

        // Takes events until one of the given kind arrives, skipping the others.
        internal static JObject Next(BlockingCollection<JObject> events, string sEvent) {
            // Each TryTake waits up to 10 seconds, so the limit restarts after every skipped
            // event. Events of other kinds are thrown away.
            while (events.TryTake(out JObject jEvent, TimeSpan.FromSeconds(10))) {
                if ((string)jEvent["event"] == sEvent)
                    return jEvent;
            }
            throw new TimeoutException("no " + sEvent + " event");
        }

        internal static int FreePort() {
            // Port 0 makes the system pick a free port. The listener is stopped at once, so the
            // port is free again when the test uses it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        internal static void ReadUntil(NetworkStream stream, string sText) {
            StringBuilder sb = new StringBuilder();
            byte[] buffer = new byte[1024];
            // 90000 ms gives 90 seconds, longer than the minute the heartbeat test waits. A read
            // that times out throws and fails the test.
            stream.ReadTimeout = 90000;
            // The search runs on all the text read so far, so a marker split across two reads is
            // still found.
            while (sb.ToString().IndexOf(sText) < 0) {
                int nRead = stream.Read(buffer, 0, buffer.Length);
                Assert.True(nRead > 0, "closed before " + sText);
                sb.Append(Encoding.UTF8.GetString(buffer, 0, nRead));
            }
        }

        private static void Write(NetworkStream stream, string sText) {
            byte[] byteData = Encoding.UTF8.GetBytes(sText);
            stream.Write(byteData, 0, byteData.Length);
            // The whole buffer goes out in a single Write, so a frame written with this call is
            // never split by the test itself.
            stream.Flush();
        }

        [Fact]
        public void ConnectsSendsAndDisconnectsThroughTheServer() {
            int nPort = FreePort();
            Server server = new Server();
            server.Start(nPort);
            try {
                BlockingCollection<JObject> events = new BlockingCollection<JObject>();
                ObterexAsyncClientTcp client = NewClient(events);
                string sError = null;
                client.handlerWriteException = (sMessage, sStack, nLevel) => sError = sMessage;

                // An empty host makes ConnectToServer return false and report the error through
                // handlerWriteException.
                Assert.False(client.ConnectToServer("", nPort.ToString()));
                Assert.NotNull(sError);

                Assert.True(client.ConnectToServer("127.0.0.1", nPort.ToString()));
                // The open event gives back the host and the port as the strings that were passed
                // in.
                JObject jOpen = Next(events, "open");
                Assert.Equal("127.0.0.1", (string)jOpen["host"]);
                Assert.Equal(nPort.ToString(), (string)jOpen["port"]);

                // The "é" checks the UTF-8 round trip. The server echoes any protocol it does not
                // know unchanged, so the message event must carry exactly this text.
                string sQuote = "{\"protocol\":\"quote\",\"text\":\"café\"}";
                Assert.True(client.SendJson(sQuote));
                Assert.Equal(sQuote, (string)Next(events, "message")["message"]);

                Assert.True(client.DisconnectFromServer());
                Next(events, "close");
            } finally {
                server.Stop();
            }
        }

        [Fact]
        public void RefusedConnectTriesAgainAndAClosedLinkRaisesClose() {
            int nPort = FreePort();
            BlockingCollection<JObject> events = new BlockingCollection<JObject>();
            ObterexAsyncClientTcp client = NewClient(events);

            Assert.True(client.ConnectToServer("127.0.0.1", nPort.ToString()));
            // Nothing listens on the port yet, so the connection is refused, yet ConnectToServer
            // still returned true.
            Assert.Equal("Disconnected code(1)", (string)Next(events, "close")["message"]);

            Server server = new Server();
            server.Start(nPort);
            try {
                // The open event after the server starts shows that the client tried again on its
                // own.
                Next(events, "open");
                // The server closing the link ends the read with 0 bytes.
                server.Stop();
                Next(events, "close");
            } finally {
                // The client is told to disconnect before the server stops, however the try ends.
                client.DisconnectFromServer();
                server.Stop();
            }
        }

        [Fact]
        public void SplitsFramesAndReportsANegativeDisconnectOnly() {
            // A bare listener lets the test decide exactly which bytes reach the client, and how
            // they are split.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BlockingCollection<JObject> events = new BlockingCollection<JObject>();
            ObterexAsyncClientTcp client = NewClient(events);
            client.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            using (TcpClient peer = listener.AcceptTcpClient()) {
                NetworkStream stream = peer.GetStream();
                // The client is receiving once it has sent connect_req.
                ReadUntil(stream, "connect_req");
                // One write holds three whole frames and the start of a fourth. The fourth frame's
                // "é" and its <EOF> come in later writes.
                Write(stream, "{\"protocol\":\"a\"}<EOF>{\"protocol\":\"heartbeat_res\"}<EOF>{\"protocol\":\"b\"}<EOF>{\"protocol\":\"c");
                // The two bytes of "é" come in two reads.
                stream.WriteByte(0xC3);
                // The pause makes it likely that the two bytes of "é" arrive in separate reads.
                Thread.Sleep(200);
                stream.WriteByte(0xA9);
                Write(stream, "\"}<EOF>");
                // Next skips every kind of event but message, so this order shows that
                // heartbeat_res is not passed on as a message. Had it been, the second message
                // would be heartbeat_res, not b.
                foreach (string sName in new[] { "a", "b", "cé" })
                    Assert.Equal(sName, (string)JObject.Parse((string)Next(events, "message")["message"])["protocol"]);

                // A code of -1 raises a close event whose message is the reason and whose
                // close_type is the code, as a string.
                Write(stream, "{\"protocol\":\"disconnect_res\",\"reason\":\"maintenance\",\"code\":-1}<EOF>");
                JObject jClose = Next(events, "close");
                Assert.Equal("maintenance", (string)jClose["message"]);
                Assert.Equal("-1", (string)jClose["close_type"]);
                // The link stays up: the client can still send.
                Assert.True(client.SendJson("{\"protocol\":\"still_here\"}"));
                // The frame reaching the peer shows that the send went out over the same link.
                ReadUntil(stream, "still_here");
            }
            listener.Stop();
        }
    }

    // In a class of its own, so that its minute runs beside the other tests.
    public class HeartbeatTests {
        [Fact]
        public void SendsAHeartbeatEverySixtyTicks() {
            // The peer never answers. The test passes once heartbeat_req shows up in the bytes
            // after connect_req, within ReadUntil's 90 seconds.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ObterexAsyncClientTcp client = ObterexAsyncClientTcpTests.NewClient(new BlockingCollection<JObject>());
            client.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            using (TcpClient peer = listener.AcceptTcpClient()) {
                ObterexAsyncClientTcpTests.ReadUntil(peer.GetStream(), "heartbeat_req");
            }
            listener.Stop();
        }
    }
}
