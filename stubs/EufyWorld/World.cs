// Stand-in of the Eufy world: the Eufy cloud, its MQTT broker and the robots, on this machine's
// loopback addresses. It reads its accounts and robots from a data file (world.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EufyWorld
{
    public class WorldAccount
    {
        public string email = string.Empty;
        public string password = string.Empty;
        public string userId = string.Empty;
        public List<WorldRobot> robots = new List<WorldRobot>();
    }

    /// <summary>
    /// One robot: what the cloud knows of it and its status values (dps). Local robots listen on
    /// their own loopback address; cloud robots are reached through the broker.
    /// </summary>
    public partial class WorldRobot
    {
        public string id = string.Empty;
        public string model = string.Empty;
        public string deviceModel = string.Empty;
        public string name = string.Empty;
        public string localKey = string.Empty;
        /// <summary>The loopback address a local robot listens on.</summary>
        public string ip = string.Empty;
        /// <summary>The cloud record leaves the address out, as for a robot it never saw locally.</summary>
        public bool hideIp;
        public string mac = string.Empty;
        public string firmware = string.Empty;
        /// <summary>The one Tuya version the robot speaks, "3.3" or "3.5".</summary>
        public string version = "3.3";
        public bool cloud;
        public JObject dps = new JObject();

        /// <summary>Raised with the values that changed, for the robot's links to report.</summary>
        [JsonIgnore] public Action<WorldRobot, JObject> onReport;
        [JsonIgnore] public readonly object sync = new object();
    }

    public class World : IDisposable
    {
        public List<WorldAccount> accounts = new List<WorldAccount>();
        /// <summary>Port of the cloud's HTTP server on 127.0.0.1; 0 takes a free one.</summary>
        [JsonIgnore] public int cloudPort;
        [JsonIgnore] public int mqttPort = 8883;
        [JsonIgnore] public int robotPort = 6668;
        [JsonIgnore] public Action<string> onConsole;

        private readonly List<IDisposable> parts = new List<IDisposable>();
        private CloudServer cloudServer;
        private Broker broker;

        public static World load(string file = null)
        {
            file = file ?? Path.Combine(AppContext.BaseDirectory, "world.json");
            return JsonConvert.DeserializeObject<World>(File.ReadAllText(file));
        }

        public IEnumerable<WorldRobot> robots { get { return accounts.SelectMany(a => a.robots); } }

        /// <summary>The robot of that id, or of that name in any case.</summary>
        public WorldRobot robot(string idOrName)
        {
            return robots.FirstOrDefault(r => r.id == idOrName || string.Equals(r.name, idOrName, StringComparison.OrdinalIgnoreCase));
        }

        public WorldAccount account(string email)
        {
            return accounts.FirstOrDefault(a => string.Equals(a.email, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The base address of the cloud, to set as the driver's cloud address.</summary>
        public string cloudAddress { get { return cloudServer?.address ?? string.Empty; } }

        /// <summary>The links open to the robots and the broker now.</summary>
        public int connections { get { return parts.OfType<TuyaServer>().Sum(t => t.connections) + (broker?.connections ?? 0); } }

        public void Start()
        {
            foreach (WorldRobot robot in robots.Where(r => !r.cloud))
                start(new TuyaServer(this, robot));
            broker = new Broker(this);
            start(broker);
            cloudServer = new CloudServer(this, broker);
            start(cloudServer);
        }

        private void start(IStartable part)
        {
            parts.Add(part);
            part.Start();
        }

        public void Dispose()
        {
            foreach (IDisposable part in parts)
                part.Dispose();
            parts.Clear();
        }
    }

    public interface IStartable : IDisposable
    {
        void Start();
    }
}
