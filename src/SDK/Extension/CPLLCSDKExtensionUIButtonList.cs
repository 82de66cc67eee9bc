using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of at most number buttons shown by the host under the item's name.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public readonly string coverType;
        /// <summary>
        /// The share of the tile the list takes, in percent.
        /// </summary>
        public readonly int height;
        public readonly string item;
        public readonly int number;
        protected readonly ICPLLCOwner owner;
        protected readonly List<string> buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int height, string item, int number)
        {
            this.owner = owner;
            this.coverType = coverType ?? string.Empty;
            this.height = height;
            this.item = item ?? string.Empty;
            this.number = number;
        }

        /// <summary>
        /// Adds a button; a repeated one, or one beyond number, is left out.
        /// </summary>
        public bool add(string button)
        {
            lock (buttons)
            {
                if (string.IsNullOrEmpty(button) || buttons.Count >= number || buttons.Contains(button))
                {
                    owner?.onConsole?.Invoke("CPLLCSDKExtensionUIButtonList " + item + ": left out " + button);
                    return false;
                }
                buttons.Add(button);
                return true;
            }
        }
    }
}
