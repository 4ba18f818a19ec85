using CommonMes;
using MesPlugin滁州国轩;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Example
{
    /// <summary>
    /// The host's part: saves each NAME=VALUE argument as a setting of the plug-in, starts it,
    /// prints each UploadData that arrives and sends each line of standard input.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                string[] setting = arg.Split(new[] { '=' }, 2);
                RegistryHelper.SaveSettings(Plugin.ProgramName, setting[0], setting[1]);
            }
            DataCentreTransfer.MqttMessageReceived += data => Console.WriteLine(JsonConvert.SerializeObject(data));
            new Plugin().Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                DataCentreTransfer.ConnectObject.Send(DataCentreTransfer.MqttConfig.Mqtt_Topic, Encoding.UTF8.GetBytes(line));
            }
        }
    }
}
