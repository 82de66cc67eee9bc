using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The driver that owns devices and their lists; they print through its console, which
    /// follows its debug setting.
    /// </summary>
    public interface ICPLLCOwner
    {
        Action<string> onConsole { get; }
    }
}
