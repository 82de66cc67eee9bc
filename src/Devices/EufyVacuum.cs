using SOLNOTEC.BaseClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.Devices {
    /// <summary>
    /// Represents an Eufy robot vacuum reached through the Eufy cloud or the local network.
    /// </summary>
    public class EufyVacuum : SOLNOTECApplianceDevice {
        /// <summary> The suction power mode </summary>
        public const string cSuction = "suction";

        /// <summary> The pause appliance command </summary>
        public const string cPause = "pause";

        /// <summary> The resume appliance command </summary>
        public const string cResume = "resume";

        /// <summary> The dock appliance command </summary>
        public const string cDock = "dock";

        /// <summary> The spot appliance command </summary>
        public const string cSpot = "spot";

        /// <summary> The locate appliance command </summary>
        public const string cLocate = "locate";

        /// <summary> The alert raised for a reported error that is not among the known alerts. </summary>
        public const string cOtherError = "Other Error";

        /// <summary>
        /// The suction levels of the newer models, indexed by the number such a model reports.
        /// </summary>
        private static readonly string[] cCleanWords = new string[] {
            "quiet", "standard", "turbo", "max", "max_plus" };

        /// <summary>
        /// The error codes of the newer models mapped to their plain-language name.
        /// </summary>
        private static readonly Dictionary<int, string> cErrorCodes = new Dictionary<int, string> {
            {  1, "Wheel Off Ground" }, {  2, "Pickup Sensor Triggered" }, { 19, "Empty Dustbin" }, { 21, "Stuck In Place" },
            { 4111, "Main Brush Stuck" }, { 4112, "Roller Stuck" }, { 1013, "Dustbin Screen Blocked" }, { 1023, "Clean Water Tank Empty" },
            { 1033, "Dirty Water Tank Full" }, { 2112, "Check Power Supply" }, { 2213, "Pickup Sensor Malfunction" }, { 2310, "Position Error" },
            { 4012, "Empty Dustbin" }, { 4011, "Robot Stuck" }, { 4130, "Empty The Water Bin" }, { 5014, "Water Tank Missing" },
            { 2602, "Screen Removed" }, { 2603, "Mop Cloth Removed" }, { 2604, "Mop Vibration Malfunction" }, { 2605, "Mop Voltage Low" },
            { 7000, "Wheel Stuck" }, { 7001, "Robot Trapped" }, { 7002, "Bumper Stuck" }, { 7010, "Water Tank Empty" },
            { 7031, "Vacuum Battery Critically Low" }, { 7032, "Base Power Loss" }, { 7050, "Wheelbinding" } };

        /// <summary>
        /// The error codes of the older models mapped to their plain-language name.
        /// </summary>
        private static readonly Dictionary<string, string> cLegacyErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Wheel_stuck", "Wheel Stuck" }, { "Collision_sensor_malfunction", "Collision Sensor Malfunction" }, { "Roll_over", "Robot Rolled Over" }, { "Main_brush_stuck", "Main Brush Jammed" }, { "Robot_trapped", "Robot Trapped" }, { "Laser_pickup", "Laser Sensor Lifted" }, { "No_dustbin", "Dustbin Missing" }, { "Lidar_blocked", "Lidar Blocked" }, { "Bumper_stuck", "Bumper Jammed" }, { "Liftdrop_sensor_error", "Drop Sensor Error" }, { "Ram_thermistor_open", "Thermistor Open" }, { "Ram_thermistor_short", "Thermistor Short" }, { "Bottom_board_thermistor_open", "Board Thermistor Open" }, { "Bottom_board_thermistor_short", "Board Thermistor Short" }, { "Vacuum_bag_full", "Empty Dustbin" }, { "No_watertank", "Water Tank Missing" }, { "Dirty_water_tank_is_full", "Dirty Water Box Full" }, { "Low_power", "Low Battery" }, { "Position_error", "Positioning Failed" }, { "Safeguard_error", "Safeguard Error" }, { "Wheel_abnormal", "Wheel Abnormal" }, { "Wheel_abnormal_reverse", "Wheel Reversed" }, { "Lifted", "Robot Lifted" }, { "Bumper_abnormal", "Bumper Abnormal" }, { "Pressure_sensor_malfunction", "Pressure Sensor Malfunction" }, { "No_sweep_bag", "Dust Bag Missing" }, { "Water_box_not_well_installation", "Water Box Not Installed" }, { "Dirty_water_box_is_full", "Dirty Water Box Full" }, { "Mop_cloth_not_installed", "Mop Cloth Not Installed" }, { "Mop_unable_to_dirty_water_box", "Mop Cannot Reach Dirty Water Box" }, { "Water_box_not_well_installation_1", "Water Box Not Installed" } };
        // guards the status values and the controls while a refresh or a command is parsed.
        private readonly object mLock = new object();
        // the status values (dps) as last reported, merged key by key.
        private readonly JObject mDps = new JObject();
        // the last reported error in plain language.
        private string mError = string.Empty;
        // mRunning: a cleaning job was seen running since the last start; mNovel: the model speaks the newer protocol.
        private bool mRunning, mNovel;
        private EufyRobotInfo mInfo;
        private EufyModel mModel;
        private int mBattery;
        /// <summary>Sends a set of status values to the robot; reports whether it was sent.</summary>
        public Func<JObject, bool> send;
        /// <summary>Raised with the alert name when a new error is reported.</summary>
        public Action<EufyVacuum,string> onAlert;
        /// <summary>
        /// Whether the robot speaks the newer protocol, either by its model, through the cloud, or because it reported numbered status values.
        /// </summary>
        public bool isNovel => mNovel;
        /// <summary>Creates a vacuum from its definition entry and adds its controls; a stored status is applied before the controls are first rendered.</summary>
        public EufyVacuum(EufyRobotInfo info) { assignInfo(info); assignModel(EufyModels.find(info.model)); mNovel = (model.isNovel || info.cloud); ID = info.id; Name = (info.name.Length > 0 ? info.name : model.name); Manufacturer = "Anker Innovations Limited"; Model = model.ToString(); SerialNumber = info.id; FirmwareVersion = info.firmware; Address = info.ip; applianceType = "vacuum"; isAvailable = false; hasStart = true; hasStop = true; alerts = (mNovel ? cErrorCodes.Values.Distinct().ToList() : cLegacyErrors.Values.Distinct().ToList()); alerts.Add(cOtherError); commands = new List<SOLNOTECApplianceCommand> { new SOLNOTECApplianceCommand { id = cPause, name = "Pause" }, new SOLNOTECApplianceCommand { id = cResume, name = "Resume" }, new SOLNOTECApplianceCommand { id = cDock, name = "Dock" }, new SOLNOTECApplianceCommand { id = cSpot, name = "Spot" }, new SOLNOTECApplianceCommand { id = cLocate, name = "Locate" } }; modes = new List<SOLNOTECApplianceMode> { new SOLNOTECApplianceMode { id = cSuction, name = "Suction Power", choices = suctionChoices().Select(word).ToList() } }; if (info.dps.Length > 0) { try { apply(JObject.Parse(info.dps), false); } catch { } } try { displayState(); } catch (Exception catcherr) { onException?.Invoke("EufyVacuum serialize", catcherr); } }
        /// <summary>The device record this device was made from, refreshed by a rediscovery.</summary>
        public EufyRobotInfo info => mInfo;
        private void assignInfo(EufyRobotInfo value) => mInfo = value;
        /// <summary>The robot's model.</summary>
        public EufyModel model => mModel;
        private void assignModel(EufyModel value) => mModel = value;
        /// <summary>The last reported battery level in percent, or 0 before any answer.</summary>
        public int battery => mBattery;
        private void assignBattery(int value) => mBattery = value;
        /// <summary>The reported error in plain language, or empty.</summary>
        public string error => mError;
        /// <summary>Records a rediscovery's fresher record: name, firmware and address.</summary>
        public void setInfo(EufyRobotInfo fresh) { onConsole?.Invoke("EufyVacuum " + Name + ": serial updated."); lock (mLock) { assignInfo(fresh); if (fresh.name.Length > 0) { Name = fresh.name; } if (fresh.firmware.Length > 0) { FirmwareVersion = fresh.firmware; } Address = fresh.ip; } }
        /// <summary>Records whether the robot is reachable.</summary>
        public void setOnline(bool online) { onConsole?.Invoke(string.Format("EufyVacuum {0}: online updated to {1}.", Name, online)); lock (mLock) { isAvailable = online; displayState(); } }
        /// <summary>Applies reported status values; reports whether anything changed.</summary>
        public bool apply(JObject dps) => apply(dps, true);
        // merges the values, derives the error and redraws the controls; live marks a live report, which raises alerts and marks the robot seen.
        private bool apply(JObject dps, bool live) { onConsole?.Invoke("EufyVacuum " + Name + ": json dps updated. " + dps?.ToString(Formatting.None)); if (dps == null) { return false; } string error; string alert = null; bool changed; lock (mLock) { string before = ToString(); foreach (JProperty property in dps.Properties()) { mDps[property.Name] = property.Value.DeepClone(); } if (!mNovel) { if (dps.Properties().Any(p => int.TryParse(p.Name, out _))) { mNovel = true; alerts = cErrorCodes.Values.Distinct().Concat(new string[] { cOtherError }).ToList(); SOLNOTECApplianceMode mode = modes.FirstOrDefault(m => m.id == cSuction); if (mode != null) { mode.choices = suctionChoices().Select(word).ToList(); } } } error = (mNovel ? novelError() : legacyError()); if (error != mError) { mError = error; if (error.Length > 0 && live) { alert = (alerts.Contains(error) ? error : cOtherError); lastAlert = alert; lastAlertTime = DateTime.Now; } } if (live) { lastSeen = DateTime.Now; isAvailable = true; } try { displayState(); } catch (Exception catcherr) { onException?.Invoke("EufyVacuum apply", catcherr); } changed = ToString() != before; } if (alert != null) { onAlert?.Invoke(this, alert); } return changed; }
        // decodes the newer models' error value; empty when no code is set, the plain-language name when known, otherwise the code itself.
        private string novelError() { ProtoMessage message = EufyProto.decodeDp(docString(model.errorDp)); if (message == null) { return string.Empty; } List<int> codes = message.numbers(2).Concat(message.message(10).numbers(1)).Where(c => c != 0).Select(c => (int)c).ToList(); if (codes.Count == 0) { return string.Empty; } string name; return (cErrorCodes.TryGetValue(codes[0], out name) ? name : string.Format("Unknown code {0}", codes[0])); }
        /// <summary>
        /// An empty value, "none" or "No_error", in any case, means no error. A value outside the
        /// table is shown as "Unknown code " followed by that value.
        /// </summary>
        private string legacyError() { string warn = docString("warn"); if (warn.Length == 0 || warn.Equals("none", StringComparison.OrdinalIgnoreCase) || warn.Equals("No_error", StringComparison.OrdinalIgnoreCase)) { return string.Empty; } string name; return (cLegacyErrors.TryGetValue(warn, out name) ? name : "Unknown code " + warn); }
        // the suction choices: the fixed levels of the newer models, otherwise the model's own list or a default pair.
        private List<string> suctionChoices() => mNovel ? new List<string> { cCleanWords[0], cCleanWords[1], cCleanWords[2], cCleanWords[3] } : (model.suction.Count > 0 ? model.suction : new List<string> { cCleanWords[1], cCleanWords[3] });
        /// <summary>
        /// Capitalises each underscore-separated part and joins the parts with spaces, so
        /// "max_plus" becomes "Max Plus".
        /// </summary>
        private static string word(string text) => string.Join(" ", text.Split('_').Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
        /// <summary>
        /// A key that is absent is passed on as a null token.
        /// </summary>
        private string docString(string key) => EufyText.str(mDps[key]);
        /// <summary>
        /// Reads the value as an invariant-culture number rounded to an int, so "87.6" gives 88. It
        /// is null when the key is absent or not numeric.
        /// </summary>
        private int? docNumber(string key) { JToken token = mDps[key]; if (token == null) { return null; } double number; return (double.TryParse(EufyText.str(token), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (int)Math.Round(number) : (int?)null); }
        // renders the controls from what is known and the present availability: run state, status line, commands, suction mode and details.
        private void displayState() {
            JToken token; List<string> lines; string text, level; ProtoMessage param, suction; int? reported, mopTime, filter; bool running, paused, job;
            // Each protocol fills the same four values: text, running, paused and job.
            if (mNovel) { novelStatus(out text, out running, out paused, out job); } else { legacyStatus(out text, out running, out paused, out job); }
            // The order matters: offline wins over everything, a pause wins over running, and
            // finished is shown only after a cleaning job was seen running and the robot has since
            // stopped. A running robot arms that flag only when it is on a cleaning job, so
            // driving to the dock alone never leads to finished. With no status text the state is
            // unknown rather than idle.
            if (!this.isAvailable) { status = SOLNOTECApplianceStatus.offline; } else if (paused) { status = SOLNOTECApplianceStatus.paused; } else if (running) { status = SOLNOTECApplianceStatus.running; mRunning |= job; } else if (mRunning) { status = SOLNOTECApplianceStatus.finished; } else if (text.Length == 0) { status = SOLNOTECApplianceStatus.unknown; } else { status = SOLNOTECApplianceStatus.idle; }
            // The error follows the status text, for example "charging — Wheel Stuck". With no
            // text, the error stands alone.
            statusText = (mError.Length > 0 ? (text.Length > 0 ? text + " \u2014 " + mError : mError) : text);
            // These robots report no cycle progress.
            hasCycle = false;
            // Start stays enabled while paused because it then resumes the job.
            canStart = (this.isAvailable && status != SOLNOTECApplianceStatus.running);
            canStop = (this.isAvailable && (status == SOLNOTECApplianceStatus.running || status == SOLNOTECApplianceStatus.paused));
            canControl = this.isAvailable;
            // Pause is offered only while the robot is actually cleaning. Resume is offered only
            // while paused, and every other command follows availability.
            foreach (SOLNOTECApplianceCommand command in commands) { switch (command.id) { case cPause: command.enabled = ((status == SOLNOTECApplianceStatus.running) & job); break; case cResume: command.enabled = (status == SOLNOTECApplianceStatus.paused); break; default: command.enabled = this.isAvailable; break; } }
            SOLNOTECApplianceMode mode = modes.FirstOrDefault(m => m.id == cSuction);
            // A numeric level is an index into the newer models' levels, and one outside 0 to 4
            // shows no value. A text level is shown as reported, so "max_plus" reads "Max Plus".
            if (mode != null) { token = mDps[(mNovel ? "cleaning_mode" : model.suctionDp)]; level = (token == null ? string.Empty : (token.Type == JTokenType.Integer ? ((int)(long)token >= 0 && (int)(long)token < cCleanWords.Length ? cCleanWords[(int)(long)token] : string.Empty) : EufyText.str(token))); mode.value = (level.Length > 0 ? word(level) : string.Empty); mode.enabled = this.isAvailable; }
            lines = new List<string>();
            // The older models report the battery under "elec"; the newer ones use the model's own
            // key.
            reported = docNumber((mNovel ? model.batteryDp : "elec"));
            // Without a fresh reading, the previous battery level is kept.
            if (reported.HasValue) { assignBattery(reported.Value); }
            // A level of 0 also covers "never reported", so it is not listed.
            if (battery > 0) { lines.Add(string.Format("battery {0}%", battery)); }
            // The suction level sits in field 1 of message 4 inside message 1 of clean_param.
            // Values beyond 2 are listed as unknown.
            if (mNovel) { param = EufyProto.decodeDp(docString("clean_param")); suction = param?.message(1).message(4); if (param != null && param.message(1).has(4)) { lines.Add("suction " + (new[] { "quiet", "normal", "loud" }.ElementAtOrDefault(suction.integer(1)) ?? "unknown")); } }
            else { filter = docNumber("life"); mopTime = docNumber("mop_time"); if (filter.GetValueOrDefault() > 0) { lines.Add(string.Format("filter {0}% | mop {1} hours", filter.GetValueOrDefault(), mopTime / 60)); } }
            lines.Add(string.Format("model {0}", model));
            details = lines;
        }
        /// <summary>Translates the newer models' status value into a status text and whether the robot is running, paused, or on a cleaning job.</summary>
        private void novelStatus(out string text, out bool running, out bool paused, out bool job) { running = paused = job = false; text = string.Empty; ProtoMessage decoded = EufyProto.decodeDp(docString(model.statusDp)); if (decoded == null) { return; } ProtoMessage state = (model.statusDp == "work_status" && decoded.has(1) ? decoded.message(1) : decoded); bool wash = state.has(11); switch (state.integer(2))
                {
                    case 0: text = "idle"; return;
                    case 1: text = "sleeping"; return;
                    case 2: text = "returning to dock"; return;
                    case 3:
                        // Message 11 marks a robot with a wash base, which changes the wording of
                        // the docked and returning states.
                        if (wash)
                        {
                            text = "drying mop pads";
                            running = true;
                            return;
                        }
                        // Field 1 of message 3 set to 1 means the battery is full.
                        text = (state.message(3).integer(1) == 1 ? "fully charged" : "charging");
                        return;
                    case 4: text = "self-repairing"; running = true; return;
                    case 5:
                        // Message 10 marks a sweep between refills. It takes precedence over a
                        // room or zone job in message 7.
                        if (state.has(10))
                        {
                            text = "sweeping between refills";
                        }
                        else if (state.has(7))
                        {
                            // A value of 2 in message 7 means rooms; any other value means a zone.
                            text = (state.message(7).integer(2) == 2 ? "cleaning selected rooms" : "cleaning selected zone");
                        }
                        else
                        {
                            // The cleaning kind is in field 1 of message 1.
                            switch (state.message(1).integer(1))
                            {
                                case 3: text = "spot cleaning"; break;
                                case 2: text = "edge cleaning"; break;
                                case 1: text = "auto cleaning"; break;
                                default: text = "cleaning"; break;
                            }
                        }
                        // A 1 in field 1 of message 6 marks the job as paused, and that replaces
                        // the job text with "paused".
                        if (state.message(6).integer(1) == 1)
                        {
                            paused = true;
                            text = "paused";
                        }
                        else
                        {
                            running = true;
                        }
                        // Only cleaning counts as a job, whether running or paused. Returning,
                        // washing and self-repair report running without a job, so they neither
                        // arm the finished state nor enable Pause.
                        job = !paused;
                        return;
                    case 6: text = "washing mop"; running = true; return;
                    case 7: text = (wash ? "returning to base" : "returning to charge"); running = true; return;
                    case 8: text = "returning to self-repair position"; running = true; return;
                    case 9: text = "docking to charge"; return;
                    // An unlisted state code is shown with its number.
                    default: text = string.Format("code {0}", state.integer(2)); return;
                }
        }
        /// <summary>Translates the older models' status text into a status text and whether the robot is running, paused, or on a cleaning job; an unknown status is shown as reported.</summary>
        private void legacyStatus(out string text, out bool running, out bool paused, out bool job) { job = running = paused = false; string reported = docString("status"); 
            JToken value = mDps["power"]; 
            switch (reported.ToLowerInvariant())
            {
                case "running":
                    // The older models report "running" with power false while paused.
                    if (value != null && value.Type == JTokenType.Boolean && !(bool)value) { paused = true; text = "paused"; return; }
                    job = running = true;
                    text = (docString("work_mode").Equals("Spot", StringComparison.OrdinalIgnoreCase) ? "spot cleaning" : "cleaning");
                    return;
                case "recharge": running = true; text = "returning to charge"; return;
                case "going_to_charge": running = true; text = "returning to base"; return;
                case "charging": text = "charging"; return;
                case "completed": text = "fully charged"; return;
                case "standby": text = "idle"; return;
                case "sleeping": text = "sleeping"; return;
            }
            // A status not listed above is shown as the robot reported it, with no run or pause
            // flags.
            text = reported;
        }

        #region Appliance commands
        /// <summary>
        /// From a pause, Start resumes the job instead of starting a new one. Otherwise the
        /// seen-running flag is cleared so finished refers to the new job only. With id 0, the
        /// newer command carries no field 1 and only the message in field 3.
        /// </summary>
        public override void setStart() { onConsole?.Invoke("EufyVacuum " + Name + ": setStart()"); if (status == SOLNOTECApplianceStatus.paused) { setCommand(cResume);return; } mRunning = false; if (mNovel) { encode(0, new ProtoWriter().message(3, new ProtoWriter().number(1, 1))); } else { post(new JObject() { { "work_mode", model.autoWord } }); } }
        public override void setStop() { onConsole?.Invoke("EufyVacuum " + Name + ": setStop()"); if (mNovel) { encode(12, null); } else { post(new JObject() { { "power", false } }); } }
        public override void setCommand(string id) { onConsole?.Invoke("EufyVacuum " + Name + ": setCommand " + id); switch (id) { case cPause: if (mNovel) { encode(13, null); } else { post(new JObject() { { "power", false } }); } return; case cResume: if (mNovel) { encode(14, null); } else { post(new JObject() { { "power", true } }); } return; case cDock: if (mNovel) { encode(6, null); } else { post(new JObject() { { "go_home", true } }); } return; case cSpot: if (mNovel) { encode(3, new ProtoWriter().message(6, new ProtoWriter().number(1, 1))); } else { post(new JObject() { { "work_mode", "Spot" } }); } return; case cLocate: post(new JObject { { mNovel ? "find_robot" : "locate_position", true } }); return; } }
        /// <summary>
        /// The choice must match one of the listed levels, ignoring case, or nothing is sent. A
        /// newer model reached through the cloud, or one that reports cleaning_mode as a number,
        /// gets the index: "turbo" is sent as 2. Any other robot gets the level word itself.
        /// </summary>
        public override void setMode(string id, string choice) { onConsole?.Invoke("EufyVacuum " + Name + ": setMode " + id + " " + choice); if (id != cSuction) { return; } string matched = suctionChoices().FirstOrDefault(c => c.Equals(choice, StringComparison.OrdinalIgnoreCase)); if (matched == null) { return; } JToken value = mDps["cleaning_mode"]; if (mNovel) { if (info.cloud || value != null && value.Type == JTokenType.Integer) { post(new JObject { { "cleaning_mode", Array.IndexOf(cCleanWords, matched) } }); return; } } post(new JObject { { mNovel ? "cleaning_mode" : model.suctionDp, matched } }); }

        /// <summary>
        /// An id of 0 leaves out field 1 entirely. The optional body is appended as raw bytes after
        /// it, and the whole message goes out as the mode_ctrl value.
        /// </summary>
        private void encode(int id, ProtoWriter body) { ProtoWriter writer = new ProtoWriter(); if (id != 0) { writer.number(1, (ulong)id); } if (body != null) { writer.raw(body.toArray()); } post(new JObject { { "mode_ctrl", EufyProto.encodeDp(writer) } }); }
        /// <summary> Hands a set of status values to the sender and logs when it was not sent.</summary>
        private void post(JObject dps) { onConsole?.Invoke("EufyVacuum " + Name + ": send " + dps.ToString(Formatting.None)); if (!(send?.Invoke(dps) ?? false)) { onConsole?.Invoke("EufyVacuum " + Name + ": send failed."); } }
        #endregion

        /// <summary>
        /// This text is compared before and after a report to decide whether anything changed. Any
        /// shown value that differs therefore counts as a change.
        /// </summary>
        public override string ToString() { return string.Format("{0}: {1} \"{2}\" battery {3} error \"{4}\" modes [{5}] details [{6}] available {7}", Name, status, statusText, battery, mError, string.Join(", ", modes.Select(m => m.name + "=" + m.value)), string.Join("; ", details), this.isAvailable); }
    }
}
