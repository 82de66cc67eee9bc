// Stand-in of the Crestron SDK's data-driven configuration definition
// (Crestron.DeviceDrivers.EntityModel.Data): the steps and items a driver asks the host to show.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public class ConfigurationStep
    {
        public string Id = string.Empty;
        public string LearnMoreUrl = string.Empty;
    }

    public class ConfigurationItem
    {
        /// <summary>The key of the item's value.</summary>
        public string Name = string.Empty;
        public string Id = string.Empty;
        public string StepId = string.Empty;
        public string Label = string.Empty;
        public string Guidance = string.Empty;
        public string Default = string.Empty;
        public bool Required;
        /// <summary>The host hides the value as it is typed and shown.</summary>
        public bool Secret;
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationStep> Steps = new List<ConfigurationStep>();
        public List<ConfigurationItem> Items = new List<ConfigurationItem>();
    }
}
