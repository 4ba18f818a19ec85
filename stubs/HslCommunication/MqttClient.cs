// Stand-in for HslCommunication, which no registry here serves: an MQTT 3.1.1 client over TCP
// with the members that the project calls.
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace HslCommunication.MQTT
{
    public class MqttClient
    {
        private readonly MqttConnectionOptions options;
        private readonly ConcurrentDictionary<int, ManualResetEventSlim> waiting = new ConcurrentDictionary<int, ManualResetEventSlim>();
        private TcpClient tcp;
        private NetworkStream stream;
        private bool closing;
        private int packetId;

        public MqttClient(MqttConnectionOptions options)
        {
            this.options = options;
        }

        public event Action<MqttClient> OnClientConnected;
        public event Action<MqttClient, string, byte[]> OnMqttMessageReceived;
        public event EventHandler OnNetworkError;

        /// <summary>
        /// Sends CONNECT with a clean session and reads CONNACK; on success starts reading in the
        /// background.
        /// </summary>
        public Task<OperateResult> ConnectServerAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    tcp = new TcpClient();
                    tcp.Connect(options.IpAddress, options.Port);
                    stream = tcp.GetStream();
                    string user = options.Credentials?.UserName, password = options.Credentials?.Password;
                    int flags = 2 | (user != null ? 128 : 0) | (password != null ? 64 : 0);
                    MqttPacket.Write(stream, 0x10, MqttPacket.Text("MQTT"), new byte[] { 4, (byte)flags, 0, 0 },
                        MqttPacket.Text(Guid.NewGuid().ToString("N").Substring(0, 20)),
                        user != null ? MqttPacket.Text(user) : new byte[0], password != null ? MqttPacket.Text(password) : new byte[0]);
                    byte[] connack = MqttPacket.Read(stream, out int header);
                    if (header >> 4 != 2 || connack[1] != 0)
                    {
                        throw new Exception("The server refused the connection, return code " + connack[1] + ".");
                    }
                    closing = false;
                    new Thread(Receive) { IsBackground = true }.Start();
                    OnClientConnected?.Invoke(this);
                    return new OperateResult { IsSuccess = true };
                }
                catch (Exception ex)
                {
                    tcp.Close();
                    return new OperateResult { Message = ex.Message };
                }
            });
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    byte[] body = MqttPacket.Read(stream, out int header);
                    if (header >> 4 == 4 || header >> 4 == 7 || header >> 4 == 9)
                    {
                        if (waiting.TryGetValue(body[0] << 8 | body[1], out var done))
                        {
                            done.Set();
                        }
                    }
                    else
                    {
                        MqttPacket.Answer(stream, header, body, (topic, payload) => OnMqttMessageReceived?.Invoke(this, topic, payload));
                    }
                }
            }
            catch (Exception)
            {
                if (!closing)
                {
                    OnNetworkError?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Succeeds once the message's QoS handshake has finished, within five seconds.
        /// </summary>
        public OperateResult PublishMessage(MqttApplicationMessage message)
        {
            int qos = (int)message.QualityOfServiceLevel, id = Interlocked.Increment(ref packetId) % 65535 + 1;
            var done = waiting[id] = new ManualResetEventSlim();
            try
            {
                MqttPacket.Write(stream, 0x30 | qos << 1, MqttPacket.Text(message.Topic), qos > 0 ? MqttPacket.Id(id) : new byte[0], message.Payload);
                return qos == 0 || done.Wait(5000) ? new OperateResult { IsSuccess = true } : new OperateResult { Message = "No acknowledgement within five seconds." };
            }
            catch (Exception ex)
            {
                return new OperateResult { Message = ex.Message };
            }
            finally
            {
                waiting.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Succeeds once the server acknowledges the topic, within five seconds.
        /// </summary>
        public OperateResult SubscribeMessage(string topic)
        {
            int id = Interlocked.Increment(ref packetId) % 65535 + 1;
            var done = waiting[id] = new ManualResetEventSlim();
            MqttPacket.Write(stream, 0x82, MqttPacket.Id(id), MqttPacket.Text(topic), new byte[] { 2 });
            bool acknowledged = done.Wait(5000);
            waiting.TryRemove(id, out _);
            return new OperateResult { IsSuccess = acknowledged };
        }

        public void ConnectClose()
        {
            closing = true;
            try
            {
                MqttPacket.Write(stream, 0xE0);
            }
            catch (Exception)
            {
            }
            tcp?.Close();
        }
    }
}
