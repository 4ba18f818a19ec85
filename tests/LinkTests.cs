/*
 * Drives DataCentreTransfer end to end over loopback MQTT in both roles. In the 客户端 role it
 * listens and test Mqtt_Client objects join it; in the 服务端 role it connects out to an Mqtt_Service
 * or a mosquitto broker. What the link receives on Topic lands in arrived as UploadData, and what
 * test peers receive is queued as "topic payload" text. Each link test has its own port, from
 * 18841 to 18845, and starts the link before a peer joins.
 */
using CommonMes;
using CommonMes.Mqtt;
using MesPlugin滁州国轩;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DataCentreTransfer holds one link per process, so every test here runs in this one class.
    /// </summary>
    public class LinkTests
    {
        private const string Topic = "upload";

        /// <summary>
        /// The initializers add to the collections and objects that UploadData and MotorLayerInfo
        /// already hold, so these must be non-null after construction. Tests serialize each arrival
        /// again and compare it with this text, so any member dropped or changed in transit fails
        /// them.
        /// </summary>
        private static readonly string Sample = JsonConvert.SerializeObject(new UploadData
        {
            MotorLayerInfo =
            {
                new MotorLayerInfo { Layer = 1, MotorInfos = { new MotorInfo { Index = 1, Position = 2.5m, Fault = "ok" }, new MotorInfo { Index = 2, Disabled = true } } },
                new MotorLayerInfo { Layer = 2, MotorInfos = { new MotorInfo { Index = 1, UpLimit = 9m, Current = 0.75m }, new MotorInfo { Index = 2, IsUsed = true } } },
            },
            DeviceState = { PLC = true, CCD = true },
            AdjustRecord = { GapLeft = 1.25m },
        });

        private readonly BlockingCollection<UploadData> arrived = new BlockingCollection<UploadData>();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own arrived queue
        /// hooked to the static event.
        /// </summary>
        public LinkTests()
        {
            // Otherwise the link an earlier test left in this static field would still be there.
            DataCentreTransfer.ConnectObject = null;
            DataCentreTransfer.MqttMessageReceived += arrived.Add;
        }

        /// <summary>
        /// Polls every 10 ms and simply returns when time runs out, without failing; with the
        /// default 5000 ms that is at most about 500 checks, and a test asserts the outcome itself
        /// where it matters.
        /// </summary>
        private static void Until(Func<bool> condition, int milliseconds = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < milliseconds)
            {
                System.Threading.Thread.Sleep(10);
            }
        }

        private static T Next<T>(BlockingCollection<T> queue)
        {
            Assert.True(queue.TryTake(out T item, 5000), "nothing arrived");
            return item;
        }

        private static Mqtt_Client Join(int port, string password, BlockingCollection<string> received = null)
        {
            var client = new Mqtt_Client();
            client.OnMqttMessageReceived += (topic, payload) => received?.Add(topic + " " + Encoding.UTF8.GetString(payload));
            client.Connect("127.0.0.1", port, "mes", password);
            // A wrong password is expected to leave State false, so that case waits only 1000 ms
            // instead of 5000.
            Until(() => client.State, password == "secret" ? 5000 : 1000);
            return client;
        }

        private static void Host(int port)
        {
            // 客户端 is the role that listens on Mqtt_Port for peers such as Join's client, so no
            // Mqtt_IP is set.
            DataCentreTransfer.Start(new MqttConfig { ConnectionSC = ConnectionSC.客户端, Mqtt_Port = port, Mqtt_User = "mes", Mqtt_Pwd = "secret", Mqtt_Topic = Topic });
        }

        [Fact]
        public void HostingRoleCarriesBothWaysAndRefusesWrongPassword()
        {
            Host(18841);
            var received = new BlockingCollection<string>();
            var client = Join(18841, "secret", received);
            Assert.True(client.Send(Topic, Encoding.UTF8.GetBytes(Sample)));
            Assert.Equal(Sample, JsonConvert.SerializeObject(Next(arrived)));
            DataCentreTransfer.ConnectObject.Send(Topic, Encoding.UTF8.GetBytes(Sample));
            Assert.Equal(Topic + " " + Sample, Next(received));
            // Same user, wrong password: the intruder must end up neither connected nor able to
            // send.
            var intruder = Join(18841, "wrong");
            Assert.False(intruder.State);
            Assert.False(intruder.Send(Topic, Encoding.UTF8.GetBytes(Sample)));
            client.Close();
            DataCentreTransfer.ConnectObject.Close();
        }

        [Fact]
        public void JoiningRoleCarriesBothWaysAndReconnects()
        {
            var service = new Mqtt_Service { User = "mes", Password = "secret" };
            var received = new BlockingCollection<string>();
            service.OnMqttMessageReceived += (topic, payload) => received.Add(topic + " " + Encoding.UTF8.GetString(payload));
            service.Listen(18842);
            // 服务端 is the role that connects out to Mqtt_IP and Mqtt_Port, here the Mqtt_Service
            // that has just started listening.
            DataCentreTransfer.Start(new MqttConfig { ConnectionSC = ConnectionSC.服务端, Mqtt_IP = "127.0.0.1", Mqtt_Port = 18842, Mqtt_User = "mes", Mqtt_Pwd = "secret", Mqtt_Topic = Topic });
            Mqtt_Client link = DataCentreTransfer.ConnectObject;
            Until(() => link.State);
            service.Send(Topic, Encoding.UTF8.GetBytes(Sample));
            Assert.Equal(Sample, JsonConvert.SerializeObject(Next(arrived)));
            Assert.True(DataCentreTransfer.ConnectObject.Send(Topic, Encoding.UTF8.GetBytes(Sample)));
            Assert.Equal(Topic + " " + Sample, Next(received));

            service.Close();
            // Until never fails, so it is the Assert.False below that proves the link noticed the
            // service closing.
            Until(() => !link.State);
            Assert.False(link.State);
            service.Listen(18842);
            DataCentreTransfer.Reconnect();
            Until(() => link.State);
            Assert.True(DataCentreTransfer.ConnectObject.Send(Topic, Encoding.UTF8.GetBytes("{}")));
            Assert.Equal(Topic + " {}", Next(received));
            link.Close();
            service.Close();
        }

        [Fact]
        public void JoiningRoleHearsItsTopicFromABroker()
        {
            // Needs a mosquitto executable that Process.Start can find; the finally block kills
            // the broker even when an assertion fails.
            Process broker = Process.Start("mosquitto", "-p 18845");
            try
            {
                // The process may not be listening yet when Start returns, so this waits until a
                // TCP connection succeeds.
                Until(() => { try { new TcpClient("127.0.0.1", 18845).Close(); return true; } catch (SocketException) { return false; } });
                DataCentreTransfer.Start(new MqttConfig { ConnectionSC = ConnectionSC.服务端, Mqtt_IP = "127.0.0.1", Mqtt_Port = 18845, Mqtt_Topic = Topic });
                var client = Join(18845, "secret");
                // The broker drops a publish sent before the link's subscription is in place, so
                // each poll sends Sample again until something arrives; more than one copy may
                // arrive, and Next takes the first.
                Until(() => client.Send(Topic, Encoding.UTF8.GetBytes(Sample)) && arrived.Count > 0);
                Assert.Equal(Sample, JsonConvert.SerializeObject(Next(arrived)));
            }
            finally
            {
                broker.Kill();
            }
        }

        [Fact]
        public void PayloadKeepsMissingSectionsAndSkipsWhatIsNotJson()
        {
            Host(18843);
            var client = Join(18843, "secret");
            // MotorLayerInfo is left out and AdjustRecord is an explicit null; the asserts show
            // that a missing section keeps its empty default while an explicit null replaces it.
            client.Send(Topic, Encoding.UTF8.GetBytes("{\"DeviceState\":{\"PLC\":true},\"AdjustRecord\":null}"));
            UploadData data = Next(arrived);
            Assert.True(data.DeviceState.PLC);
            Assert.Empty(data.MotorLayerInfo);
            Assert.Null(data.AdjustRecord);
            // Text that is not JSON adds nothing to arrived and does not stop the link, so the
            // next item taken is Sample.
            client.Send(Topic, Encoding.UTF8.GetBytes("not json"));
            client.Send(Topic, Encoding.UTF8.GetBytes(Sample));
            Assert.Equal(Sample, JsonConvert.SerializeObject(Next(arrived)));
            client.Close();
            DataCentreTransfer.ConnectObject.Close();
        }

        [Fact]
        public void PluginStartsTheLinkFromSavedSettings()
        {
            // Removes settings left by earlier runs, so unsaved ones such as Mqtt_IP fall back to
            // Plugin's defaults; false avoids an exception when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\" + Plugin.ProgramName, false);
            foreach (var setting in new[] { "ConnectionSC=客户端", "Mqtt_Port=18844", "Mqtt_User=mes", "Mqtt_Pwd=secret", "Mqtt_Topic=" + Topic })
            {
                RegistryHelper.SaveSettings(Plugin.ProgramName, setting.Split('=')[0], setting.Split('=')[1]);
            }
            new Plugin().Start();
            var client = Join(18844, "secret");
            Assert.True(client.Send(Topic, Encoding.UTF8.GetBytes(Sample)));
            Assert.Equal(Sample, JsonConvert.SerializeObject(Next(arrived)));
            Assert.Equal(Topic, DataCentreTransfer.MqttConfig.Mqtt_Topic);
            client.Close();
            DataCentreTransfer.ConnectObject.Close();
            Registry.CurrentUser.DeleteSubKeyTree("Software\\" + Plugin.ProgramName, false);
        }

        [Fact]
        public void RegistryReadsBackWhatWasSavedElseTheDefault()
        {
            const string program = "CommonMesTests";
            RegistryHelper.SaveSettings(program, "Saved", "value");
            Assert.Equal("value", RegistryHelper.ReadSettings(program, "Saved", "default"));
            Assert.Equal("default", RegistryHelper.ReadSettings(program, "NeverSaved", "default"));
            Registry.CurrentUser.DeleteSubKeyTree("Software\\" + program);
        }
    }
}
