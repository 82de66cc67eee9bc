using System;
using System.Threading;

public static class Wait
{
    /// <summary>Polls f until it holds or ms pass; reports whether it held.</summary>
    public static bool until(Func<bool> f, int ms)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!f())
        {
            if (DateTime.UtcNow > end)
                return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
