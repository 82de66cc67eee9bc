using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// An appliance paired with the host: the host shows the appliance's state and alerts, and
    /// its start, stop, command and mode actions go to the appliance.
    /// </summary>
    public class CPLLCSDKPairedAppliance : IPlatformExtension
    {
        private readonly ICPLLCOwner owner;
        private readonly bool debug;

        public CPLLCSDKPairedAppliance(ICPLLCOwner platform, SOLNOTECApplianceDevice appliance, bool debug)
        {
            owner = platform;
            this.appliance = appliance;
            this.debug = debug;
        }

        public SOLNOTECApplianceDevice appliance { get; }

        public string ID
        {
            get { return appliance.ID; }
        }

        public string UxCategory
        {
            get { return "Appliance"; }
        }

        public Action<IPlatformExtension> onChanged { get; set; }

        /// <summary>
        /// Set by the host: an alert to show.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance, string> onAlert;

        /// <summary>
        /// The last alert shown, and when.
        /// </summary>
        public string lastAlert { get; private set; } = string.Empty;

        public DateTime lastAlertTime { get; private set; }

        public void update()
        {
            console("update");
            onChanged?.Invoke(this);
        }

        public void alert(string message)
        {
            console("alert " + message);
            lastAlert = message ?? string.Empty;
            lastAlertTime = DateTime.Now;
            onAlert?.Invoke(this, lastAlert);
        }

        public void start()
        {
            console("start");
            appliance.setStart();
        }

        public void stop()
        {
            console("stop");
            appliance.setStop();
        }

        public void command(string id)
        {
            console("command " + id);
            appliance.setCommand(id);
        }

        public void mode(string id, string choice)
        {
            console("mode " + id + " " + choice);
            appliance.setMode(id, choice);
        }

        private void console(string message)
        {
            if (debug)
            {
                owner.onConsole?.Invoke("CPLLCSDKPairedAppliance " + appliance.Name + ": " + message);
            }
        }
    }
}
