/*
 * These tests run EufyVacuum against robots from the world's data file with no network between
 * them. join ties the two together: the vacuum's send hands each value to the robot, and the
 * robot's onReport feeds the changed values back into the vacuum's apply. The vacuum is first
 * seeded with a copy of the robot's current dps. One theory decodes the seeded values and checks
 * that a repeated error raises a single alert. The other runs actions step by step, checking both
 * the last value sent and the state shown once the report has come back.
 */
using System.Collections.Generic;
using System.Linq;
using EufyWorld;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class EufyVacuumTests
{
    // A vacuum joined to a robot of the world's data file: what it sends reaches the robot and
    // the robot's reports come back through apply.
    private static EufyVacuum join(string model, out WorldRobot robot, List<JObject> sent)
    {
        // First throws if the data file has no robot of this model, so each InlineData model must
        // be present there.
        WorldRobot r = robot = World.load().robots.First(x => x.model == model);
        EufyVacuum vac = new EufyVacuum(new EufyRobotInfo { id = r.id, model = model, cloud = r.cloud });
        // Every sent value is recorded in sent before it reaches the robot, and send always
        // reports success. The checks made straight after each action rely on the robot's report
        // having reached vac.apply by the time the action call returns.
        vac.send = v => { sent.Add(v); r.apply(v); return true; };
        r.onReport += (x, changed) => vac.apply(changed);
        // The vacuum gets a deep copy, so it never shares the robot's own dps object.
        vac.apply((JObject)r.dps.DeepClone());
        return vac;
    }

    [Theory]
    [InlineData("T2351", "idle charging", "battery 76%; filter 85% | mop 21 hours; model RoboVac X10 Pro Omni (T2351)", "200", "{'warn':'Low_power'}", "Low Battery")]
    [InlineData("T2320", "idle charging", "battery 64%; model RoboVac X9 Pro (T2320)", "Standard", "{'error_code':'AxDYNg=='}", "Wheel Stuck")]
    [InlineData("T2290", "idle fully charged", "battery 100%; model RoboVac G30 Mop (T2290)", "Standard", "{'23':'BVIDCNk2'}", "Robot Trapped")]
    public void reportsDecodeAndANewErrorAlertsOnce(string model, string state, string details, string suction, string error, string alert)
    {
        EufyVacuum vac = join(model, out WorldRobot robot, new List<JObject>());
        List<string> alerts = new List<string>();
        vac.onAlert = (v, a) => alerts.Add(a);
        Assert.Equal(state, vac.status + " " + vac.statusText);
        Assert.Equal(details, string.Join("; ", vac.details));
        Assert.Equal(suction, vac.modes[0].value);

        // The same error value is set twice. The alert list must still hold it only once, so an
        // unchanged error may not alert again.
        robot.set(JObject.Parse(error));
        robot.set(JObject.Parse(error));
        Assert.Equal(new[] { alert }, alerts);
        // While the error stands, the status text gains an em dash and the alert. For example, the
        // T2351 row gives "idle charging — Low Battery".
        Assert.Equal(state + " \u2014 " + alert, vac.status + " " + vac.statusText);
    }

    // Each step: the action, the values sent, then the state shown after the robot's report
    // (for suction, the mode's value).
    [Theory]
    [InlineData("T2351", "start|{'work_mode':'AutoClean'}|running cleaning", "pause|{'power':false}|paused paused", "start|{'power':true}|running cleaning",
        "pause|{'power':false}|paused paused", "resume|{'power':true}|running cleaning", "spot|{'work_mode':'Spot'}|running spot cleaning",
        "dock|{'go_home':true}|running returning to charge", "stop|{'power':false}|finished idle", "locate|{'locate_position':true}|finished idle",
        "suction=210|{'clean_speed':'210'}|210")]
    [InlineData("T2320", "start|{'mode_ctrl':'BBoCCAE='}|running cleaning", "pause|{'mode_ctrl':'AggN'}|paused paused", "resume|{'mode_ctrl':'AggO'}|running cleaning",
        "stop|{'mode_ctrl':'AggM'}|finished idle", "spot|{'mode_ctrl':'BggDMgIIAQ=='}|running spot cleaning", "dock|{'mode_ctrl':'AggG'}|running returning to charge",
        "locate|{'find_robot':true}|running returning to charge", "suction=turbo|{'cleaning_mode':'turbo'}|Turbo")]
    [InlineData("T2290", "start|{'mode_ctrl':'BBoCCAE='}|running cleaning", "suction=Turbo|{'cleaning_mode':2}|Turbo")]
    public void commandsSendTheProtocolsValuesAndTheReportShowsThem(string model, params string[] steps)
    {
        List<JObject> sent = new List<JObject>();
        EufyVacuum vac = join(model, out WorldRobot robot, sent);
        foreach (string[] step in steps.Select(s => s.Split('|')))
        {
            // "suction=210" splits into ["suction", "210"] and goes to setMode with "210". A bare
            // word such as "pause" or "dock" has length 1 and goes to setCommand.
            string[] action = step[0].Split('=');
            if (action[0] == "start")
                vac.setStart();
            else if (action[0] == "stop")
                vac.setStop();
            else if (action.Length > 1)
                vac.setMode(EufyVacuum.cSuction, action[1]);
            else
                vac.setCommand(action[0]);
            // Compact JSON strings are compared, so key order and value types both count. In the
            // T2290 row, 'cleaning_mode':2 must be sent as a number, not as the string "2".
            Assert.Equal(JObject.Parse(step[1]).ToString(Formatting.None), sent.Last().ToString(Formatting.None));
            // For a suction step the shown value can differ from the one sent. Sending "turbo" to
            // the T2320 robot shows "Turbo".
            Assert.Equal(step[2], action.Length > 1 ? vac.modes[0].value : vac.status + " " + vac.statusText);
        }
    }
}
