/*
 * Runs a TCP client that exchanges JSON text frames ended by <EOF> with a server and reports
 * connection events to a host as JSON strings. ConnectToServer starts an asynchronous connect;
 * CallbackConnect then starts the receive loop and sends connect_req. CallbackReceive splits
 * incoming text into frames and turns connect_res, disconnect_res and other messages into open,
 * close and message events. A one-second timer sends heartbeat_req, reconnects when unconnected
 * and drops a link whose last heartbeat_res is three minutes old.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Net.NetworkInformation;
using System.Timers;

namespace TelteVio {
    /// <summary>
    /// Per-connection state shared by every callback: the socket, the receive buffer, text decoded
    /// so far in sb until a whole frame arrives, the session id (NA until connect_res) and the time
    /// of the last heartbeat_res, which starts at creation time.
    /// </summary>
    public class ClientInfoTcp {
        public Socket clientSocket;
        public string sendbuffer = "";
        public const int BufferSize = 1024;
        public byte[] buffer = new byte[BufferSize];
        public string sessionId = "NA";
        public DateTime heartbeat = DateTime.UtcNow;
        public StringBuilder sb = new StringBuilder();
        public Decoder decoder = Encoding.UTF8.GetDecoder();
    }
    public class ObterexAsyncClientTcp {
        public onWriteException handlerWriteException;
        public onCustomEvent handlerCustomEvent;
        public onWriteLine handlerWriteLine;
        private Timer _tmrHeartbeat;
        private string _serverIp;
        private string _serverPort;
        private int _tickCount;
        private ClientInfoTcp clientInfo;
        /// <summary>
        /// True from the start of a connect attempt until CallbackConnect or a failure clears it;
        /// while it is set, ConnectToServer returns true and does nothing.
        /// </summary>
        private bool _bConnectRun;
        /// <summary>
        /// Set before disconnect_req is sent, so a failing send that calls DisconnectFromServer
        /// again returns at once instead of recursing; cleared when CallbackDisconnect sees the
        /// socket closed, or on an error.
        /// </summary>
        private bool _bDisconnectRun;
        public ObterexAsyncClientTcp() {
            this.handlerCustomEvent = null;
            this.handlerWriteException = null;
            this.handlerWriteLine = null;

            this.clientInfo = new ClientInfoTcp();
            clientInfo.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this._tickCount = 0;

            this._tmrHeartbeat = new Timer();
            this._tmrHeartbeat.Interval = 1000.00; /// Heartbeat Interval Time
            this._tmrHeartbeat.Elapsed += _tmrHeartbeat_Elapsed;
            // The timer runs from construction, before any connect, and Elapsed runs on pool
            // threads alongside the socket callbacks.
            this._tmrHeartbeat.Start();

            this._bConnectRun = false;
            this._bDisconnectRun = false;
        }
        public delegate void onCustomEvent(string sJson);
        private void CallbackCustomEvent(string sJson) {
            if (this.handlerCustomEvent != null) {
                this.handlerCustomEvent(sJson);
            }
        }
        public delegate void onWriteLine(string message, int level = 1);
        private void CallbackWriteLine(string message, int level = 1) {
            if (this.handlerWriteLine != null) {
                this.handlerWriteLine(message, level);
            }
        }
        public delegate void onWriteException(string message, string stacktrace = "", int level = 1);
        private void CallbackWriteException(string message, string stacktrace = "", int level = 1) {
            if (this.handlerWriteException != null) {
                this.handlerWriteException(message, stacktrace, level);
            }
        }
        /// <summary>
        /// True means a connect is under way, the socket is already connected or a connect was just
        /// started; it does not mean the link is up, and the outcome arrives in CallbackConnect. An
        /// unparsable or null address or port, as at a timer tick before any connect, throws into
        /// the catch and returns false.
        /// </summary>
        public bool ConnectToServer(string serverIp, string serverPort) {
            try {
                if (this._bConnectRun == true)
                    return true;
                if (this.clientInfo.clientSocket.Connected == false) {
                    this._bConnectRun = true;
                    this._serverIp = serverIp;
                    this._serverPort = serverPort;
                    IPAddress ip = System.Net.IPAddress.Parse(serverIp.Trim());
                    int nPort = System.Convert.ToInt32(serverPort.Trim());
                    IPEndPoint ipep = new IPEndPoint(ip, nPort);
                    clientInfo.clientSocket.BeginConnect(ipep, new
                        AsyncCallback(CallbackConnect), clientInfo.clientSocket);
                }
                return true;
            } catch(Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
                // A socket that has thrown can't be reused for connecting, so it is closed and a
                // fresh one is made before the next attempt.
                this.clientInfo.clientSocket.Close();
                this.clientInfo.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this._bConnectRun = false;
            }
            return false;
        }

        /// <summary>
        /// Returns false only when an exception is caught; when the socket is not connected it
        /// still returns true and raises no event.
        /// </summary>
        public bool DisconnectFromServer() {
            try {
                if (this._bDisconnectRun == true)
                    return true;
                if (clientInfo != null) {
                    if (clientInfo.clientSocket.Connected == true) {
                        this._bDisconnectRun = true;
                        JObject jProtocol = new JObject();
                        jProtocol.Add("protocol", "disconnect_req");
                        this.SendJson(jProtocol.ToString());
                        // BeginDisconnect with reuseSocket true leaves the socket usable for the
                        // timer's later reconnect.
                        clientInfo.clientSocket.BeginDisconnect(true, new
                        AsyncCallback(CallbackDisconnect), clientInfo.clientSocket);
                    }
                    return true;
                }
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
                // Passing null lets CallbackDisconnect raise the close event when the socket is
                // already down.
                this.CallbackDisconnect(null);
                this._bDisconnectRun = false;
            }
            return false;
        }

        /// <summary>
        /// Appends the &lt;EOF&gt; terminator, which is also what CallbackReceive splits incoming
        /// frames on. Returns false without raising anything when unconnected; a send that throws
        /// reports the exception and drops the link.
        /// </summary>
        public bool SendJson(string data) {
            try {
                if (clientInfo.clientSocket.Connected == false) {
                    return false;
                }
                clientInfo.sendbuffer = data;
                Byte[] byteData = System.Text.Encoding.UTF8.GetBytes(data + "<EOF>");
                clientInfo.clientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new
                    AsyncCallback(CallbackSend), clientInfo);
                return true;
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
                this.DisconnectFromServer();
            }
            return false;
        }

        // Send : open, close, message
        private bool NotifyParent(string sEventType, string sMsg, string sParam1, string sParam2) {
            // Every event carries event and message; open adds host and port, close adds
            // close_type, and any other event type yields an empty object.
            try {
                JObject jParent = new JObject();
                if (sEventType == "open") {
                    // open
                    jParent.Add("event", sEventType);
                    jParent.Add("message", sMsg);
                    jParent.Add("host", sParam1);
                    jParent.Add("port", sParam2);
                } else if (sEventType == "close") {
                    // close
                    jParent.Add("event", sEventType);
                    jParent.Add("message", sMsg);
                    jParent.Add("close_type", sParam1);
                } else if (sEventType == "message") {
                    // message
                    jParent.Add("event", sEventType);
                    jParent.Add("message", sMsg);
                }
                this.CallbackCustomEvent(jParent.ToString());
                return true;
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
            }
            return false;
        }

        private void CallbackConnect(IAsyncResult ar) {
            try {
                // A failed connect lands here still unconnected; the host gets a close event, a
                // fresh socket replaces the closed one and the connect is tried again from this
                // callback.
                if (this.clientInfo.clientSocket.Connected == false) {
                    this.NotifyParent("close", "Disconnected code(1)", "0", "");
                    this.clientInfo.clientSocket.Close();
                    this.clientInfo.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    this._bConnectRun = false;

                    ConnectToServer(this._serverIp, this._serverPort);
                    return ;
                }
                // When EndConnect throws, the catch reports it and clears _bConnectRun without
                // retrying.
                if (ar != null)
                    clientInfo.clientSocket.EndConnect(ar);
                // The receive loop is started before connect_req is sent, so CallbackReceive is
                // already reading when connect_res comes back.
                clientInfo.clientSocket.BeginReceive(clientInfo.buffer, 0, clientInfo.buffer.Length, SocketFlags.None, new AsyncCallback(CallbackReceive), clientInfo);

                JObject jProtocol = new JObject();
                jProtocol.Add("protocol", "connect_req");
                this.SendJson(jProtocol.ToString());
                this._bConnectRun = false;
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
                this._bConnectRun = false;
            }
        }
        private void CallbackDisconnect(IAsyncResult ar) {
            try {
                if (this.clientInfo.clientSocket.Connected == false) {
                    this.NotifyParent("close", "Disconnected code(2)", "0", "");
                    this._bDisconnectRun = false;
                }
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
                this._bDisconnectRun = false;
            }
        }

        private void CallbackSend(IAsyncResult ar) {
            try {
                clientInfo.clientSocket.EndSend(ar);
                // Skipping text that contains heartbeat keeps the once-a-minute heartbeat_req out
                // of the log.
                if (clientInfo.sendbuffer.IndexOf("heartbeat") < 0)
                    CallbackWriteLine(clientInfo.sendbuffer, 1);
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
                this.DisconnectFromServer();
            }
        }

        private void CallbackReceive(IAsyncResult ar) {
            string sMessage = "";
            bool bStopReceive = false;
            try {
                Socket socket = clientInfo.clientSocket;
                Int32 nReceived = socket.EndReceive(ar);
                if (nReceived > 0) {
                    // Incoming bytes are UTF-8, as SendJson's outgoing text is; the decoder keeps
                    // a character whose bytes are split over two reads.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(nReceived)];
                    clientInfo.sb.Append(chars, 0, clientInfo.decoder.GetChars(clientInfo.buffer, 0, nReceived, chars, 0));
                    // Handles each complete frame in sb and leaves a partial one for the next
                    // read. For sb holding A<EOF>B, sMessage is A, Remove takes 1 + 5 characters
                    // (5 is the length of <EOF>), and B waits for more bytes.
                    while (clientInfo.sb.ToString().IndexOf("<EOF>") > -1) {
                        sMessage = clientInfo.sb.ToString();
                        sMessage = sMessage.Substring(0, sMessage.IndexOf("<EOF>"));
                        clientInfo.sb.Remove(0, sMessage.Length + 5);
                        if (sMessage.IndexOf("heartbeat") < 0)
                            CallbackWriteLine(sMessage, 1);
                        // A frame that isn't JSON, or that has no protocol field, throws here or
                        // just below and ends in the catch, which drops the link.
                        JObject jReceive = JsonConvert.DeserializeObject<JObject>(sMessage);
                        if (jReceive["protocol"].ToString() == "connect_res") {
                            clientInfo.sessionId = jReceive["session_id"].ToString();
                            IPEndPoint ipep = (IPEndPoint)clientInfo.clientSocket.RemoteEndPoint;
                            this.NotifyParent("open", "Connected to server", ipep.Address.ToString(), ipep.Port.ToString());
                        } else if (jReceive["protocol"].ToString() == "disconnect_res") {
                            this.NotifyParent("close", jReceive["reason"].ToString(), jReceive["code"].ToString(), "");
                            // A code of zero or more also closes this side; a negative code only
                            // raises the close event.
                            if (int.Parse(jReceive["code"].ToString()) >= 0) {
                                // my disconnect accept
                                this.DisconnectFromServer();
                            }
                        } else if (jReceive["protocol"].ToString() == "heartbeat_res") {
                            clientInfo.heartbeat = DateTime.UtcNow;
                        } else {
                            this.NotifyParent("message", sMessage, "", "");
                        }
                        // After disconnect_res no new read is posted, but frames already in sb are
                        // still handled by the loop.
                        if (jReceive["protocol"].ToString() == "disconnect_res")
                            bStopReceive = true;
                    }
                    if (!bStopReceive)
                        socket.BeginReceive(clientInfo.buffer, 0, ClientInfoTcp.BufferSize, SocketFlags.None, new AsyncCallback(CallbackReceive), clientInfo);
                } else {
                    // A read of 0 bytes means the peer closed, so the link is closed here too and
                    // CallbackDisconnect raises the close event.
                    this.DisconnectFromServer();
                }
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
                this.DisconnectFromServer();
                this.NotifyParent("close", "Disconnected code(2)", "0", "");
            }
        }
        /// <summary>
        /// Runs once a second, so _tickCount counts seconds. Ticks 30, 60, 90 and so on check
        /// staleness, and ticks 60, 120 and so on send a heartbeat or reconnect. At tick 60 both
        /// apply and the staleness check comes first, so a stale link is dropped without a
        /// heartbeat that tick. A stale link is caught 180 to 210 seconds after the last
        /// heartbeat_res.
        /// </summary>
        private void _tmrHeartbeat_Elapsed(object sender, ElapsedEventArgs ee) {
            try {
                this._tickCount++;


                /// 3 mins not received from server. it is fake connection
                if (this._tickCount % 30 == 0) {
                    if ((DateTime.UtcNow - this.clientInfo.heartbeat).TotalSeconds >= 180.0) {
                        // Resetting the time first keeps the next 30-second check from firing
                        // again while the link is torn down and rebuilt.
                        this.clientInfo.heartbeat = DateTime.UtcNow;
                        this.DisconnectFromServer();
                        return;
                    }
                }

                /// 1 min send heartbeat message
                if (this._tickCount % 60 == 0) {
                    if (this.clientInfo.clientSocket.Connected == true) {
                        JObject jProtocol = new JObject();
                        jProtocol.Add("protocol", "heartbeat_req");
                        this.SendJson(jProtocol.ToString());
                    } else {
                        // This is the reconnect path after any disconnect, and it uses the address
                        // from the last ConnectToServer call.
                        this.ConnectToServer(this._serverIp, this._serverPort);
                    }
                }
            } catch (Exception e) {
                this.CallbackWriteException(e.Message, e.StackTrace, 1);
            }
        }
    }
}
