/*
 * Connects a Crestron driver to the Eufy cloud for robot vacuums. The constructor builds
 * configuration step "E" and wires the cloud object's callbacks. The step holds the user name,
 * password and device list, a cloud address in development builds, and a saved token. When
 * configuration is applied without errors, linkCommon logs in under a lock with the saved token,
 * then finishes, reports no devices or retries with a shallow link. Devices reported through onAdd
 * are paired and kept by ID, and onAlert looks them up there to forward messages. _linkThreadId
 * lets a failed-login callback tell whether it fired on the thread running a deep link.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.License;
using SOLNOTEC.Devices;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Eufy.Platform
{
    /// <summary>
    /// An instance of the Platform.
    /// </summary>
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// true if password ever saved.
        /// </summary>
        private bool _tokenSave;
        /// <summary>
        /// thread ID of link thread.
        /// </summary>
        private volatile int _linkThreadId;
        /// <summary>
        /// When disposing, abandon thread ASAP. Need when on separate thread.
        /// </summary>
        private volatile bool _disposing;
        /// <summary>
        /// Link lock.
        /// </summary>
        private readonly object _linkLock = new object();
        /// <summary>
        /// Eufy Cloud Interface.
        /// </summary>
        private readonly SOLNOTECEufy _cloud = new SOLNOTECEufy();
        /// <summary>
        /// Dictionary of paired devices.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPairedAppliance> _appliancePairs =
            new Dictionary<string, CPLLCSDKPairedAppliance>();

        /// <summary>
        /// Initializer block.
        /// </summary>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) :
            base(args, resources, _hardwareDevice, PLATFORM_NAME, PLATFORM_VERSION)
        {
            // A failure while building configuration or wiring callbacks is reported through
            // onException instead of escaping the constructor.
            try
            {
                // This assigns platformIO and ConfigurationController, which the callbacks wired
                // next (newToken, and linkCommon through them) read when they fire.
                buildDeviceConfigurationData();
                createEvents();
            }
            catch (Exception e)
            {
                onException($"{CLASS_NAME}.Initializer", e);
            }
        }

        /// <summary>
        /// Detail information of the hardware device.
        /// </summary>
        private static readonly SOLNOTECBaseDevice _hardwareDevice = new SOLNOTECBaseDevice
        {
            Name = "Eufy",
            URL = "https://www.eufylife.com/us/products/eufy-boost-ie-robot-vacuum-c-3-r3220-c3220011"
        };
      
        /// <summary>
        /// The driver is being destroyed.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");
            // The volatile flag is set before the cloud is disposed, so a link on another thread
            // can return early, both before calling Link and after a failed Link.
            _disposing = true;
            _cloud.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Debug on or off.
        /// </summary>
        protected override void handleDebug()
        {
            onConsole?.Invoke("handleDebug");
            base.handleDebug();
            // Runs after the base class has handled the debug change, so the cloud object logs
            // through the current onConsole delegate.
            _cloud.setConsole(onConsole);
        }

        /// <summary>
        /// Initial Entry Configuration Items.
        /// </summary>
        private void buildDeviceConfigurationData()
        {
            onConsole?.Invoke("buildDeviceConfigurationData");
            platformIO = new CPLLCIO(driverConfiguration,  seedValues);
            if (isDebug())
            {
                // Console output from the IO helper is hooked up only if debugging is on when
                // configuration is built.
                platformIO.onConsole = toConsole;
            }
            platformIO.onException = onException;
            // "E" is also the step id that ApplyConfigurationItems checks before linking on
            // Preclose.
            platformIO.addStep("E");
            platformIO.addLM(_hardwareDevice.URL);
            platformIO.addString(Strings.UserName, "E0", Guidance.RegisteredUserName, string.Empty);
            platformIO.addString(Strings.Password, "E1", Guidance.RegisteredPassword, string.Empty, false, true);
            platformIO.addString(Strings.Devices, "E2", Guidance.OwnerDevices, string.Empty);
            platformIO.errorsOn("E", Strings.UserName, Strings.Password);
            // The cloud address entry exists only in development builds; linkCommon checks the
            // same condition, plus the key, before reading it.
            if (SOLNOTECLicenseFiles.isDevelopment())
            {
                platformIO.addString(Strings.CloudAddress, "Z", Guidance.CloudAddress, string.Empty);
            }

            // The token is a saved value rather than a visible entry; newToken writes it and
            // linkCommon passes it to Link, defaulting to an empty string.
            platformIO.addSaved<string>(Strings.Token, string.Empty);
            CPLLCIO.fillIn(platformIO.Args.Definition.Items);
            // The controller calls ApplyConfigurationItems when values are applied, and it is
            // handed back to platformIO so storeSaved can persist through it.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                platformIO.Args, ApplyConfigurationItems);
            platformIO.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// Configure Eufy Cloud Interface hooks.
        /// </summary>
        private void createEvents()
        {
            onConsole?.Invoke("createEvents");
            _cloud.onException = onException;
            _cloud.onError = onError;
            // A bad login goes to linkTryAgain, which decides by thread whether to flag the
            // credentials or only log an error.
            _cloud.onInvalidLogin = linkTryAgain;
            _cloud.onToken = newToken;
            _cloud.onAdd = onAdd;
            _cloud.onUpdate = onDeviceUpdate;
            _cloud.onAlert = onAlert;
            _cloud.setConsole(onConsole);
        }

        /// <summary>
        /// Invalid Password. 
        /// </summary>
        private void linkTryAgain()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            onConsole?.Invoke($"{CLASS_NAME}.invalidCloudPassword - thread {threadId} link {_linkThreadId}");
            // While a deep link runs Link, its thread id is held in _linkThreadId, so a bad login
            // on that same thread marks the credentials invalid. Any other thread, including
            // shallow retries where the id is 0, only raises an error.
            if (threadId == _linkThreadId)
            {
                invalidUsernamePassword();
            }
            else
            {
                onError($"Incorrect password via {threadId}");
            }
        }

        /// <summary>
        /// A new token.
        /// </summary>
        /// <param name="token"></param>
        private void newToken(string token)
        {
            onConsole?.Invoke("newToken");
            try
            {
                // Persisted through the configuration controller so the next linkCommon passes
                // this token to Link.
                platformIO.storeSaved<string>(Strings.Token, token, ConfigurationController);
            } catch (Exception e)
            {
                onException("newToken", e);
            }
        }

      
        /// <summary>
        /// Called when fields/passwords change.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, 
            string stepId, 
            IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{CLASS_NAME}.{action} {stepId}");
            try
            {
                // Step "Null" returns null at once, skipping base handling and linking.
                if (stepId == "Null")
                {
                    return null;
                }
                
                base.ApplyConfigurationItems(action, stepId, values);
                // && binds tighter than ||, so linking happens on Start for any step but on
                // Preclose only for step E, and in both cases only if base handling left no error
                // messages.
                if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.Start || 
                     action == DataDrivenConfigurationController.ApplyConfigurationAction.Preclose && stepId == "E") &&
                    errorMessages.Count == 0)
                {
                    // Until a link has succeeded, every qualifying apply links. After that it
                    // links only when linkWithSeed finds a changed value; for example, a Start
                    // with unchanged values and _tokenSave true does not link.
                    if (!_tokenSave || linkWithSeed())
                    {
                        linkCommon(true);
                        // Becomes true only if the deep link added no error messages, such as
                        // invalid credentials or the no-devices option error.
                        _tokenSave = errorMessages.Count == 0;
                    }
                }
            } catch (Exception e)
            {
                onException($"{CLASS_NAME}.Apply", e);
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// True if seed values are new.
        /// </summary>
        /// <returns></returns>
        private bool linkWithSeed()
        {
            onConsole?.Invoke("linkWithSeed");
            // True if at least one configuration value differs from its seed; an empty
            // configuration gives false.
            return driverConfiguration.Values.Any(c => c.Value != c.SeedValue);
        }

        /// <summary>
        /// Link.
        /// </summary>
        /// <param name="deep"></param>
        private void linkCommon(bool deep)
        {
            onConsole?.Invoke($"{CLASS_NAME}.link {deep}");
            try
            {
                // Serialises deep links from configuration and shallow retries, so only one Link
                // call runs at a time.
                lock (_linkLock)
                {
                    // Disposal may have started while this thread waited for the lock.
                    if (_disposing)
                    {
                        return;
                    }

                    var cloudUserName = (platformIO.getString(Strings.UserName) ?? string.Empty).Trim();
                    // Splits on commas, semicolons and spaces and drops empties, so "a, b;c" gives
                    // a, b and c.
                    var devices = (platformIO.getString(Strings.Devices) ?? string.Empty)
                        .Split(new [] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    bool ok;
                    // Only deep links record the thread id; the finally block clears it even if
                    // Link throws.
                    _linkThreadId = deep ? Thread.CurrentThread.ManagedThreadId : 0;
                    try
                    {
                        // Outside development builds, or without an address entry, an empty
                        // address is passed.
                        _cloud.cloudAddress = SOLNOTECLicenseFiles.isDevelopment() &&
                                              driverConfiguration.ContainsKey(Strings.CloudAddress)
                            ? (platformIO.getString(Strings.CloudAddress) ?? string.Empty).Trim()
                            : string.Empty;
                        ok = _cloud.Link(cloudUserName,
                            platformIO.getString(Strings.Password) ?? string.Empty, devices,
                            platformIO.getSaved<string>(Strings.Token, string.Empty) ?? string.Empty);
                    }
                    finally
                    {
                        _linkThreadId = 0;
                    }
                    
                    if (!ok)
                    {
                        if (_disposing)
                        {
                            return;
                        }

                        // A refusal ends the link without a retry. After a shallow link,
                        // _tokenSave is cleared so the next apply links deeply even with unchanged
                        // values.
                        if (_cloud.wasRefused)
                        {
                            linkDone();
                            if (!deep)
                            {
                                // don't destroy saved password
                                _tokenSave = false;
                            }
                        }
                        else
                        {
                            // Other failures give the base class linkAgain as the retry action,
                            // which is a shallow link.
                            linkAgain(linkAgain);
                        }
                        return;
                    }

                    // Only a deep link reports an empty device list against the user name field;
                    // the message depends on whether a user name was given.
                    if (deep && _cloud.Devices.Count == 0)
                    {
                        invalidOption(Strings.UserName, 
                            cloudUserName.Length > 0 ? "No Eufy devices match given criteria." : "Expected devices, but found none.");
                    }
                    
                    // Zero devices with a user name set starts another shallow link. With no user
                    // name, or once devices exist, the link is finished.
                    if (_cloud.Devices.Count == 0 && cloudUserName.Length > 0)
                    {
                        linkAgain(linkAgain);
                    }
                    else
                    {
                        linkDone();
                    }
                }
                // Reached only when the locked block completes, so the disposing, refused and
                // retry paths return before it.
                onEnd();
            }
            catch (Exception e)
            {
                onException($"{CLASS_NAME}.link", e);
            }
        }

        /// <summary>
        /// Shallow link.
        /// </summary>
        private void linkAgain()
        {
            onConsole?.Invoke("linkAgain");
            // A shallow link never records a thread id, so a bad login during it only raises an
            // error.
            linkCommon(false);
        }

        /// <summary>
        /// New device.
        /// </summary>
        private void onAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{CLASS_NAME}.onAdd {device.ID} {device.Name}");
            try
            {
                // Only EufyVacuum devices are paired, and only when filterPairedDevice returns
                // false for them.
                if (!(device is EufyVacuum sweeper) || filterPairedDevice(device))
                {
                    return;
                }

                var pair = new CPLLCSDKPairedAppliance(this, sweeper, isDebug());
                lock (_appliancePairs)
                {
                    // The indexer replaces any earlier pair for the same ID. The lock keeps this,
                    // onPairedAgain and onAlert from using the dictionary at the same time.
                    _appliancePairs[device.ID] = pair;
                }

                // The pair is stored before it is established, so an alert during setup can
                // already find it.
                establishPairedDevice(pair, device, pair.UxCategory);
                onEnd();
            }
            catch (Exception e)
            {
                onException($"{CLASS_NAME}.onAdd", e);
            }
        }

        /// <summary>
        /// Somehow one already is paired.
        /// </summary>
        protected override void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh,
            SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{CLASS_NAME}.onPairedAgain {device?.ID}");
            // Only a CPLLCSDKPairedAppliance replacement for a known device is recorded; otherwise
            // the dictionary is left as it was.
            if (device == null || !(fresh is CPLLCSDKPairedAppliance pair))
            {
                return;
            }
            lock (_appliancePairs)
            {
                // Replaces the old entry, so later alerts for this ID reach the fresh pairing.
                _appliancePairs[device.ID] = pair;
            }
        }

        /// <summary>
        /// Device update.
        /// </summary>
        /// <param name="device">vacuum that just got an update</param>
        private void onDeviceUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{CLASS_NAME}.onUpdate {device.ID}");
            try
            {
                // Exceptions from the base update are reported rather than thrown back into the
                // cloud callback.
                onUpdate(device);
            }
            catch (Exception e)
            {
                onException("onUpdate", e);
            }
        }
        
        /// <summary>
        /// Generate an alert.
        /// </summary>
        /// <param name="sweeper">vacuum that sent the alert</param>
        /// <param name="message">message from Eufy</param>
        private void onAlert(EufyVacuum sweeper, string message)
        {
            onConsole?.Invoke($"{CLASS_NAME}.onAlert {sweeper.ID} {message}");
            try
            {
                CPLLCSDKPairedAppliance pair;
                lock (_appliancePairs)
                {
                    // An ID that was never paired, or was filtered out, finds no pair, and the
                    // null-conditional call drops the alert.
                    _appliancePairs.TryGetValue(sweeper.ID, out pair);
                }
                pair?.alert(message);
            }
            catch (Exception e)
            {
                onException($"{CLASS_NAME}.onAlert", e);
            }
        }
    }
}
