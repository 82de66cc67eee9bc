// Stand-in of the Eufy cloud's HTTP API: sign-in against the world's accounts, each account's
// robots and the MQTT details of its broker, on 127.0.0.1 (the calls EufyCloud makes).
// It also takes the world's own control, which is no call of the Eufy cloud:
// POST /world/robots/<robot name or id> with a JSON object of status values sets them on that
// robot, which reports them over its own links.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace EufyWorld
{
    /// <summary>
    /// Start takes world.cloudPort, or when it is 0 borrows a free loopback port from a short-lived
    /// TcpListener, and answers requests one at a time on a background thread until the listener
    /// stops. Sign-in issues a random token held in memory for the account; the devices and MQTT
    /// calls need it as a Bearer header, while the world's robot control needs none. Device records
    /// carry the robot's values as JSON text and leave the IP empty for cloud or hidden robots. A
    /// failing request is logged and its response aborted without ending the loop.
    /// </summary>
    public class CloudServer : IStartable
    {
        private readonly World world;
        private readonly Broker broker;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, WorldAccount> tokens = new Dictionary<string, WorldAccount>();
        private int port;

        public CloudServer(World world, Broker broker)
        {
            this.world = world;
            this.broker = broker;
        }

        public string address { get { return "http://127.0.0.1:" + port; } }

        public void Start()
        {
            port = world.cloudPort;
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener.Prefixes.Add(address + "/");
            listener.Start();
            new Thread(serve) { IsBackground = true, Name = "Cloud " + port }.Start();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    answer(context);
                }
                catch (Exception e)
                {
                    world.onConsole?.Invoke("cloud: " + e.Message);
                    context.Response.Abort();
                }
            }
        }

        private void answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            world.onConsole?.Invoke("cloud: " + request.HttpMethod + " " + path);
            if (request.HttpMethod == "POST" && path == EufyCloud.cLogin)
            {
                JObject body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                WorldAccount account = world.account(EufyText.str(body["email"]));
                if (account == null || account.password != EufyText.str(body["password"]))
                {
                    reply(context, 401, new JObject { ["message"] = "wrong email or password" });
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                lock (tokens)
                    tokens[token] = account;
                reply(context, 200, new JObject { ["access_token"] = token, ["user_id"] = account.userId });
                return;
            }
            if (request.HttpMethod == "POST" && path.StartsWith("/world/robots/"))
            {
                WorldRobot robot = world.robot(Uri.UnescapeDataString(path.Substring("/world/robots/".Length)));
                if (robot == null)
                {
                    reply(context, 404, new JObject { ["message"] = "no such robot" });
                    return;
                }
                robot.set(JObject.Parse(new StreamReader(request.InputStream).ReadToEnd()));
                reply(context, 200, new JObject());
                return;
            }
            WorldAccount signedIn = null;
            string auth = request.Headers["Authorization"] ?? string.Empty;
            lock (tokens)
                tokens.TryGetValue(auth.StartsWith("Bearer ") ? auth.Substring(7) : string.Empty, out signedIn);
            if (request.HttpMethod != "GET" || (path != EufyCloud.cDevices && path != EufyCloud.cMqttInfo))
                reply(context, 404, new JObject { ["message"] = "no such call" });
            else if (signedIn == null)
                reply(context, 401, new JObject { ["message"] = "not signed in" });
            else if (path == EufyCloud.cDevices)
                reply(context, 200, new JObject { ["devices"] = new JArray(signedIn.robots.Select(record)) });
            else
            {
                JObject info = broker.mqttInfo(signedIn);
                if (info == null)
                    reply(context, 404, new JObject { ["message"] = "no MQTT details for this account" });
                else
                    reply(context, 200, new JObject { ["mqtt"] = info });
            }
        }

        private static JObject record(WorldRobot robot)
        {
            string dps;
            lock (robot.sync)
                dps = robot.dps.ToString(Formatting.None);
            return new JObject
            {
                ["id"] = robot.id, ["model"] = robot.model, ["deviceModel"] = robot.deviceModel, ["name"] = robot.name,
                ["localKey"] = robot.localKey, ["ip"] = robot.cloud || robot.hideIp ? string.Empty : robot.ip,
                ["mac"] = robot.mac, ["firmware"] = robot.firmware, ["dps"] = dps, ["cloud"] = robot.cloud
            };
        }

        private static void reply(HttpListenerContext context, int status, JObject body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }
    }
}
