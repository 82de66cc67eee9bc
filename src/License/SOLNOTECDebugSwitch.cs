using System;
using System.Reflection;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /// <summary>
    /// A module's debug gate: the driver flag and the global flag, the logger
    /// switched with them, onChanged for the module's own end (record
    /// timestamps, resets of module state), and a banner printed per state.
    /// Construct passive - no file scans, no watchers - and Start activates.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>
        /// Debug on/off changed; subscribe before Start.
        /// </summary>
        public Action<bool> onChanged;

        /// <summary>
        /// Scan and logger failures, tagged with the operation.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Every operation's steps - state reads, scans, teardown - in the
        /// order they ran; wire to the module's own debug print. Not the
        /// banner: the banner prints with the switch's own print.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// The logger exists from construction, so Log never sees null. Start on it only happens
        /// when debug turns on.
        /// </summary>
        private SOLNOTECLogger _logger = new SOLNOTECLogger();

        public SOLNOTECLogger Logger
        {
            get { return _logger; }
        }

        private void _setLogger(SOLNOTECLogger value)
        {
            _logger = value;
        }

        private bool _isOn;

        public bool isOn
        {
            get { return _isOn; }
        }

        private void _setOn(bool value)
        {
            _isOn = value;
        }

        private string _driverVersion = "unknown";

        /// <summary>
        /// Version captured at Start; shown in the banner line.
        /// </summary>
        public string driverVersion
        {
            get { return _driverVersion; }
        }

        private void _setDriverVersion(string value)
        {
            _driverVersion = value;
        }

        private readonly Assembly _assembly;
        private readonly string _moduleTag;
        /// <summary>
        /// When true, debug stays on regardless of both flag files.
        /// </summary>
        private readonly bool _atStart;
        private SOLNOTECFileFlag _driverSwitch;
        private SOLNOTECFileFlag _globalSwitch;

        /// <summary>
        /// Passive: no file scans and no watchers until Start; atStart turns
        /// debug (and the logger) on at once.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            _assembly = assembly;
            _moduleTag = module;
            _atStart = atStart;
            // Setting the state here means the first scan with a matching state prints nothing and
            // does not raise onChanged.
            _setOn(atStart);
            if (isOn)
            {
                _enableLogger();
            }
        }

        /// <summary>
        /// Capture the version once, create the flags, and run any state a
        /// flag already holds.
        /// </summary>
        public void Start()
        {
            string assemblyName = _assembly.GetName().Name;
            _setDriverVersion(SOLNOTECLicenseFiles.driverVersion(_assembly));
            // An empty version read is shown as "unknown" in the banners.
            if (driverVersion == string.Empty)
            {
                _setDriverVersion("unknown");
            }
            if (onConsole != null)
            {
                onConsole("SOLNOTECDebugSwitch.Start: " + assemblyName);
            }
            // Only the atStart case prints a banner here. Otherwise the first banner comes from a
            // scan that changes the state.
            if (_atStart)
            {
                CrestronConsole.PrintLine(
                    _moduleTag + " debug: " + driverVersion +
                    " (no xg.exe version read in SimplSharp)");
            }
            // The driver flag is keyed by assembly name and the global flag by the shared name.
            // Both trigger the same rescan.
            _driverSwitch = new SOLNOTECFileFlag(SOLNOTECDebugFiles.files, assemblyName)
            {
                onException = _onException,
                onChanged = _scan
            };
            _globalSwitch = new SOLNOTECFileFlag(
                SOLNOTECDebugFiles.files,
                SOLNOTECDebugFiles.global)
            {
                onException = _onException,
                onChanged = _scan
            };
            // Flags start only after both exist, so a scan raised during Start sees both switches.
            foreach (SOLNOTECFileFlag flag in new[]
            {
                _driverSwitch, _globalSwitch
            })
            {
                flag.Start();
            }
        }

        public void Dispose()
        {
            if (onConsole != null)
            {
                onConsole("SOLNOTECDebugSwitch.Dispose");
            }
            // The flags are null if Start never ran.
            _driverSwitch?.Dispose();
            _globalSwitch?.Dispose();
            Logger?.Stop();
        }

        /// <summary>
        /// Drivers call through here; never the logger directly, so the gate
        /// stays with the switch.
        /// </summary>
        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void _scan()
        {
            if (onConsole != null)
            {
                onConsole("SOLNOTECDebugSwitch.scan");
            }
            // Debug is on if either flag or atStart is set. The null checks cover a scan raised
            // while the flags are still being created.
            bool on = _atStart ||
                (_driverSwitch?.isSet ?? false) ||
                (_globalSwitch?.isSet ?? false);
            if (on == isOn)
            {
                return;
            }
            //one console line per change
            CrestronConsole.PrintLine(
                _moduleTag + " debug: " + driverVersion + " " + (on ? "ON" : "OFF"));
            _setOn(on);
            // Turning off does not stop the logger; only Dispose stops it.
            if (on)
            {
                _enableLogger();
            }
            onChanged?.Invoke(on); // last, so a reset's own log lines queue after
        }

        private void _enableLogger()
        {
            Logger.Start();
            // The display target is set once and kept afterwards, so one assigned by the module is
            // not overwritten.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = _displayMessage;
            }
        }

        private void _onException(string operation, Exception exception)
        {
            onException?.Invoke(operation, exception);
        }

        /// <summary>
        /// This overload fits the flag's Action&lt;bool&gt;. It ignores the value and re-reads both
        /// flags, because one flag alone does not decide the state.
        /// </summary>
        private void _scan(bool state)
        {
            _scan();
        }

        private void _displayMessage(string message)
        {
            CrestronConsole.PrintLine(_moduleTag + " debug: " + message);
        }
    }
}
