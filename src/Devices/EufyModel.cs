using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One Eufy robot model: its code, name, suction levels and how it speaks: protocol version
    /// and the keys of its status, battery, error and suction values.
    /// </summary>
    public class EufyModel
    {
        public string code = string.Empty;
        public string name = string.Empty;
        public List<string> suction = new List<string>();
        /// <summary>The model speaks the newer protocol (protobuf status values).</summary>
        public bool isNovel;
        public string tuyaVersion = TuyaCodec.cV35;
        /// <summary>The work mode that starts an automatic clean.</summary>
        public string autoWord = "auto";
        public string suctionDp = "clean_speed";
        public string statusDp = "work_status";
        public string batteryDp = "battery_level";
        public string errorDp = "error_code";

        public override string ToString()
        {
            return name + " (" + code + ")";
        }
    }
}
