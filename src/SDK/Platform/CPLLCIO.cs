using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A configuration item's value: the one in use and the one handed back by the host at
    /// creation.
    /// </summary>
    public class CPLLCIOValue
    {
        public string Value = string.Empty;
        public string SeedValue = string.Empty;
        public ConfigurationItem Item;
    }

    /// <summary>
    /// Builds the data-driven configuration the host shows, holds the values of its items, and
    /// keeps the values the driver saves through the configuration controller.
    /// </summary>
    public class CPLLCIO
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public DataDrivenConfigurationController ConfigurationController;

        private readonly Dictionary<string, CPLLCIOValue> configuration;
        private readonly IDictionary<string, DriverEntityValue> seeds;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<string> errorItems = new List<string>();
        private ConfigurationStep step;

        public CPLLCIO(Dictionary<string, CPLLCIOValue> driverConfiguration, IDictionary<string, DriverEntityValue> seedValues)
        {
            configuration = driverConfiguration;
            seeds = seedValues ?? new Dictionary<string, DriverEntityValue>();
        }

        public DataDrivenConfigurationArgs Args { get; } = new DataDrivenConfigurationArgs();

        /// <summary>
        /// The items that show the error of a refused login.
        /// </summary>
        public IEnumerable<string> loginItems
        {
            get { return errorItems.ToList(); }
        }

        /// <summary>
        /// Items added after it belong to this step.
        /// </summary>
        public void addStep(string id)
        {
            onConsole?.Invoke("CPLLCIO.addStep " + id);
            step = new ConfigurationStep { Id = id };
            Args.Definition.Steps.Add(step);
        }

        /// <summary>
        /// The "learn more" link of the current step.
        /// </summary>
        public void addLM(string url)
        {
            if (step != null)
            {
                step.LearnMoreUrl = url ?? string.Empty;
            }
        }

        /// <summary>
        /// A text item; its value starts as the one the host handed back, else the default.
        /// </summary>
        public void addString(string name, string id, string guidance, string defaultValue, bool required = false, bool secret = false)
        {
            onConsole?.Invoke("CPLLCIO.addString " + name + " " + id);
            ConfigurationItem item = new ConfigurationItem
            {
                Name = name, Id = id, StepId = step?.Id ?? string.Empty, Guidance = guidance ?? string.Empty,
                Default = defaultValue ?? string.Empty, Required = required, Secret = secret
            };
            Args.Definition.Items.Add(item);
            string value = seed(name) ?? item.Default;
            configuration[name] = new CPLLCIOValue { Value = value, SeedValue = value, Item = item };
        }

        /// <summary>
        /// The items of the step that show a refused login's error.
        /// </summary>
        public void errorsOn(string stepId, params string[] items)
        {
            foreach (string name in items)
            {
                if (configuration.TryGetValue(name, out CPLLCIOValue value) && value.Item.StepId == stepId && !errorItems.Contains(name))
                {
                    errorItems.Add(name);
                }
            }
        }

        /// <summary>
        /// A value the driver keeps, starting as the one the host handed back, else the default.
        /// </summary>
        public void addSaved<T>(string name, T defaultValue)
        {
            lock (saved)
            {
                saved[name] = seed(name) ?? text(defaultValue);
            }
        }

        /// <summary>
        /// Keeps the value and saves it through the controller, so the host hands it back at the
        /// next creation.
        /// </summary>
        public void storeSaved<T>(string name, T value, DataDrivenConfigurationController controller)
        {
            onConsole?.Invoke("CPLLCIO.storeSaved " + name);
            string t = text(value);
            lock (saved)
            {
                saved[name] = t;
            }
            (controller ?? ConfigurationController)?.SaveValue(name, new DriverEntityValue(t));
        }

        public T getSaved<T>(string name, T defaultValue)
        {
            string t;
            lock (saved)
            {
                if (!saved.TryGetValue(name, out t))
                {
                    return defaultValue;
                }
            }
            try
            {
                return (T)Convert.ChangeType(t, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCIO.getSaved " + name, e);
                return defaultValue;
            }
        }

        /// <summary>
        /// The item's value in use, or null for an unknown item.
        /// </summary>
        public string getString(string name)
        {
            return configuration.TryGetValue(name, out CPLLCIOValue value) ? value.Value : null;
        }

        /// <summary>
        /// Gives each item without a label one made from its name: "UserName" is shown as
        /// "User Name".
        /// </summary>
        public static void fillIn(IEnumerable<ConfigurationItem> items)
        {
            foreach (ConfigurationItem item in items.Where(i => string.IsNullOrEmpty(i.Label)))
            {
                item.Label = Regex.Replace(item.Name, "(?<=[a-z0-9])(?=[A-Z])", " ");
            }
        }

        private string seed(string name)
        {
            return seeds.TryGetValue(name, out DriverEntityValue value) && value != null ? value.Value : null;
        }

        private static string text<T>(T value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
