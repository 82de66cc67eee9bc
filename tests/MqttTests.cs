using System;
using System.Threading;
using EufyWorld;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

public class MqttTests : IDisposable
{
    const string email = "owner@example.com", password = "robovac", office = "AMP1000000000004";
    readonly World world = World.load();

    public MqttTests()
    {
        // A cloud port of 0 makes the world take any free port. cloudAddress is then read back
        // after Start.
        world.cloudPort = 0;
        // This second account exists only to supply a thing name that belongs to another user, for
        // the foreign row of the refusal theory.
        world.accounts.Add(new WorldAccount { email = "other@example.com", password = "other", userId = "2000002" });
        world.Start();
    }

    public void Dispose()
    {
        world.Dispose();
    }

    [Fact]
    public void Cloud_robot_reports_its_status_and_a_command_comes_back()
    {
        using SOLNOTECEufy eufy = new SOLNOTECEufy { cloudAddress = world.cloudAddress, mqttPort = world.mqttPort };
        Assert.True(eufy.Link(email, password, null));
        EufyVacuum vac = eufy.Devices[office];
        Assert.True(Wait.until(() => vac.isAvailable && vac.statusText.Length > 0, 15000));
        Assert.Equal(SOLNOTECApplianceStatus.idle, vac.status);
        vac.setStart();
        Assert.True(Wait.until(() => vac.status == SOLNOTECApplianceStatus.running, 10000));
    }

    [Fact]
    public void Robot_watched_once_the_session_is_up_gets_its_status()
    {
        using EufyCloud cloud = new EufyCloud { cloudAddress = world.cloudAddress };
        Assert.True(cloud.signIn(email, password));
        JObject got = null;
        using EufyMqttLink link = new EufyMqttLink { onDps = (sn, dps) => got = sn == office ? dps : got };
        Assert.True(link.Link(cloud.readMqttInfo(), cloud.openudid, null, world.mqttPort));
        Assert.True(Wait.until(() => link.isReady, 10000));
        // The robot is watched only after isReady, which is the case the test name covers. The
        // refusal theory instead calls watch before Link.
        link.watch("T2290", office);
        Assert.True(Wait.until(() => got != null, 10000));
        Assert.True(JToken.DeepEquals(world.robot(office).dps, got));
    }

    [Theory]
    [InlineData(false, EufyText.cBadUserNameOrPassword)]
    [InlineData(true, EufyText.cNotAuthorized)]
    public void Refused_login_reports_onRefused_once_and_does_not_retry(bool foreign, string reason)
    {
        using EufyCloud cloud = new EufyCloud { cloudAddress = world.cloudAddress };
        Assert.True(cloud.signIn(email, password));
        JObject info = cloud.readMqttInfo();
        // A thing name from the other account is expected to be refused as not authorized. An
        // invented name is expected to be refused as a bad user name or password.
        info[EufyText.cThingName] = foreign ? Broker.thingName(world.accounts[1]) : "forged";
        int refusals = 0;
        string said = null;
        using EufyMqttLink link = new EufyMqttLink();
        link.onRefused = r => { said = r; Interlocked.Increment(ref refusals); };
        link.watch("T2290", office);
        Assert.True(link.Link(info, cloud.openudid, null, world.mqttPort));
        Assert.True(Wait.until(() => refusals > 0, 10000));
        Assert.Equal(reason, said);
        Assert.True(link.wasRefused);
        // This must come out false: for a full second after the first refusal, there may be
        // neither a second refusal nor a ready link.
        Assert.False(Wait.until(() => refusals > 1 || link.isReady, 1000));
    }
}
