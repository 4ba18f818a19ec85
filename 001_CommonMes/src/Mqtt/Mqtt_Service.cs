/*
 * Hosts an in-process MQTT broker through the HslCommunication MqttServer. Clients are admitted
 * only with the configured User and Password. Every message a client publishes is forwarded
 * through OnMqttMessageReceived. The constructor wires all server handlers, so Listen can start
 * accepting at once.
 */
using HslCommunication.MQTT;
using System;

namespace CommonMes.Mqtt
{
    public class Mqtt_Service
    {
        public event EventHandler OnConnectedState;
        public event Action<string, byte[]> OnMqttMessageReceived;
        public string User { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Computed live from the server's online count, so it is true while at least one client is
        /// connected.
        /// </summary>
        public bool State
        {
            get
            {
                return MqttServer.OnlineCount > 0;
            }
        }


        private MqttServer MqttServer = new MqttServer();

        public Mqtt_Service()
        {
            MqttServer.OnClientConnected += MqttServer_OnClientConnected;
            MqttServer.OnClientDisConnected += MqttServer_OnClientDisConnected;
            MqttServer.ClientVerification += MqttServer_ClientVerification;
            MqttServer.OnClientApplicationMessageReceive += MqttServer_OnClientApplicationMessageReceive;
        }

        public void Listen(int port)
        {
            MqttServer.ServerStart(port);
        }

        public void Close()
        {
            MqttServer.ServerClose();
        }

        private void MqttServer_OnClientApplicationMessageReceive(MqttSession session, MqttClientApplicationMessage message)
        {
            // Raised for every topic. No topic filtering happens here.
            OnMqttMessageReceived?.Invoke(message.Topic, message.Payload);
        }
        /// <summary>
        /// Returns 0 to accept the client; any other value refuses it. The comparison uses string
        /// ==, so if User and Password are left null, a client that sends no user name or password
        /// also matches.
        /// </summary>
        private int MqttServer_ClientVerification(MqttSession mqttSession, string clientId, string userName, string password)
        {
            if (userName == User && password == Password)
            {
                return 0;
            
            }
            else
            {
                return 1;
            }
        }

        private void MqttServer_OnClientDisConnected(MqttSession session)
        {
            // The same event fires for connects and disconnects, with null sender and args.
            // Listeners read State to learn which happened.
            OnConnectedState?.Invoke(null, null);
        }

        private void MqttServer_OnClientConnected(MqttSession session)
        {
            OnConnectedState?.Invoke(null, null);
        }

        /// <summary>
        /// 服务器主动发送消息到所有已连接的客户端
        /// </summary>
        /// <param name="topic">主题名称</param>
        /// <param name="data">发送的数据信息</param>
        public  void Send(string topic, byte[] data)
        {
            MqttServer.PublishAllClientTopicPayload(topic, data, false);
        }





    }
}
