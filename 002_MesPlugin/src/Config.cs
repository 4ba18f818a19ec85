/*
 * Adds a key prefix and a key count to the inherited MQTT settings.
 */
namespace MesPlugin滁州国轩
{
    class Config : CommonMes.MqttConfig
    {
        public string KeyPrefix { get; set; }
        public int KeyNumber { get; set; }
    }
}
