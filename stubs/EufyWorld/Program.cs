// Stand-in of the Eufy world, run as a program: dotnet run --project stubs/EufyWorld [data file]
using System;
using System.Threading;

namespace EufyWorld
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            World world = World.load(args.Length > 0 ? args[0] : null);
            world.onConsole = Console.WriteLine;
            // a fixed port, so the cloud address typed into the host stays right after a restart
            world.cloudPort = 18080;
            world.Start();
            Console.WriteLine("Eufy world: cloud address " + world.cloudAddress + ", broker 127.0.0.1:" + world.mqttPort);
            foreach (WorldRobot robot in world.robots)
                Console.WriteLine("  robot " + robot.id + " " + robot.model + " " + (robot.cloud ? "cloud" : robot.ip + " Tuya " + robot.version));
            ManualResetEvent quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            quit.WaitOne();
            world.Dispose();
            return 0;
        }
    }
}
