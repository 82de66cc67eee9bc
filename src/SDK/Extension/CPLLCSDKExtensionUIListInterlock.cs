namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list of which one button is the current one.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private string current;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int height, string item, int number) :
            base(owner, coverType, height, item, number)
        {
        }

        /// <summary>
        /// The current button, or null before one is set.
        /// </summary>
        public string Current
        {
            get
            {
                lock (buttons)
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Makes the button of that name the current one; a name not in the list changes nothing.
        /// </summary>
        public void setMode(string mode)
        {
            lock (buttons)
            {
                if (mode != null && buttons.Contains(mode))
                {
                    current = mode;
                    return;
                }
            }
            owner?.onConsole?.Invoke("CPLLCSDKExtensionUIListInterlock " + item + ": no button " + mode);
        }
    }
}
