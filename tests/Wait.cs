using System;
using System.Diagnostics;
using System.Threading;

/// <summary>Polls a condition until it holds or the time runs out.</summary>
public static class Wait
{
    public static bool until(Func<bool> condition, int ms)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > ms)
                return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
