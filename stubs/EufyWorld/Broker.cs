// Stand-in of Eufy's MQTT broker (MQTTnet.Server): TLS on 127.0.0.1 with client certificates
// issued by the world's own CA, one MQTT user name per account, and the world's cloud robots
// behind their request and reply topics.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace EufyWorld
{
    public class Broker : IStartable
    {
        private const string cAppName = "eufy_home";
        private readonly World world;
        private readonly X509Certificate2 ca;
        private readonly X509Certificate2 serverCertificate;
        private MqttServer server;

        public Broker(World world)
        {
            this.world = world;
            string certs = Path.Combine(AppContext.BaseDirectory, "certs");
            ca = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "ca.pem"), Path.Combine(certs, "ca.key"));
            serverCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "server.pem"), Path.Combine(certs, "server.key"));
        }

        public string address { get { return "127.0.0.1:" + world.mqttPort; } }

        /// <summary>The MQTT user name of an account.</summary>
        public static string thingName(WorldAccount account)
        {
            return "eufy-thing-" + account.userId;
        }

        /// <summary>The MQTT details the cloud serves to the account (keys EufyMqttLink reads).</summary>
        public JObject mqttInfo(WorldAccount account)
        {
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            CertificateRequest request = new CertificateRequest("CN=" + thingName(account), key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            using X509Certificate2 certificate = request.Create(ca, now.AddDays(-1), now.AddYears(1), serial);
            return new JObject
            {
                { EufyText.cEndpointAddr, "127.0.0.1" },
                { EufyText.cCertificatePem, certificate.ExportCertificatePem() },
                { EufyText.cPrivateKey, key.ExportPkcs8PrivateKeyPem() },
                { EufyText.cUserId, account.userId },
                { EufyText.cAppName, cAppName },
                { EufyText.cThingName, thingName(account) }
            };
        }

        public void Start()
        {
            MqttServerOptions options = new MqttServerFactory().CreateServerOptionsBuilder()
                .WithoutDefaultEndpoint()
                .WithEncryptedEndpoint()
                .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
                .WithEncryptedEndpointBoundIPV6Address(IPAddress.None)
                .WithEncryptedEndpointPort(world.mqttPort)
                .WithEncryptionCertificate(serverCertificate)
                .WithClientCertificate(validateClient, false)
                .WithTlsEndpointReuseAddress()
                .Build();
            server = new MqttServerFactory().CreateMqttServer(options);
            server.ValidatingConnectionAsync += validating;
            server.InterceptingPublishAsync += intercepting;
            server.ClientSubscribedTopicAsync += subscribed;
            foreach (WorldRobot robot in world.robots.Where(r => r.cloud))
                robot.onReport += report;
            server.StartAsync().Wait();
        }

        /// <summary>Only a certificate the world's CA issued passes.</summary>
        private bool validateClient(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (certificate == null)
                return false;
            using X509Chain own = new X509Chain();
            own.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            own.ChainPolicy.CustomTrustStore.Add(ca);
            own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return own.Build(new X509Certificate2(certificate));
        }

        /// <summary>The user name must be an account's, and the certificate issued to it.</summary>
        private Task validating(ValidatingConnectionEventArgs e)
        {
            WorldAccount account = world.accounts.FirstOrDefault(a => thingName(a) == e.UserName);
            if (account == null)
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            else if (e.ClientCertificate?.GetNameInfo(X509NameType.SimpleName, false) != e.UserName)
                e.ReasonCode = MqttConnectReasonCode.NotAuthorized;
            world.onConsole?.Invoke("Broker: " + e.ClientId + " as " + e.UserName + ": " + e.ReasonCode);
            return Task.CompletedTask;
        }

        private static string topic(WorldRobot robot, string end)
        {
            return EufyText.cTopicPrefix + (robot.deviceModel.Length > 0 ? robot.deviceModel : robot.model) + EufyText.cSlash + robot.id + end;
        }

        private WorldRobot robotOf(string name, string end)
        {
            return world.robots.FirstOrDefault(r => r.cloud && topic(r, end) == name);
        }

        /// <summary>A command on a robot's request topic: the dps of its inner message are applied.</summary>
        private Task intercepting(InterceptingPublishEventArgs e)
        {
            WorldRobot robot = robotOf(e.ApplicationMessage.Topic, EufyText.cTopicRequest);
            if (robot == null)
                return Task.CompletedTask;
            try
            {
                string text = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                world.onConsole?.Invoke("Broker: " + robot.id + " request " + text);
                JObject inner = JObject.Parse((string)JObject.Parse(text)[EufyText.cPayload]);
                if (inner[EufyText.cData] is JObject dps)
                    robot.apply(dps);
            }
            catch (Exception ex)
            {
                world.onConsole?.Invoke("Broker: bad request for " + robot.id + ": " + ex.Message);
            }
            return Task.CompletedTask;
        }

        /// <summary>A subscriber of a robot's reply topic gets the robot's full status first.</summary>
        private Task subscribed(ClientSubscribedTopicEventArgs e)
        {
            WorldRobot robot = robotOf(e.TopicFilter.Topic, EufyText.cTopicResponse);
            if (robot != null)
            {
                JObject dps;
                lock (robot.sync)
                    dps = (JObject)robot.dps.DeepClone();
                report(robot, dps);
            }
            return Task.CompletedTask;
        }

        /// <summary>Publishes the values on the robot's reply topic, in the envelope of the cloud.</summary>
        private void report(WorldRobot robot, JObject dps)
        {
            MqttServer s = server;
            if (s == null || dps == null || dps.Count == 0)
                return;
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            JObject message = new JObject
            {
                { EufyText.cData, dps },
                { EufyText.cDeviceSn, robot.id },
                { EufyText.cProtocol, 2 },
                { EufyText.cTime, ts }
            };
            JObject envelope = new JObject
            {
                { EufyText.cHead, new JObject { { EufyText.cCmd, 65537 }, { EufyText.cTimestamp, ts }, { EufyText.cVersion, EufyText.cHeadVersion } } },
                { EufyText.cPayload, message.ToString(Formatting.None) }
            };
            MqttApplicationMessage reply = new MqttApplicationMessageBuilder()
                .WithTopic(topic(robot, EufyText.cTopicResponse))
                .WithPayload(envelope.ToString(Formatting.None))
                .Build();
            s.InjectApplicationMessage(new InjectedMqttApplicationMessage(reply) { SenderClientId = "robot-" + robot.id }, CancellationToken.None);
        }

        /// <summary>The clients connected now.</summary>
        public int connections { get { return server?.GetClientsAsync().Result.Count ?? 0; } }

        public void Dispose()
        {
            foreach (WorldRobot robot in world.robots.Where(r => r.cloud))
                robot.onReport -= report;
            MqttServer s = server;
            server = null;
            if (s == null)
                return;
            s.StopAsync().Wait();
            s.Dispose();
        }
    }
}
