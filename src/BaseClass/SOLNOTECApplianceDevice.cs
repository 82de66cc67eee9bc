/*
 * Holds what a host needs to show and drive an appliance: a status enum, command and mode records,
 * and a device class built on SOLNOTECBaseDevice that keeps identity, capability flags, lists and
 * times in public fields. The four virtual set methods are how host actions come back in. They do
 * nothing here, so a derived class overrides the ones it supports. Every string and list field
 * starts non-null and empty.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECApplianceStatus
    {
        offline,
        paused,
        running,
        finished,
        unknown,
        idle
    }

    public class SOLNOTECApplianceCommand
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public bool enabled;
    }

    public class SOLNOTECApplianceMode
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public List<string> choices = new List<string>();
        public string value = string.Empty;
        public bool enabled;
    }

    /// <summary>
    /// An appliance as the host shows it: identity, state, commands, modes and alerts. The host's
    /// actions come in through setStart, setStop, setCommand and setMode.
    /// </summary>
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        public string Manufacturer = string.Empty;
        public string Model = string.Empty;
        public string SerialNumber = string.Empty;
        public string FirmwareVersion = string.Empty;
        public string Address = string.Empty;
        public string applianceType = string.Empty;
        public bool isAvailable;
        public bool hasStart;
        public bool hasStop;
        public bool hasCycle;
        public bool canStart;
        public bool canStop;
        public bool canControl;
        public List<string> alerts = new List<string>();
        public List<SOLNOTECApplianceCommand> commands = new List<SOLNOTECApplianceCommand>();
        public List<SOLNOTECApplianceMode> modes = new List<SOLNOTECApplianceMode>();
        /// <summary>
        /// Without this initializer the field would start as offline, because that is the enum's
        /// first member and so its zero value.
        /// </summary>
        public SOLNOTECApplianceStatus status = SOLNOTECApplianceStatus.unknown;
        public string statusText = string.Empty;
        public List<string> details = new List<string>();
        public string lastAlert = string.Empty;
        /// <summary>
        /// Stays at DateTime.MinValue, the default for a DateTime field, until it is assigned;
        /// lastSeen below does the same.
        /// </summary>
        public DateTime lastAlertTime;
        public DateTime lastSeen;

        public virtual void setStart()
        {
        }

        public virtual void setStop()
        {
        }

        public virtual void setCommand(string id)
        {
        }

        public virtual void setMode(string id, string choice)
        {
        }
    }
}
