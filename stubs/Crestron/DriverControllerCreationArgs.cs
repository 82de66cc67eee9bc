// Stand-in of the Crestron SDK's driver creation arguments (Crestron.DeviceDrivers.SDK): what the host
// hands a driver it creates, here the values kept for the driver (configuration items and values
// the driver saved through its configuration controller).
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(IDictionary<string, DriverEntityValue> savedValues)
        {
            SavedValues = savedValues ?? new Dictionary<string, DriverEntityValue>();
        }

        public IDictionary<string, DriverEntityValue> SavedValues { get; }
    }

    /// <summary>
    /// The resources the host lends a driver; this driver uses none of them.
    /// </summary>
    public class DriverImplementationResources
    {
    }
}
