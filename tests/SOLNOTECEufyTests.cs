/*
 * Drives SOLNOTECEufy against a simulated World that each test starts on a free port (cloudPort 0)
 * and disposes together with the driver. The constructor routes the driver's callbacks into queues
 * and fields: added device IDs, errors, the saved token and a count of refused logins. Each test
 * asserts on these after Link or checkLogin returns. The cases cover a good account, a taken
 * discovery port, refused logins, linking from a saved list with the cloud up or down, joining
 * listed addresses, and the three results of checkLogin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EufyWorld;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

public class SOLNOTECEufyTests : IDisposable
{
    const string email = "owner@example.com", password = "robovac";
    const string kitchen = "eb1a0000000000000001", bedroom = "eb1a0000000000000003";
    readonly World world = World.load();
    readonly SOLNOTECEufy eufy = new SOLNOTECEufy();
    readonly ConcurrentQueue<string> added = new ConcurrentQueue<string>(), errors = new ConcurrentQueue<string>();
    string token;
    int invalid;

    public SOLNOTECEufyTests()
    {
        world.cloudPort = 0;
        world.Start();
        eufy.cloudAddress = world.cloudAddress;
        eufy.onAdd = d => added.Enqueue(d.ID);
        eufy.onToken = t => token = t;
        eufy.onError = e => errors.Enqueue(e);
        eufy.onInvalidLogin = () => invalid++;
    }

    public void Dispose()
    {
        eufy.Dispose();
        world.Dispose();
    }

    /// <summary>The address of a cloud that cannot be reached: a loopback port nothing listens on.</summary>
    internal static string closedAddress()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener releases it, so nothing
        // listens at the returned address.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return "http://127.0.0.1:" + port;
    }

    bool available(string id)
    {
        // Waits up to 15 s for the robot to be available and to have reported status text.
        return Wait.until(() => eufy.Devices[id].isAvailable && eufy.Devices[id].statusText.Length > 0, 15000);
    }

    [Fact]
    public void Link_good_account_adds_every_robot_saves_the_list_and_links_a_local_robot()
    {
        Assert.True(eufy.Link(email, password, null));
        Assert.Equal(world.robots.Select(r => r.id).OrderBy(x => x), added.OrderBy(x => x));
        // The token is the JSON list of robots the driver saved, keyed here by id.
        Dictionary<string, EufyRobotInfo> saved = JsonConvert.DeserializeObject<List<EufyRobotInfo>>(token).ToDictionary(r => r.id);
        Assert.Equal(world.robots.Count(), saved.Count);
        Assert.Equal(world.robot(kitchen).localKey, saved[kitchen].localKey);
        Assert.Equal("127.0.0.2", saved[kitchen].ip);
        // The bedroom robot has no known address, so it is saved with an empty ip.
        Assert.Equal("", saved[bedroom].ip);
        Assert.True(saved["AMP1000000000004"].cloud);
        // only the local robot without an address is reported, not the cloud robot
        Assert.Contains(errors, e => e.Contains("Bedroom"));
        Assert.DoesNotContain(errors, e => e.Contains("Office"));
        Assert.False(eufy.wasRefused);
        Assert.True(available(kitchen));
        Assert.NotEqual(SOLNOTECApplianceStatus.offline, eufy.Devices[kitchen].status);
    }

    [Fact]
    public void A_discovery_port_taken_is_reported_and_Link_goes_on()
    {
        using UdpClient taken = new UdpClient(6666);
        // The UdpClient above holds port 6666, so the driver's discovery bind fails; ??= keeps
        // only the first failure's location.
        string failed = null;
        eufy.onException = (where, e) => failed ??= where;
        Assert.True(eufy.Link(email, password, null));
        Assert.Contains("6666", failed);
        Assert.True(available(kitchen));
    }

    [Theory]
    [InlineData(email, "wrong")]
    [InlineData("nobody@example.com", password)]
    public void Refused_login_sets_wasRefused_and_raises_onInvalidLogin(string user, string pass)
    {
        Assert.False(eufy.Link(user, pass, null));
        Assert.True(eufy.wasRefused);
        // onInvalidLogin fires exactly once per refused Link.
        Assert.Equal(1, invalid);
        Assert.Contains(errors, e => e.Contains("refused"));
        Assert.Empty(added);
    }

    // The saved key is stale while the cloud answers (the cloud's key wins) and right when it is down.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Saved_list_links_with_or_without_the_cloud(bool cloudUp)
    {
        WorldRobot r = world.robot(kitchen);
        // With the cloud up, the saved key is wrong so the token can show that the cloud's key
        // replaced it; with the cloud down, the saved key is the driver's only source.
        string saved = JsonConvert.SerializeObject(new[] { new EufyRobotInfo { id = r.id, model = r.model, name = r.name,
            ip = r.ip, version = r.version, localKey = cloudUp ? "0000000000000000" : r.localKey } });
        if (!cloudUp)
            eufy.cloudAddress = closedAddress();
        Assert.True(eufy.Link(email, password, null, saved));
        // With the cloud up every account robot is added; with it down, only the one saved robot
        // is added.
        Assert.Equal(cloudUp ? world.robots.Count() : 1, added.Count);
        Assert.Equal(!cloudUp, errors.Any(e => e.Contains("cannot be reached")));
        Assert.False(eufy.wasRefused);
        Assert.Equal(0, invalid);
        Assert.Contains(r.localKey, token);
        Assert.True(available(kitchen));
    }

    // Only one unclaimed address and one local robot without an address are joined.
    [Theory]
    [InlineData("127.0.0.4", "127.0.0.4")]
    [InlineData("127.0.0.4,127.0.0.9", "")]
    [InlineData("127.0.0.2", "")]
    public void Listed_address_joins_the_one_robot_without_one(string addresses, string joined)
    {
        Assert.True(eufy.Link(email, password, addresses.Split(',')));
        Assert.Equal(joined, eufy.Devices[bedroom].Address);
        Assert.True(joined.Length == 0 || available(bedroom));
    }

    [Fact]
    public void CheckLogin_answers_true_false_and_null()
    {
        Assert.True(eufy.checkLogin(email, password));
        Assert.False(eufy.checkLogin(email, "wrong"));
        eufy.cloudAddress = closedAddress();
        // null means the cloud could not be asked, as distinct from false for a refusal.
        Assert.Null(eufy.checkLogin(email, password));
    }
}
