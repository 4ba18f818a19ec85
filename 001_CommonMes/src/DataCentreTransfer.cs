/*
 * Connects the program to an MQTT peer and turns incoming JSON payloads into UploadData objects
 * for subscribers. Start stores an MqttConfig and calls Reconnect. Depending on ConnectionSC,
 * Reconnect either makes a Mqtt_Client that dials a broker or a Mqtt_Service that listens as a
 * broker itself, and keeps it in the shared ConnectObject field. Both wrappers feed received
 * topic/payload pairs into one handler, which decodes them and raises MqttMessageReceived. The
 * remaining classes define the JSON payload shape and the connection settings.
 */
using CommonMes.Mqtt;
using HslCommunication.MQTT;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace CommonMes
{
    public static class DataCentreTransfer
    {
        /// <summary>
        /// Holds whichever Mqtt_Client or Mqtt_Service Reconnect created. Because it is dynamic,
        /// calls such as Connect and Subscribe are bound at run time, so a member the held type
        /// lacks only fails when it is called.
        /// </summary>
        public static dynamic ConnectObject;
        /// <summary>
        /// Raised once per payload that decodes to UploadData. It runs on whatever thread the MQTT
        /// library delivers messages on.
        /// </summary>
        public static event Action<UploadData> MqttMessageReceived;
        public static MqttConfig MqttConfig;
        

        /// <summary>
        /// Must be called before Reconnect does anything, because Reconnect returns early while
        /// MqttConfig is null.
        /// </summary>
        public static void Start(MqttConfig mqttConfig)
        {
            MqttConfig= mqttConfig;
            Reconnect();
        }   

        public static void Reconnect()
        {
            if (MqttConfig == null)
            {
                return;
            }
            // With 服务端 this process acts as a client of a remote broker at Mqtt_IP:Mqtt_Port.
            if (MqttConfig.ConnectionSC==ConnectionSC.服务端)
            {
                if (ConnectObject!=null)
                {
                    // Reuses the existing wrapper. Mqtt_Client.Connect closes its previous
                    // connection and opens a new one with the current settings.
                    ConnectObject.Connect(MqttConfig.Mqtt_IP, MqttConfig.Mqtt_Port, MqttConfig.Mqtt_User, MqttConfig.Mqtt_Pwd);
                }
                else
                {
                    Mqtt_Client mqtt = new Mqtt_Client();
                    ConnectObject = mqtt;
                    // Handlers are attached before Connect so the first connected event and first
                    // messages are not missed.
                    mqtt.OnClientConnected += Mqtt_Client_OnClientConnected;
                    mqtt.OnNetworkError += Mqtt_Client_OnNetworkError;
                    mqtt.OnMqttMessageReceived += Mqtt_Client_OnMqttMessageReceived;
                    mqtt.Connect(MqttConfig.Mqtt_IP, MqttConfig.Mqtt_Port, MqttConfig.Mqtt_User, MqttConfig.Mqtt_Pwd);
                }
               
            }
            else if(MqttConfig.ConnectionSC == ConnectionSC.客户端)
            {
                // In this mode the listening broker is created once. Later calls leave it running
                // and change nothing, even if the port in MqttConfig changed.
                if (ConnectObject != null)
                {
                    return;
                }

                Mqtt_Service mqtt_Service = new Mqtt_Service();
                ConnectObject = mqtt_Service;
                // Credentials are set before Listen so the first connecting client is already
                // checked against them.
                mqtt_Service.User = MqttConfig.Mqtt_User;
                mqtt_Service.Password = MqttConfig.Mqtt_Pwd;
                mqtt_Service.OnConnectedState += Mqtt_Service_OnConnectedState;
                mqtt_Service.OnMqttMessageReceived += Mqtt_Client_OnMqttMessageReceived;
                mqtt_Service.Listen(MqttConfig.Mqtt_Port);
            }
        }


        /// <summary>
        /// Shared by both modes. The payload is read as UTF-8 JSON, for example
        /// {"MotorLayerInfo":[...],"DeviceState":{...}}, and passed on as one UploadData.
        /// </summary>
        private static void Mqtt_Client_OnMqttMessageReceived(string topic, byte[] payload)
        {
            try
            {
                string jsonStr = Encoding.UTF8.GetString(payload);
                // Any exception from decoding, parsing or a MqttMessageReceived subscriber is
                // caught below, and that message is dropped without notice.
                UploadData message = SwifterJson.Json.Deserialize<UploadData>(jsonStr);
                MqttMessageReceived?.Invoke(message);

            }
            catch (Exception)
            {

            }
        }

        private static void Mqtt_Service_OnConnectedState(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// By the time this runs, Mqtt_Client has already set its State to false, so its Send
        /// returns false until it connects again.
        /// </summary>
        private static void Mqtt_Client_OnNetworkError(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Attached only to Mqtt_Client, so the topic subscription happens only in 服务端 mode.
        /// </summary>
        private static void Mqtt_Client_OnClientConnected(object sender, EventArgs e)
        {
            // Each new connection starts clean, so the topic is subscribed again.
            ConnectObject.Subscribe(MqttConfig.Mqtt_Topic);
        }
    }

    public enum ConnectionType
    {
        Tcp = 0,
        Mqtt = 1,
    }

    public enum ConnectionSC
    {
        客户端,
        服务端,
    }

    /// <summary>
    /// Root of the JSON payload. The list and nested objects start as empty instances rather than
    /// null.
    /// </summary>
    public class UploadData
    {
        public List<MotorLayerInfo> MotorLayerInfo { get; set; } = new List<MotorLayerInfo>();
        public DeviceState DeviceState { get; set; } = new DeviceState();
        public AdjustRecord AdjustRecord { get; set; } = new AdjustRecord();
    }

    /// <summary>
    /// Groups the MotorInfo entries of one layer, identified by Layer.
    /// </summary>
    public class MotorLayerInfo
    {
        public int Layer { get; set; }
        public List<MotorInfo> MotorInfos { get; set; } = new List<MotorInfo>();
    }

    public class MotorInfo
    {
        public int Index { get; set; }
        public bool Disabled { get; set; }
        public decimal UpLimit { get; set; }
        public decimal LowLimit { get; set; }
        public decimal Position { get; set; }
        public decimal Adjust { get; set; }
        public string Fault { get; set; }
        public decimal TemPerature { get; set; }
        public decimal Current { get; set; }
        public bool IsUsed { get; set; }
    }

    public class DeviceState
    {
        public bool CoatingMachine { get; set; }
        public bool PLC { get; set; }
        public bool CCD { get; set; }
        public bool BetaRay { get; set; }
        public bool Motor { get; set; }
        public bool MotorAdjust { get; set; }
        public bool PumpAdjust { get; set; }
        public bool GapAdjust { get; set; }
        public DeviceState() { }
    }

    public class AdjustRecord
    {
        public decimal PumpSpeed1 { get; set; }
        public decimal PumpSpeed2 { get; set; }
        public decimal PumpSpeed3 { get; set; }
        public decimal PumpSpeed4 { get; set; }

        public decimal GapLeft { get; set; }
        public decimal GapRight { get; set; }
    }

    /// <summary>
    /// Mqtt_IP is read only when ConnectionSC is 服务端. Mqtt_Topic is used only when that client
    /// connects. Mqtt_User and Mqtt_Pwd serve as login credentials in one mode and as the accepted
    /// credentials in the other.
    /// </summary>
    public class MqttConfig
    {
        public ConnectionSC ConnectionSC { get; set; }
        public string Mqtt_IP { get; set; }
        public int Mqtt_Port { get; set; }
        public string Mqtt_User { get; set; }
        public string Mqtt_Pwd { get; set; }
        public string Mqtt_Topic { get; set; }

    }
}
