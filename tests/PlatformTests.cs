using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EufyWorld;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Eufy.Platform;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public class PlatformTests : IDisposable
{
    const string email = "owner@example.com", password = "robovac";
    readonly World world = World.load();
    readonly List<Platform> platforms = new List<Platform>();
    // what the host keeps for the driver: item values and values saved through the controller
    readonly Dictionary<string, string> kept = new Dictionary<string, string>();

    public PlatformTests()
    {
        // A unique folder per test instance means a flag file left by one test cannot turn debug
        // on in another.
        SOLNOTECDebugFiles.files = Path.Combine(Path.GetTempPath(), "solnotec-flags-" + Guid.NewGuid().ToString("N"));
        world.cloudPort = 0;
        // This account has a password but no robots. The Preclose theory expects it to leave the
        // link pending.
        world.accounts.Add(new WorldAccount { email = "empty@example.com", password = password });
        world.Start();
    }

    public void Dispose()
    {
        platforms.ForEach(p => p.Dispose());
        world.Dispose();
        if (Directory.Exists(SOLNOTECDebugFiles.files))
            Directory.Delete(SOLNOTECDebugFiles.files, true);
    }

    Platform create()
    {
        Platform p;
        // Taking the snapshot of kept and handling ValueSaved both use the same lock, so a value
        // saved while the platform is being built is never read half written.
        lock (kept)
            p = new Platform(new DriverControllerCreationArgs(kept.ToDictionary(k => k.Key, k => new DriverEntityValue(k.Value))),
                new DriverImplementationResources());
        p.ConfigurationController.ValueSaved += (name, value) => { lock (kept) kept[name] = value.Value; };
        platforms.Add(p);
        return p;
    }

    static Dictionary<string, DriverEntityValue> values(string user, string pass, string cloud)
    {
        return new Dictionary<string, DriverEntityValue> { [Strings.UserName] = new DriverEntityValue(user),
            [Strings.Password] = new DriverEntityValue(pass), [Strings.CloudAddress] = new DriverEntityValue(cloud) };
    }

    IEnumerable<string> robotIds => world.robots.Select(r => r.id).OrderBy(x => x);

    IEnumerable<string> pairedIds(Platform p) => p.pairedDevices.Select(x => x.ID).OrderBy(x => x);

    [Fact]
    public void Start_with_saved_values_pairs_every_robot_and_stores_the_token()
    {
        // Seeding kept first makes the platform start as though the host had already saved these
        // items.
        foreach (var v in values(email, password, world.cloudAddress))
            kept[v.Key] = v.Value.Value;
        Platform p = create();
        // A null result means step E was accepted with no item errors.
        Assert.Null(p.ConfigurationController.ApplyConfigurationItems(Apply.Start, "E", values(email, password, world.cloudAddress)));
        Assert.Equal(robotIds, pairedIds(p));
        // The token saved through ValueSaved must contain every robot's id as a substring.
        Assert.All(robotIds, id => Assert.Contains(id, kept[Strings.Token]));
        Assert.False(p.isLinkPending);
    }

    [Fact]
    public void Start_offers_step_E_with_the_account_items()
    {
        var items = create().ConfigurationController.Args.Definition.Items;
        Assert.Equal(new[] { Strings.UserName, Strings.Password, Strings.Devices, Strings.CloudAddress }, items.Select(i => i.Name));
        Assert.Equal("E,E,E", string.Join(",", items.Take(3).Select(i => i.StepId)));
        Assert.Equal(Strings.Password, items.Single(i => i.Secret).Name);
    }

    [Fact]
    public void Dispose_closes_every_link_and_listener()
    {
        Platform p = create();
        var all = values(email, password, world.cloudAddress);
        all[Strings.Devices] = new DriverEntityValue("127.0.0.4");
        p.ConfigurationController.ApplyConfigurationItems(Apply.Preclose, "E", all);
        Assert.True(Wait.until(() => p.pairedDevices.All(x => ((CPLLCSDKPairedAppliance)x).appliance.isAvailable), 20000));
        // Once every appliance is available, the world should count exactly one open link per
        // robot. That total combines the Tuya servers' TCP clients with the broker's connections.
        Assert.Equal(world.robots.Count(), world.connections);
        p.Dispose();
        // new UdpClient(port) binds that port and throws SocketException if it is still held.
        // Binding and releasing each port therefore checks that the platform let go of these
        // listeners.
        foreach (int port in new[] { 6666, 6667, 7000 })
            new UdpClient(port).Dispose();
        // The world only sees links close once its servers notice, so the count is polled for up
        // to five seconds instead of checked at once.
        Assert.True(Wait.until(() => world.connections == 0, 5000));
    }

    // A refused login links no more; an account with no robots keeps trying; with no user name there is nothing to try.
    [Theory]
    [InlineData(email, "wrong", "Password,UserName", false)]
    [InlineData("empty@example.com", password, "UserName", true)]
    [InlineData("", "", "UserName", false)]
    public void Preclose_of_E_reports_errors_on_the_items(string user, string pass, string items, bool retry)
    {
        Platform p = create();
        ConfigurationItemErrors errors = p.ConfigurationController.ApplyConfigurationItems(Apply.Preclose, "E",
            values(user, pass, world.cloudAddress));
        // Error keys are sorted so the comparison does not depend on the order the controller
        // reports them in. A wrong password, for example, gives "Password,UserName".
        Assert.Equal(items, string.Join(",", errors.Errors.Keys.OrderBy(x => x)));
        Assert.Empty(p.pairedDevices);
        Assert.Equal(retry, p.isLinkPending);
    }

    [Fact]
    public void Restart_with_the_stored_token_and_the_cloud_down_pairs_the_saved_robots()
    {
        // The first platform signs in and its saved values, the token among them, land in kept.
        create().ConfigurationController.ApplyConfigurationItems(Apply.Preclose, "E", values(email, password, world.cloudAddress));
        platforms[0].Dispose();
        // The second platform starts with only this replacement cloud address and whatever the
        // first run left in kept. It must still pair every robot.
        kept[Strings.CloudAddress] = SOLNOTECEufyTests.closedAddress();
        Platform p = create();
        Assert.Null(p.ConfigurationController.ApplyConfigurationItems(Apply.Start, "E",
            values(email, password, kept[Strings.CloudAddress])));
        Assert.Equal(robotIds, pairedIds(p));
    }

    [Fact]
    public void A_vacuums_new_error_reaches_its_paired_appliance_as_an_alert()
    {
        Platform p = create();
        p.ConfigurationController.ApplyConfigurationItems(Apply.Preclose, "E", values(email, password, world.cloudAddress));
        // Single throws unless exactly one paired device has this id, so the world data must keep
        // that robot id.
        var kitchen = (CPLLCSDKPairedAppliance)p.pairedDevices.Single(x => x.ID == "eb1a0000000000000001");
        string shown = null;
        kitchen.onAlert = (pair, message) => shown = message;
        Assert.True(Wait.until(() => kitchen.appliance.isAvailable, 10000));
        // The robot's new warn value must travel over the live link to the appliance. There
        // "Wheel_stuck" is shown as "Wheel Stuck".
        world.robot(kitchen.ID).set(new JObject { ["warn"] = "Wheel_stuck" });
        Assert.True(Wait.until(() => shown == "Wheel Stuck", 5000));
        Assert.Equal(shown, kitchen.lastAlert);
    }

    [Fact]
    public void A_flag_file_turns_debug_on_and_its_removal_off()
    {
        Platform p = create();
        Assert.False(p.isDebug());
        // The flag file is named after the Platform assembly and placed inside the per-test debug
        // folder.
        string flag = Path.Combine(SOLNOTECDebugFiles.files, typeof(Platform).Assembly.GetName().Name);
        File.WriteAllText(flag, "");
        // Turning debug on must also set onConsole, and turning it off must clear it again, which
        // the next wait checks.
        Assert.True(Wait.until(() => p.isDebug() && p.onConsole != null, 5000));
        File.Delete(flag);
        Assert.True(Wait.until(() => !p.isDebug() && p.onConsole == null, 5000));
    }

    class Owner : ICPLLCOwner
    {
        /// <summary>
        /// An owner with no console, so the list has nowhere to write.
        /// </summary>
        public Action<string> onConsole => null;
    }

    [Fact]
    public void Interlock_list_selects_one_of_its_buttons()
    {
        var device = new SOLNOTECListButtonsDevice { Name = "Fan", buttons = { "Low", "Medium", "High" } };
        var list = new CPLLCSDKDeviceListInterlock(new Owner(), device, "Speed", 2);
        // The list starts with no button selected.
        Assert.Equal("", list.Current);
        list.setMode("Medium");
        Assert.Equal("Medium", list.Current);
        // unknown, and beyond the list's two buttons
        list.setMode("Turbo");
        list.setMode("High");
        // Neither of the last two calls changed the selection, so "Medium" is still current.
        Assert.Equal("Medium", list.Current);
    }
}
