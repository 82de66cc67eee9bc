// Stand-in of Crestron Home, the control system that loads the driver: it creates the platform with
// the values it keeps for it (in a file beside this program, so a restart hands them back), applies
// Start, lets the configuration items be set and step "E" be applied, shows the paired appliances,
// passes actions on them to the driver, and prints updates and alerts as they come.
// dotnet run --project stubs/CrestronHome [file of kept values]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Eufy.Platform;
using SOLNOTEC.SDK.Platform;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace CrestronHome
{
    /// <summary>
    /// Main reads the kept values, builds the Platform from them, hooks ValueSaved and onPaired,
    /// applies Start with only the items already kept, then reads console commands until quit or
    /// the end of input. Each item in entered starts as its kept value or its default, and set
    /// edits only this map; apply sends the items of step "E" with Preclose and writes them to the
    /// file only when no errors come back. Appliance numbers are 1-based positions in shown, in
    /// pairing order, and shown is locked wherever it is read or changed.
    /// </summary>
    public static class Program
    {
        private const string cHelp = "commands: items | set <item> [value] | apply | list | <n> start|stop|pause|resume|dock|spot|locate | <n> mode <choice> | help | quit";
        private static readonly object sync = new object();
        private static string file;
        private static Dictionary<string, string> kept;

        public static int Main(string[] args)
        {
            file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "kept.json");
            kept = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
            Platform platform = new Platform(new DriverControllerCreationArgs(kept.ToDictionary(k => k.Key, k => new DriverEntityValue(k.Value))),
                new DriverImplementationResources());
            DataDrivenConfigurationController controller = platform.ConfigurationController;
            List<ConfigurationItem> items = controller.Args.Definition.Items;
            controller.ValueSaved += (name, value) => keep(new Dictionary<string, string> { [name] = value.Value });
            List<CPLLCSDKPairedAppliance> shown = new List<CPLLCSDKPairedAppliance>();
            platform.onPaired = paired =>
            {
                lock (shown)
                {
                    foreach (CPLLCSDKPairedAppliance pair in paired.OfType<CPLLCSDKPairedAppliance>().Where(p => !shown.Contains(p)))
                    {
                        shown.Add(pair);
                        pair.onChanged = p => Console.WriteLine("update " + line(pair));
                        pair.onAlert = (p, message) => Console.WriteLine("ALERT " + pair.appliance.Name + ": " + message);
                        Console.WriteLine("paired " + shown.Count + " " + pair.appliance.Name);
                    }
                }
            };
            Console.WriteLine("Crestron Home stand-in: kept values in " + file);
            Dictionary<string, string> entered = items.ToDictionary(i => i.Name, i => kept.TryGetValue(i.Name, out string v) ? v : i.Default);
            errors(controller.ApplyConfigurationItems(Apply.Start, "E", entered.Where(e => kept.ContainsKey(e.Key)).ToDictionary(e => e.Key, e => new DriverEntityValue(e.Value))));
            Console.WriteLine(cHelp);
            string input;
            while ((input = Console.ReadLine()) != null)
            {
                string[] words = input.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;
                try
                {
                    if (words[0] == "items")
                    {
                        foreach (ConfigurationItem item in items)
                            Console.WriteLine("  " + item.Id + " " + item.Name + " (" + item.Label + ") = " + (item.Secret && entered[item.Name].Length > 0 ? "****" : entered[item.Name]) + "   " + item.Guidance);
                    }
                    else if (words[0] == "set" && words.Length > 1)
                    {
                        ConfigurationItem item = items.FirstOrDefault(i => i.Name.Equals(words[1], StringComparison.OrdinalIgnoreCase) || i.Id == words[1]);
                        if (item == null)
                            Console.WriteLine("no item " + words[1]);
                        else
                            entered[item.Name] = words.Length > 2 ? words[2] : string.Empty;
                    }
                    else if (words[0] == "apply")
                    {
                        Dictionary<string, string> step = entered.Where(e => items.First(i => i.Name == e.Key).StepId == "E").ToDictionary(e => e.Key, e => e.Value);
                        if (errors(controller.ApplyConfigurationItems(Apply.Preclose, "E", step.ToDictionary(e => e.Key, e => new DriverEntityValue(e.Value)))))
                            keep(step);
                    }
                    else if (words[0] == "list")
                    {
                        lock (shown)
                            for (int n = 0; n < shown.Count; n++)
                                show(n + 1, shown[n]);
                    }
                    else if (int.TryParse(words[0], out int number) && words.Length > 1)
                    {
                        CPLLCSDKPairedAppliance pair;
                        lock (shown)
                            pair = number > 0 && number <= shown.Count ? shown[number - 1] : null;
                        if (pair == null)
                            Console.WriteLine("no appliance " + number);
                        else if (words[1] == "start")
                            pair.start();
                        else if (words[1] == "stop")
                            pair.stop();
                        else if (words[1] == "mode" && words.Length > 2 && pair.appliance.modes.Count > 0)
                            pair.mode(pair.appliance.modes[0].id, words[2]);
                        else if (pair.appliance.commands.Any(c => c.id == words[1]))
                            pair.command(words[1]);
                        else
                            Console.WriteLine("no action " + words[1]);
                    }
                    else
                        Console.WriteLine(cHelp);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            platform.Dispose();
            return 0;
        }

        private static bool errors(ConfigurationItemErrors errors)
        {
            if (errors == null)
            {
                Console.WriteLine("accepted");
                return true;
            }
            foreach (KeyValuePair<string, string> error in errors.Errors)
                Console.WriteLine("error on " + error.Key + ": " + error.Value);
            return false;
        }

        private static void keep(Dictionary<string, string> values)
        {
            lock (sync)
            {
                foreach (KeyValuePair<string, string> value in values)
                    kept[value.Key] = value.Value;
                File.WriteAllText(file, JsonConvert.SerializeObject(kept, Formatting.Indented));
            }
        }

        private static string line(CPLLCSDKPairedAppliance pair)
        {
            SOLNOTECApplianceDevice a = pair.appliance;
            return a.Name + ": " + (a.isAvailable ? "available" : "unavailable") + ", " + a.status + " \"" + a.statusText + "\", " +
                string.Join(", ", a.modes.Select(m => m.name + " " + m.value)) + ", " + string.Join(" | ", a.details);
        }

        private static void show(int number, CPLLCSDKPairedAppliance pair)
        {
            SOLNOTECApplianceDevice a = pair.appliance;
            Console.WriteLine(number + " " + a.Name + " [" + pair.UxCategory + "] " + a.Model + " " + a.SerialNumber + (a.isAvailable ? "" : " (unavailable)"));
            Console.WriteLine("    status: " + a.status + "  \"" + a.statusText + "\"");
            Console.WriteLine("    details: " + string.Join(" | ", a.details));
            foreach (SOLNOTECApplianceMode mode in a.modes)
                Console.WriteLine("    " + mode.name + ": " + (mode.value.Length > 0 ? mode.value : "-") + "  choices: " + string.Join(", ", mode.choices) + (mode.enabled ? "" : " (disabled)"));
            IEnumerable<string> enabled = (a.canStart ? new[] { "start" } : new string[0]).Concat(a.canStop ? new[] { "stop" } : new string[0])
                .Concat(a.commands.Where(c => c.enabled).Select(c => c.id));
            Console.WriteLine("    commands: " + string.Join(" ", enabled));
            Console.WriteLine("    last alert: " + (pair.lastAlert.Length > 0 ? pair.lastAlert + " at " + pair.lastAlertTime.ToString("T") : "-"));
        }
    }
}
