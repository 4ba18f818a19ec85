/*
 * Wraps the HslCommunication MqttClient so callers get plain events and a connection flag. Connect
 * builds a fresh library client for each call and wires its events to private handlers. Those
 * handlers keep State up to date and forward to the public events. Send checks State before it
 * publishes.
 */
using HslCommunication.MQTT;
using System;

namespace CommonMes.Mqtt
{
    /// <summary>
    /// Mqtt客户端
    /// </summary>
    public class Mqtt_Client
    {
        public event EventHandler OnClientConnected;

        public event EventHandler OnNetworkError;

        public event Action<string, byte[]> OnMqttMessageReceived;


        /// <summary>
        /// Replaced on every Connect. It stays null until the first Connect call.
        /// </summary>
        private MqttClient Client;

        /// <summary>
        /// Set true on connect or on any received message, and false on a network error or Close.
        /// </summary>
        public bool State { get; set; }

        public Mqtt_Client()
        {

        }
        /// <summary>
        /// 连接服务
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public void Connect(string ip, int port, string user, string pwd)
        {
            var options = new MqttConnectionOptions
            {
                IpAddress = ip, //连接的服务器地址
                Port = port,//端口号
                                 //资格验证的参数，用于登录权限的校验
                Credentials = new MqttCredential(user, pwd),
            };
            // Closes the previous connection first, so repeated Connect calls keep at most one
            // open client.
            Client?.ConnectClose();
            Client = new MqttClient(options);
            Client.OnClientConnected += Client_OnClientConnected;
            Client.OnMqttMessageReceived += Client_OnMqttMessageReceived;
            Client.OnNetworkError += Client_OnNetworkError;
            // The task is not awaited, so Connect returns before the connection exists. Success
            // shows up later through OnClientConnected.
            Client.ConnectServerAsync();
        }

        private void Client_OnMqttMessageReceived(MqttClient client, string topic, byte[] payload)
        {
            State = true;
            OnMqttMessageReceived?.Invoke(topic, payload);
        }

        private void Client_OnNetworkError(object sender, EventArgs e)
        {
            State = false;
            OnNetworkError?.Invoke(sender, e);
        }

        private void Client_OnClientConnected(MqttClient client)
        {
            State = true;
            // Subscribers get null for both sender and args and must not rely on them.
            OnClientConnected?.Invoke(null, null);
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="topic">主题</param>
        /// <param name="data">内容</param>
        /// <returns></returns>
        public bool Send(string topic, byte[] data)
        {
            // State starts false, so a Send before any successful connection returns false without
            // touching Client.
            if (!State)
            {
                return false;
            }
            MqttApplicationMessage message = new MqttApplicationMessage()
            {
                Payload = data,
                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                Topic = topic,
            };
            return Client.PublishMessage(message).IsSuccess;
        }

        /// <summary>
        /// 订阅主题
        /// </summary>
        public bool Subscribe(string topic)
        {
            return Client.SubscribeMessage(topic).IsSuccess;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            State = false;
            Client.ConnectClose();
        }


    }
}
