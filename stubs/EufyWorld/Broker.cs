using Newtonsoft.Json.Linq;

namespace EufyWorld
{
    // placeholder: filled by its issue
    public class Broker : IStartable
    {
        public Broker(World world) { }
        public string address { get { return string.Empty; } }
        /// <summary>The MQTT details the cloud serves to the account (keys EufyMqttLink reads).</summary>
        public JObject mqttInfo(WorldAccount account) { return null; }
        public void Start() { }
        public void Dispose() { }
    }
}
