using System;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    /// <summary>
    /// A device the platform pairs with the host, as the host sees it.
    /// </summary>
    public interface IPlatformExtension
    {
        string ID { get; }

        string UxCategory { get; }

        /// <summary>
        /// Set by the host; raised after the shown state changed.
        /// </summary>
        Action<IPlatformExtension> onChanged { get; set; }

        /// <summary>
        /// The device changed: show its state again.
        /// </summary>
        void update();
    }
}
