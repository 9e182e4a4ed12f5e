// Stands in for the program's server, which can't be had here. It speaks the client's framing
// (UTF-8 JSON messages ended by <EOF>) on 127.0.0.1, answers connect_req, heartbeat_req and
// disconnect_req, echoes any other message, and sends each console line to every client.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SocketServer {
    public class Server {
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private int _lastSessionId = 0;

        public static void Main(string[] args) {
            int nPort = args.Length > 0 ? int.Parse(args[0]) : 5000;
            Server server = new Server();
            server.Start(nPort);
            Console.WriteLine("Listening on 127.0.0.1:" + nPort + "; each line typed here goes to every client.");
            string sLine;
            while ((sLine = Console.ReadLine()) != null) {
                server.Broadcast(sLine);
            }
            server.Stop();
        }

        public void Start(int nPort) {
            _listener = new TcpListener(IPAddress.Loopback, nPort);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop() {
            _listener.Stop();
            lock (_clients) {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        public void Broadcast(string sJson) {
            lock (_clients) {
                foreach (TcpClient client in _clients) {
                    try {
                        Send(client, sJson);
                    } catch (Exception e) {
                        Console.WriteLine("Send failed: " + e.Message);
                    }
                }
            }
        }

        private void AcceptLoop() {
            try {
                while (true) {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            } catch (Exception) {
                // Stop closed the listener, during or between accepts.
            }
        }

        private void Serve(TcpClient client) {
            string sSessionId = Interlocked.Increment(ref _lastSessionId).ToString();
            // A decoder keeps a character whose bytes are split over two reads.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[1024];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            // What follows the last <EOF> waits here for the next read.
            string sText = "";
            try {
                NetworkStream stream = client.GetStream();
                int nRead;
                while ((nRead = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    sText += new string(chars, 0, decoder.GetChars(buffer, 0, nRead, chars, 0));
                    int nEnd;
                    while ((nEnd = sText.IndexOf("<EOF>")) > -1) {
                        Send(client, Answer(sText.Substring(0, nEnd), sSessionId));
                        sText = sText.Substring(nEnd + 5);
                    }
                }
            } catch (Exception e) {
                Console.WriteLine("Client " + sSessionId + ": " + e.Message);
            }
            lock (_clients)
                _clients.Remove(client);
            client.Close();
        }

        private static string Answer(string sMessage, string sSessionId) {
            JObject jAnswer = new JObject();
            switch ((string)JObject.Parse(sMessage)["protocol"]) {
                case "connect_req":
                    jAnswer.Add("protocol", "connect_res");
                    jAnswer.Add("session_id", sSessionId);
                    break;
                case "heartbeat_req":
                    jAnswer.Add("protocol", "heartbeat_res");
                    break;
                case "disconnect_req":
                    jAnswer.Add("protocol", "disconnect_res");
                    jAnswer.Add("reason", "Client asked to disconnect");
                    jAnswer.Add("code", 0);
                    break;
                default:
                    return sMessage;
            }
            return jAnswer.ToString();
        }

        private static void Send(TcpClient client, string sJson) {
            byte[] byteData = Encoding.UTF8.GetBytes(sJson + "<EOF>");
            lock (client)
                client.GetStream().Write(byteData, 0, byteData.Length);
        }
    }
}
