namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// The names of the configuration items and saved values.
    /// </summary>
    public static class Strings
    {
        public const string UserName = "UserName";
        public const string Password = "Password";
        public const string Devices = "Devices";
        public const string CloudAddress = "CloudAddress";
        public const string Token = "Token";
    }
}
