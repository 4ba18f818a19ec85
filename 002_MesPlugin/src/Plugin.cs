/*
 * Gathers the link settings saved under ProgramName into a Config, putting a default in place of
 * each setting that was never saved, and passes it to DataCentreTransfer.Start.
 */
using CommonMes;
using System;

namespace MesPlugin滁州国轩
{
    /// <summary>
    /// What the host calls: Start reads the Config from this user's registry and starts the link.
    /// </summary>
    public class Plugin
    {
        public const string ProgramName = nameof(MesPlugin滁州国轩);

        public void Start()
        {
            // Enum.Parse and int.Parse throw on saved text that is not a ConnectionSC name or a
            // number, so Start fails before DataCentreTransfer.Start is called; a saved Mqtt_Port
            // of "18a4", for example, throws FormatException.
            DataCentreTransfer.Start(new Config
            {
                ConnectionSC = (ConnectionSC)Enum.Parse(typeof(ConnectionSC), Read(nameof(Config.ConnectionSC), nameof(ConnectionSC.服务端))),
                Mqtt_IP = Read(nameof(Config.Mqtt_IP), "127.0.0.1"),
                Mqtt_Port = int.Parse(Read(nameof(Config.Mqtt_Port), "1883")),
                Mqtt_User = Read(nameof(Config.Mqtt_User)),
                Mqtt_Pwd = Read(nameof(Config.Mqtt_Pwd)),
                Mqtt_Topic = Read(nameof(Config.Mqtt_Topic)),
                KeyPrefix = Read(nameof(Config.KeyPrefix)),
                KeyNumber = int.Parse(Read(nameof(Config.KeyNumber), "0")),
            });
        }

        private static string Read(string name, string defaultValue = "")
        {
            return RegistryHelper.ReadSettings(ProgramName, name, defaultValue);
        }
    }
}
