using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device shown as a list of buttons, under a cover of the given type.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType = string.Empty;
        public List<string> buttons = new List<string>();
    }
}
