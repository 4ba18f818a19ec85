// Stand-in for HslCommunication, which no registry here serves: an MQTT 3.1.1 server over TCP
// with the members that the project calls. Every connected client gets what the server publishes.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HslCommunication.MQTT
{
    public class MqttServer
    {
        private readonly List<MqttSession> sessions = new List<MqttSession>();
        private TcpListener listener;

        public event Action<MqttSession> OnClientConnected;
        public event Action<MqttSession> OnClientDisConnected;
        public event Action<MqttSession, MqttClientApplicationMessage> OnClientApplicationMessageReceive;

        /// <summary>
        /// Called with the session, client id, user name and password; 0 accepts the login.
        /// </summary>
        public event Func<MqttSession, string, string, string, int> ClientVerification;

        public int OnlineCount
        {
            get
            {
                lock (sessions)
                {
                    return sessions.Count;
                }
            }
        }

        public void ServerStart(int port)
        {
            var server = listener = new TcpListener(IPAddress.Any, port);
            server.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            server.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var session = new MqttSession(server.AcceptTcpClient());
                        new Thread(() => Serve(session)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // ServerClose stopped the listener.
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(MqttSession session)
        {
            bool online = false;
            try
            {
                byte[] body = MqttPacket.Read(session.Stream, out int header);
                int offset = 0;
                MqttPacket.ReadText(body, ref offset);
                int flags = body[offset + 1];
                offset += 4;
                string clientId = MqttPacket.ReadText(body, ref offset);
                if ((flags & 4) != 0)
                {
                    MqttPacket.ReadText(body, ref offset);
                    MqttPacket.ReadText(body, ref offset);
                }
                string user = (flags & 128) != 0 ? MqttPacket.ReadText(body, ref offset) : null;
                string password = (flags & 64) != 0 ? MqttPacket.ReadText(body, ref offset) : null;
                online = header >> 4 == 1 && (ClientVerification?.Invoke(session, clientId, user, password) ?? 0) == 0;
                // The session is listed before CONNACK, so a client that has its CONNACK gets
                // every later publish.
                lock (session.Stream)
                {
                    if (online)
                    {
                        lock (sessions)
                        {
                            sessions.Add(session);
                        }
                    }
                    MqttPacket.Write(session.Stream, 0x20, new byte[] { 0, (byte)(online ? 0 : 5) });
                }
                if (!online)
                {
                    return;
                }
                OnClientConnected?.Invoke(session);
                while (true)
                {
                    body = MqttPacket.Read(session.Stream, out header);
                    if (header >> 4 == 14)
                    {
                        break;
                    }
                    MqttPacket.Answer(session.Stream, header, body, (topic, payload) =>
                        OnClientApplicationMessageReceive?.Invoke(session, new MqttClientApplicationMessage { Topic = topic, Payload = payload }));
                }
            }
            catch (Exception)
            {
                // The socket was lost.
            }
            finally
            {
                session.Tcp.Close();
                if (online)
                {
                    lock (sessions)
                    {
                        sessions.Remove(session);
                    }
                    OnClientDisConnected?.Invoke(session);
                }
            }
        }

        public void PublishAllClientTopicPayload(string topic, byte[] payload, bool retain)
        {
            MqttSession[] online;
            lock (sessions)
            {
                online = sessions.ToArray();
            }
            foreach (var session in online)
            {
                try
                {
                    MqttPacket.Write(session.Stream, retain ? 0x31 : 0x30, MqttPacket.Text(topic), payload);
                }
                catch (Exception)
                {
                    // That session is ending; its own thread takes it out.
                }
            }
        }

        public void ServerClose()
        {
            listener?.Stop();
            lock (sessions)
            {
                sessions.ForEach(session => session.Tcp.Close());
            }
        }
    }
}
