/*
 * Connects an EufyTuyaLink over loopback to a TuyaServer that simulates one robot, with the link's
 * callbacks feeding queues and a field. Each case waits until the link is ready and has seen
 * battery 57, then checks the reported version. It then sends a control and sees both the echo and
 * the changed robot state. Finally it stops the server and waits until the link reports it is not
 * ready.
 */
using System.Collections.Concurrent;
using System.Linq;
using EufyWorld;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class TuyaLinkTests
{
    [Theory]
    [InlineData("3.3", "3.3")]
    [InlineData("3.5", "3.5")]
    [InlineData("3.3", "3.5")] // started with the wrong version, the link falls over to the robot's
    public void linkReachesReadyControlsAndSeesTheRobotGo(string robotVersion, string linkVersion)
    {
        WorldRobot robot = new WorldRobot { id = "eb1a00000000000000t1", model = "T2320", localKey = "0123456789abcdef", ip = "127.0.0.21", version = robotVersion, dps = new JObject { { "battery_level", 57 } } };
        World world = new World();
        world.accounts.Add(new WorldAccount { robots = { robot } });
        ConcurrentQueue<JObject> seen = new ConcurrentQueue<JObject>();
        ConcurrentQueue<bool> ready = new ConcurrentQueue<bool>();
        string version = null;
        using (TuyaServer server = new TuyaServer(world, robot))
        using (EufyTuyaLink link = new EufyTuyaLink(robot.id, robot.localKey, linkVersion))
        {
            server.Start();
            link.onDps = seen.Enqueue;
            link.onReady = ready.Enqueue;
            link.onVersion = v => version = v;
            link.Link(robot.ip);
            Assert.True(Wait.until(() => link.isReady && seen.Any(d => (int?)d["battery_level"] == 57), 8000));
            Assert.Equal(robotVersion, version);

            Assert.True(link.control(new JObject { { "cleaning_mode", "turbo" } }));
            Assert.True(Wait.until(() => seen.Any(d => (string)d["cleaning_mode"] == "turbo"), 2000));
            Assert.Equal("turbo", (string)robot.dps["cleaning_mode"]);

            // Disposing the server inside the using block drops the connection, which the link
            // must report as onReady(false).
            server.Dispose();
            Assert.True(Wait.until(() => !link.isReady && ready.Contains(false), 2000));
        }
    }
}
