// Stand-in of the Crestron SDK's data-driven configuration (Crestron.DeviceDrivers.SDK.EntityModel):
// the host applies the values of a step through the driver's controller and shows the errors it
// gets back; values the driver saves through the controller are handed back at the next creation.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class DataDrivenConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    /// <summary>
    /// The errors of an apply, by item name.
    /// </summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors)
        {
            Errors = new Dictionary<string, string>(errors);
        }

        public IReadOnlyDictionary<string, string> Errors { get; }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            /// <summary>The driver starts with the values kept for it.</summary>
            Start,
            /// <summary>The user closes a step with the values entered.</summary>
            Preclose
        }

        protected DataDrivenConfigurationController(DataDrivenConfigurationArgs args)
        {
            Args = args;
        }

        public DataDrivenConfigurationArgs Args { get; }

        /// <summary>The host keeps a saved value for the driver's next creation.</summary>
        public event Action<string, DriverEntityValue> ValueSaved;

        /// <summary>Null when the values are accepted.</summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue> values);

        public void SaveValue(string name, DriverEntityValue value)
        {
            ValueSaved?.Invoke(name, value);
        }
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue>, ConfigurationItemErrors> apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue>, ConfigurationItemErrors> apply) : base(args)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue> values)
        {
            return apply(action, stepId, values);
        }
    }
}
