using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// The base of a platform driver the host creates: its configuration and the errors it
    /// reports, the debug switch, the link retry, and the devices it pairs with the host.
    /// </summary>
    public abstract class CPLLCSDKPlatform : ICPLLCOwner, IDisposable
    {
        protected static readonly string PLATFORM_NAME = typeof(CPLLCSDKPlatform).Assembly.GetName().Name;
        protected static readonly string PLATFORM_VERSION = SOLNOTECLicenseFiles.driverVersion(typeof(CPLLCSDKPlatform).Assembly);

        /// <summary>
        /// Seconds before a failed link is tried again.
        /// </summary>
        public const double cLinkRetry = 60.0;

        protected string CLASS_NAME
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// Debug lines; null while debug is off.
        /// </summary>
        public Action<string> onConsole { get; protected set; }

        /// <summary>
        /// Set by the host: the paired devices, after each change.
        /// </summary>
        public Action<IList<IPlatformExtension>> onPaired;

        protected CPLLCIO platformIO;
        protected readonly Dictionary<string, CPLLCIOValue> driverConfiguration = new Dictionary<string, CPLLCIOValue>();
        protected readonly IDictionary<string, DriverEntityValue> seedValues;
        /// <summary>
        /// The errors of the apply in progress, by item name.
        /// </summary>
        protected readonly Dictionary<string, string> errorMessages = new Dictionary<string, string>();

        private readonly string name;
        private readonly string version;
        private readonly SOLNOTECBaseDevice hardwareDevice;
        private readonly SOLNOTECDebugSwitch debugSwitch;
        private readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();
        private readonly object retryLock = new object();
        private SOLNOTECTimer retry;
        private bool disposed;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources,
            SOLNOTECBaseDevice hardwareDevice, string name, string version)
        {
            this.name = name;
            this.version = version;
            this.hardwareDevice = hardwareDevice;
            seedValues = new Dictionary<string, DriverEntityValue>(args?.SavedValues ?? new Dictionary<string, DriverEntityValue>());
            debugSwitch = new SOLNOTECDebugSwitch(GetType().Assembly, name, false)
            {
                onException = onException,
                onChanged = on => handleDebug()
            };
            debugSwitch.Start();
        }

        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>
        /// The devices paired with the host.
        /// </summary>
        public IList<IPlatformExtension> pairedDevices
        {
            get
            {
                lock (paired)
                {
                    return paired.Values.ToList();
                }
            }
        }

        /// <summary>
        /// True while a link retry is scheduled.
        /// </summary>
        public bool isLinkPending
        {
            get
            {
                lock (retryLock)
                {
                    return retry != null;
                }
            }
        }

        public bool isDebug()
        {
            return debugSwitch.isOn;
        }

        /// <summary>
        /// Debug turned on or off: debug lines go to the console only while it is on.
        /// </summary>
        protected virtual void handleDebug()
        {
            onConsole = isDebug() ? toConsole : null;
            if (platformIO != null)
            {
                platformIO.onConsole = onConsole;
            }
            onConsole?.Invoke($"{name} {version} on {hardwareDevice?.Name}");
        }

        protected void toConsole(string message)
        {
            debugSwitch.Log(message);
        }

        protected void onException(string where, Exception e)
        {
            CrestronConsole.PrintLine($"{name}: {where}: {e?.Message}");
            onConsole?.Invoke(e?.ToString());
        }

        protected void onError(string message)
        {
            CrestronConsole.PrintLine($"{name}: {message}");
        }

        /// <summary>
        /// Takes the values the host applies and checks the required items of the step; the
        /// errors are in errorMessages.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue> values)
        {
            lock (errorMessages)
            {
                errorMessages.Clear();
            }
            foreach (KeyValuePair<string, DriverEntityValue> value in values ?? new Dictionary<string, DriverEntityValue>())
            {
                if (driverConfiguration.TryGetValue(value.Key, out CPLLCIOValue item))
                {
                    item.Value = value.Value?.Value ?? string.Empty;
                }
            }
            foreach (KeyValuePair<string, CPLLCIOValue> item in driverConfiguration)
            {
                if (item.Value.Item.Required && item.Value.Value.Trim().Length == 0 &&
                    (action == DataDrivenConfigurationController.ApplyConfigurationAction.Start || item.Value.Item.StepId == stepId))
                {
                    invalidOption(item.Key, "A value is required.");
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// What the host gets back from an apply: null when there are no errors.
        /// </summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            lock (errorMessages)
            {
                return errorMessages.Count == 0 ? null : new ConfigurationItemErrors(errorMessages);
            }
        }

        /// <summary>
        /// The login was refused: the error goes on the items chosen by errorsOn.
        /// </summary>
        protected void invalidUsernamePassword()
        {
            foreach (string item in platformIO?.loginItems ?? Enumerable.Empty<string>())
            {
                invalidOption(item, "The Eufy cloud refused this user name or password.");
            }
        }

        protected void invalidOption(string item, string message)
        {
            lock (errorMessages)
            {
                errorMessages[item] = message;
            }
            onError($"{item}: {message}");
        }

        /// <summary>
        /// Runs the retry once after cLinkRetry seconds, replacing a retry already scheduled.
        /// </summary>
        protected void linkAgain(Action again)
        {
            onConsole?.Invoke($"{CLASS_NAME}.linkAgain in {cLinkRetry} s");
            lock (retryLock)
            {
                retry?.Dispose();
                retry = disposed ? null : new SOLNOTECTimer(again, cLinkRetry, false, false);
            }
        }

        /// <summary>
        /// Linking ended: no retry.
        /// </summary>
        protected void linkDone()
        {
            lock (retryLock)
            {
                retry?.Dispose();
                retry = null;
            }
        }

        /// <summary>
        /// The end of a change: the host gets the paired devices.
        /// </summary>
        protected void onEnd()
        {
            onPaired?.Invoke(pairedDevices);
        }

        /// <summary>
        /// True for a device that cannot be paired: it has no ID.
        /// </summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            return string.IsNullOrEmpty(device?.ID);
        }

        /// <summary>
        /// Pairs the extension for the device with the host; an extension already paired for the
        /// device is replaced and passed to onPairedAgain.
        /// </summary>
        protected void establishPairedDevice(IPlatformExtension pair, SOLNOTECBaseDevice device, string uxCategory)
        {
            onConsole?.Invoke($"{CLASS_NAME}.establishPairedDevice {device.ID} {uxCategory}");
            IPlatformExtension old;
            lock (paired)
            {
                paired.TryGetValue(device.ID, out old);
                paired[device.ID] = pair;
            }
            if (old != null && old != pair)
            {
                onPairedAgain(old, pair, device);
            }
        }

        protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
        {
        }

        /// <summary>
        /// The device changed: its paired extension shows it again.
        /// </summary>
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            IPlatformExtension pair;
            lock (paired)
            {
                paired.TryGetValue(device.ID, out pair);
            }
            pair?.update();
        }

        public virtual void Dispose()
        {
            lock (retryLock)
            {
                disposed = true;
            }
            linkDone();
            debugSwitch.Dispose();
        }
    }
}
