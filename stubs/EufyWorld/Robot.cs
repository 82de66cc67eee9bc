// Stand-in of a Eufy robot's own behaviour: how it takes the control values it is sent and the
// status values it then reports. Legacy models use named values (status, power, work_mode, ...);
// newer models take mode_ctrl commands and report their status as protobuf.
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace EufyWorld
{
    public partial class WorldRobot
    {
        // newer models: the work state codes of the status message (see EufyVacuum.read)
        private const int cIdle = 0, cCharging = 3, cCleaning = 5, cReturning = 7;
        // newer models: the mode_ctrl command ids (see EufyVacuum.setCommand)
        private const int cSpot = 3, cDock = 6, cStop = 12, cPause = 13, cResume = 14;

        /// <summary>
        /// Applies the control values a link sends with this robot's own semantics; returns the
        /// status values that changed and reports them.
        /// </summary>
        public JObject apply(JObject changes)
        {
            lock (sync)
            {
                JObject before = (JObject)dps.DeepClone();
                EufyModel kind = EufyModels.find(model);
                foreach (JProperty change in changes.Properties())
                {
                    if (kind.isNovel)
                        applyNovel(kind, change.Name, change.Value);
                    else
                        applyLegacy(change.Name, change.Value);
                }
                JObject changed = new JObject();
                foreach (JProperty value in dps.Properties().Where(p => !JToken.DeepEquals(p.Value, before[p.Name])))
                    changed[value.Name] = value.Value.DeepClone();
                if (changed.Count > 0)
                    onReport?.Invoke(this, changed);
                return changed;
            }
        }

        /// <summary>Sets raw status values, as the robot itself would change them, and reports them.</summary>
        public void set(JObject values)
        {
            lock (sync)
            {
                foreach (JProperty value in values.Properties())
                    dps[value.Name] = value.Value.DeepClone();
                onReport?.Invoke(this, (JObject)values.DeepClone());
            }
        }

        private void applyLegacy(string key, JToken value)
        {
            string status = EufyText.str(dps["status"]);
            bool running = status == "Running";
            bool powered = dps["power"]?.Type == JTokenType.Boolean && (bool)dps["power"];
            switch (key)
            {
                case "work_mode":
                    dps["work_mode"] = value.DeepClone();
                    dps["status"] = "Running";
                    dps["power"] = true;
                    dps["go_home"] = false;
                    return;
                case "power":
                    // Off while cleaning pauses the job; off again, or on the way home, ends it.
                    if ((bool)value)
                        dps["power"] = true;
                    else if (running && powered)
                        dps["power"] = false;
                    else
                    {
                        if (running || status == "recharge")
                            dps["status"] = "standby";
                        dps["power"] = false;
                    }
                    return;
                case "go_home":
                    dps["go_home"] = value.DeepClone();
                    if ((bool)value)
                    {
                        dps["status"] = "recharge";
                        dps["power"] = true;
                    }
                    return;
            }
            dps[key] = value.DeepClone();
        }

        private void applyNovel(EufyModel kind, string key, JToken value)
        {
            if (key != "mode_ctrl")
            {
                dps[key] = value.DeepClone();
                return;
            }
            ProtoMessage command = EufyProto.decodeDp(EufyText.str(value));
            if (command == null)
                return;
            ProtoMessage now = EufyProto.decodeDp(EufyText.str(dps[kind.statusDp])) ?? new ProtoMessage(null);
            if (kind.statusDp == "work_status" && now.has(1))
                now = now.message(1);
            int state = now.integer(2), cleaning = now.message(1).integer(1);
            bool paused = state == cCleaning && now.message(6).integer(1) == 1;
            switch (command.integer(1))
            {
                case 0:
                    if (command.has(3))
                        status(kind, cCleaning, 0, false);
                    return;
                case cSpot:
                    status(kind, cCleaning, 3, false);
                    return;
                case cPause:
                    if (state == cCleaning)
                        status(kind, cCleaning, cleaning, true);
                    return;
                case cResume:
                    if (paused)
                        status(kind, cCleaning, cleaning, false);
                    return;
                case cStop:
                    status(kind, state == cCharging ? cCharging : cIdle, 0, false);
                    return;
                case cDock:
                    status(kind, cReturning, 0, false);
                    return;
            }
        }

        // writes the status message; the "work_status" value wraps it in field 1
        private void status(EufyModel kind, int state, int cleaning, bool paused)
        {
            ProtoWriter message = new ProtoWriter().number(2, (ulong)state);
            if (cleaning != 0)
                message.message(1, new ProtoWriter().number(1, (ulong)cleaning));
            if (paused)
                message.message(6, new ProtoWriter().number(1, 1));
            dps[kind.statusDp] = EufyProto.encodeDp(kind.statusDp == "work_status" ? new ProtoWriter().message(1, message) : message);
        }
    }
}
