/*
 * Holds the guidance texts shown beside the sign-in, robot address and cloud address configuration
 * items, each as a constant string.
 */
namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// The texts shown with the configuration items.
    /// </summary>
    public static class Guidance
    {
        public const string RegisteredUserName = "The e-mail address of your Eufy account.";
        public const string RegisteredPassword = "The password of your Eufy account.";
        /// <summary>
        /// Shown for the optional item that lists robot addresses separated by commas.
        /// </summary>
        public const string OwnerDevices =
            "Optional: the network addresses of your robots, separated by commas, for robots the cloud gives no address for.";
        public const string CloudAddress = "Development only: the base address of the Eufy cloud to use instead of Eufy's own.";
    }
}
