// Stand-in for HslCommunication, which no registry here serves: the MQTT 3.1.1 types that the
// project calls, and the packet framing that MqttClient and MqttServer share.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace HslCommunication
{
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
        /// <summary>Why the operation failed.</summary>
        public string Message { get; set; }
    }
}

namespace HslCommunication.MQTT
{
    public class MqttCredential
    {
        public MqttCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    public class MqttConnectionOptions
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public MqttCredential Credentials { get; set; }
    }

    public enum MqttQualityOfServiceLevel
    {
        /// <summary>
        /// This stub defines only ExactlyOnce, while HslCommunication's enum also has AtMostOnce
        /// and AtLeastOnce.
        /// </summary>
        ExactlyOnce = 2,
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttClientApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
    }

    /// <summary>
    /// The server's handle on one connected client.
    /// </summary>
    public class MqttSession
    {
        internal MqttSession(TcpClient tcp)
        {
            Tcp = tcp;
            Stream = tcp.GetStream();
        }

        internal TcpClient Tcp { get; }
        internal NetworkStream Stream { get; }
    }

    /// <summary>
    /// A packet is its first byte (type and flags), its remaining length and its body.
    /// </summary>
    internal static class MqttPacket
    {
        public static void Write(Stream stream, int header, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(part => part).ToArray();
            var packet = new MemoryStream();
            packet.WriteByte((byte)header);
            int length = body.Length;
            do
            {
                int digit = length % 128;
                length /= 128;
                packet.WriteByte((byte)(length > 0 ? digit | 128 : digit));
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            lock (stream)
            {
                packet.WriteTo(stream);
            }
        }

        public static byte[] Read(Stream stream, out int header)
        {
            header = ReadExactly(stream, 1)[0];
            int length = 0, shift = 0, digit;
            do
            {
                digit = ReadExactly(stream, 1)[0];
                length |= (digit & 127) << shift;
                shift += 7;
            } while ((digit & 128) != 0);
            return ReadExactly(stream, length);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, got; read < count; read += got)
            {
                if ((got = stream.Read(buffer, read, count - read)) == 0)
                {
                    throw new EndOfStreamException("The connection was closed.");
                }
            }
            return buffer;
        }

        public static byte[] Text(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return Id(bytes.Length).Concat(bytes).ToArray();
        }

        public static byte[] Id(int id)
        {
            return new[] { (byte)(id >> 8), (byte)id };
        }

        public static string ReadText(byte[] body, ref int offset)
        {
            int length = body[offset] << 8 | body[offset + 1];
            offset += 2 + length;
            return Encoding.UTF8.GetString(body, offset - length, length);
        }

        /// <summary>
        /// Answers the packets that come to a client or a server, and hands each PUBLISH's
        /// topic and payload to received.
        /// </summary>
        public static void Answer(Stream stream, int header, byte[] body, Action<string, byte[]> received)
        {
            switch (header >> 4)
            {
                case 3:
                    int offset = 0, qos = header >> 1 & 3;
                    string topic = ReadText(body, ref offset);
                    if (qos > 0)
                    {
                        Write(stream, qos == 1 ? 0x40 : 0x50, body.Skip(offset).Take(2).ToArray());
                        offset += 2;
                    }
                    received(topic, body.Skip(offset).ToArray());
                    break;
                case 5:
                    Write(stream, 0x62, body);
                    break;
                case 6:
                    Write(stream, 0x70, body);
                    break;
                case 8:
                    Write(stream, 0x90, body.Take(2).ToArray(), new byte[] { 0 });
                    break;
                case 12:
                    Write(stream, 0xD0);
                    break;
            }
        }
    }
}
