// Stand-in of the Crestron SDK's entity value (Crestron.DeviceDrivers.EntityModel): a value the host
// hands a driver or keeps for it; here always a text.
namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverEntityValue
    {
        public DriverEntityValue(string value)
        {
            Value = value ?? string.Empty;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }
}
