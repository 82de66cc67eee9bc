using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device the driver shows: its id, name and the address of its product page.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string ID = string.Empty;
        public string Name = string.Empty;
        public string URL = string.Empty;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }
}
