using System;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Cached read of the control system's version through
    /// <c>SendControlSystemCommand("version")</c>. A read that yields no
    /// version line is not cached; misses are retried at most thrice, then
    /// again after 60 s.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        /// <summary>
        /// Optional observation points for the caller's own debug output and
        /// exception assertions; the read contains faults and reports them, so
        /// nothing escapes below the control call.
        /// </summary>
        public static Action<string> onConsole;

        public static Action<string, Exception> onException;

        /// <summary>
        /// The cached version string, read through on first use. Empty until
        /// a read succeeds.
        /// </summary>
        public static string version()
        {
            if (onConsole != null)
            {
                onConsole("SOLNOTECHomeVersion.version");
            }
            // The lock serializes the read, so concurrent first callers send at most one control
            // command at a time.
            lock (_lock)
            {
                _read();
                return _version;
            }
        }

        /// <summary>
        /// True when the connected system is at least major.minor;
        /// <paramref name="unknown"/> while no read has succeeded.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            if (onConsole != null)
            {
                onConsole(
                    "SOLNOTECHomeVersion.atLeast: " + major + "." + minor);
            }
            lock (_lock)
            {
                _read();
                if (_version == string.Empty)
                {
                    return unknown;
                }
                // Example: a system at 2.8 with atLeast(2, 7) is true, and atLeast(3, 0) is false.
                return _major > major ||
                    (_major == major && _minor >= minor);
            }
        }

        private static void _read()
        {
            if (_version != string.Empty)
            {
                return; // hit
            }
            // attempt budget: a steady miss (an old system that answers with
            // no version line) stops re-querying after 3, retried after 60 s
            if (_attempts >= 3 && Environment.TickCount - _attemptTick < 60000)
            {
                return;
            }
            // Attempts are never reset after 3. After the 60 s wait, each later miss allows one
            // more query and restarts the wait.
            _attempts++;
            _attemptTick = Environment.TickCount;
            if (onConsole != null)
            {
                onConsole(
                    "SOLNOTECHomeVersion.read: " +
                    "SendControlSystemCommand(\"version\") " + _attempts + "/3");
            }
            try
            {
                string response = string.Empty;
                bool accepted = CrestronConsole.SendControlSystemCommand(
                    "version", ref response);
                Match match = _match(response);
                if (onConsole != null)
                {
                    onConsole(
                        "SOLNOTECHomeVersion.read: accepted=" + accepted +
                        " matched=" + match.Success);
                }
                if (!match.Success)
                {
                    return; // nothing trustworthy yet: asked again next call
                }
                // Group 1 is the version token, and groups 2 and 3 are the major and minor numbers
                // from the parenthesis; without it they are read from the token, "3.02.07" giving 3.2.
                string[] numbers = match.Groups[2].Success ? new[] { match.Groups[2].Value, match.Groups[3].Value } : match.Groups[1].Value.Split('.');
                int.TryParse(numbers[0], out _major);
                int.TryParse(numbers.Length > 1 ? numbers[1] : string.Empty, out _minor);
                // The version is stored last, so the cache only counts as a hit once major and
                // minor are set.
                _version = match.Groups[1].Value;
            }
            catch (Exception exception)
            {
                //a fault must not escape to the caller: reported, and
                //nothing is cached
                onException?.Invoke("SOLNOTECHomeVersion.read", exception);
            }
        }

        private static Match _match(string response)
        {
            if (onConsole != null)
            {
                onConsole("SOLNOTECHomeVersion._match");
            }
            // "Version" is tried before "Application", and the first pattern that matches wins.
            foreach (string prefix in new[] { "Version", "Application" })
            {
                Match match = Regex.Match(
                    response ?? string.Empty,
                    Regex.Escape(prefix) + @"\s*:\s*(\S+)(?:\s*\((\d+)\.(\d+))?");
                if (match.Success)
                {
                    return match;
                }
            }
            return Match.Empty;
        }

        private static readonly object _lock = new object();
        private static string _version = string.Empty;
        private static int _major;
        private static int _minor;
        private static int _attempts;
        private static int _attemptTick;
    }
}
