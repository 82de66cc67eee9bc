/*
 * A JSON record of one robot as listed by the service; each property maps to the camelCase key
 * named on it.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    public class EufyRobotInfo
    {
        /// <summary>
        /// The backing fields start as empty strings and false, so properties that are never set
        /// read as empty instead of null.
        /// </summary>
        private bool isCloud = false;
        private string robotId = string.Empty;
        private string robotModel = string.Empty;
        private string robotDeviceModel = string.Empty;
        private string robotName = string.Empty;
        private string robotLocalKey = string.Empty;
        private string robotIp = string.Empty;
        private string robotMac = string.Empty;
        private string robotVersion = string.Empty;
        private string robotFirmware = string.Empty;
        private string robotDps = string.Empty;

        [JsonProperty("id")]        public string id        { get { return robotId; } set { robotId = value; } }
        [JsonProperty("model")]     public string model     { get { return robotModel; } set { robotModel = value; } }
        [JsonProperty("deviceModel")] public string deviceModel { get { return robotDeviceModel; } set { robotDeviceModel = value; } }
        [JsonProperty("name")]      public string name      { get { return robotName; } set { robotName = value; } }
        [JsonProperty("cloud")]     public bool cloud       { get { return isCloud; } set { isCloud = value; } }
        [JsonProperty("localKey")]  public string localKey  { get { return robotLocalKey; } set { robotLocalKey = value; } }
        [JsonProperty("ip")]        public string ip        { get { return robotIp; } set { robotIp = value; } }
        [JsonProperty("mac")]       public string mac       { get { return robotMac; } set { robotMac = value; } }
        [JsonProperty("version")]   public string version   { get { return robotVersion; } set { robotVersion = value; } }
        [JsonProperty("firmware")]  public string firmware  { get { return robotFirmware; } set { robotFirmware = value; } }
        /// <summary>
        /// The dp data is kept as a single string, not parsed.
        /// </summary>
        [JsonProperty("dps")]       public string dps       { get { return robotDps; } set { robotDps = value; } }

        /// <summary>
        /// Joins name, model and id, then the cloud label when cloud is set, otherwise the IP
        /// address.
        /// </summary>
        public override string ToString()
        {
            return name + EufyText.cSeparator + model + EufyText.cSeparator + id + EufyText.cSeparator + (cloud ? EufyText.cCloud : ip);
        }
    }
}
