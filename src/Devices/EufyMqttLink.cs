/*
 * Keeps one TLS transport and one MQTT client per account, rebuilt on each Link from the account
 * info: endpoint, certificate, key and ids. When the transport opens, connect, login and
 * keep-alive run on the thread pool. When the broker is ready, the response topic of every watched
 * device is subscribed. Incoming messages are unpacked to a dps object and passed to onDps, and
 * publish wraps dps into a request envelope. The current pair, the watch list, the retry timer and
 * the refusal flag are shared across threads under `sync`. A disconnect starts a relogin and a
 * delayed reconnect, unless the link was disposed or refused for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class EufyMqttLink : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<bool> onReady;
        public Action<string, JObject> onDps;
        public Action<string> onRefused;

        /// <summary>
        /// False before the first Link and right after closeLink, since both fields are cleared
        /// there.
        /// </summary>
        public bool isReady { get { return client != null && client.isReady; } }
        
        /// <summary>
        /// Reset to false by each Link and set true only by the two permanent refusal reasons in
        /// onMqttRefused.
        /// </summary>
        public bool wasRefused { get { return refused; } }

        private void setRefused(bool b) { refused = b; }
        
        private SOLNOTECTcp transport;
        private SOLNOTECMqtt client;
        private SOLNOTECTimer retryTimer;
        private volatile bool disposed;
        private readonly object sync = new object();
        /// <summary>
        /// Serial number to model. closeLink does not clear it, so every later ready event
        /// subscribes all of these again; watching a serial twice keeps only the last model.
        /// </summary>
        private readonly Dictionary<string, string> watched = new Dictionary<string, string>();
        
        private string host = string.Empty;
        private int brokerPort = 8883;
        private string clientId = string.Empty;
        private string accountId = string.Empty;
        private bool refused = false;

        public EufyMqttLink() { }

        /// <summary>
        /// The device is recorded first so a later connect subscribes it. If the client is ready
        /// already, its response topic is subscribed at once as well.
        /// </summary>
        public void watch(string model, string sn)
        {
            if (onConsole != null) onConsole(EufyText.cLogWatch + model + EufyText.cSeparator + sn);

            lock (sync) { watched[sn] = model; }

            if (isReady) client?.Subscribe(EufyText.cTopicPrefix + model + EufyText.cSlash + sn + EufyText.cTopicResponse, 0);
        }
        
        /// <summary>
        /// Returns false when disposed, when info is null or when no certificate can be built from
        /// the PEM fields; otherwise it returns what the transport's Link returns. Each call closes
        /// the previous pair and clears the refusal flag before building new ones.
        /// </summary>
        public bool Link(JObject info, string openudid, Action<string> console, int port = 8883)
        {
            if (onConsole != null) onConsole(EufyText.cLogLink + EufyText.str(info?[EufyText.cEndpointAddr]));
            if (disposed || info == null) return false;

            X509Certificate2 cert = SOLNOTECPem.certificate(EufyText.str(info[EufyText.cCertificatePem]), EufyText.str(info[EufyText.cPrivateKey]), console, onException);
            if (cert == null) return false;

            SOLNOTECTcp tcp;

            lock (sync)
            {
                if (disposed) return false;
                closeLink();
                setRefused(false);

                host = EufyText.str(info[EufyText.cEndpointAddr]);
                brokerPort = port;
                accountId = EufyText.str(info[EufyText.cUserId]);

                // The current time in milliseconds makes each Link's client id differ; publish
                // also sends this id as the session id.
                clientId = String.Format(EufyText.cClientIdFormat, EufyText.str(info[EufyText.cAppName]), openudid, accountId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                
                tcp = new SOLNOTECTcp
                {
                    useTls = true, tlsHost = host, tlsCertificate = cert, autoReconnect = true,
                    reconnectDelay = 60, connectTimeout = 10, onConsole = onConsole, onException = onException
                };

                SOLNOTECMqtt mqtt = new SOLNOTECMqtt
                {
                    clientId = clientId, username = EufyText.str(info[EufyText.cThingName]), keepAlive = 60,
                    onConsole = onConsole, onException = onException
                };

                // These handlers capture this particular pair, so a replaced pair can still call
                // them; onTcpDisconnected compares against `transport` to ignore such stale calls.
                mqtt.onReady = () => onMqttReady(mqtt);
                mqtt.onMessage = onMqttMessage;
                mqtt.onRefused = (reason) => onMqttRefused(reason);
                // closeLink clears this handler before logging out, so its own logout does not
                // reach this handler.
                mqtt.onClosed = (reason) => { tcp.Disconnect(); };

                mqtt.LinkTransport(
                    (data) => tcp.TxSend(data),
                    () =>
                    {
                        if (onConsole != null) onConsole(EufyText.cLogTransportOpened);

                        // Connect and Login run on the thread pool, off the transport's callback
                        // thread. Login runs only after Connect succeeds, and keep-alive starts
                        // only after both.
                        ThreadPool.QueueUserWorkItem((state) =>
                        {
                            if (mqtt.Connect() && mqtt.Login()) mqtt.StartKeepAlive();
                        });
                    });

                tcp.onConnected = mqtt.transportOpened;
                tcp.onRx = mqtt.transportReceived;
                tcp.onDisconnected = () => onTcpDisconnected(tcp);

                transport = tcp;
                client = mqtt;
            }

            // Linked outside the lock: the broker can need several seconds (TLS + MQTT).
            // Holding the lock through it would hang Dispose/onClose from the runtime thread.
            return tcp.Link(host, brokerPort, false);
        }

        /// <summary>
        /// dps must not be null, since it is logged before anything else. Returns false when no
        /// client exists. The message goes into the envelope as a JSON string, not as an object,
        /// and onMqttMessage undoes that.
        /// </summary>
        public bool publish(string model, string sn, JObject dps)
        {
            if (onConsole != null) onConsole(EufyText.cLogPublish + sn + EufyText.cSeparator + dps.ToString(Formatting.None));

            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            long accountNumber;
            long.TryParse(accountId, out accountNumber);

            // A numeric account id is sent as a number: "12345" becomes 12345. An id that does not
            // parse, or parses to 0, is sent as the original string.
            JObject msg = new JObject
            {
                { EufyText.cAccountId, accountNumber != 0L ? (JToken) accountNumber : (JToken) accountId },
                { EufyText.cData, dps },
                { EufyText.cDeviceSn, sn },
                { EufyText.cProtocol, 2 },
                { EufyText.cTime, ts }
            };

            JObject envelope = new JObject();

            envelope.Add(EufyText.cHead, new JObject
            {
                { EufyText.cClientId, clientId }, { EufyText.cCmd, 65537 }, { EufyText.cCmdStatus, 2 },
                { EufyText.cMsgSeq, 1 }, { EufyText.cSeed, string.Empty }, { EufyText.cSessId, clientId },
                { EufyText.cSignCode, 0 }, { EufyText.cTimestamp, ts }, { EufyText.cVersion, EufyText.cHeadVersion }
            });
            envelope.Add(EufyText.cPayload, msg.ToString(Formatting.None));

            return client != null && client.Publish(EufyText.cTopicPrefix + model + EufyText.cSlash + sn + EufyText.cTopicRequest, envelope.ToString(Formatting.None), 1, false);
        }

        /// <summary>
        /// The watch list is copied under the lock and subscribed outside it, so watch calls made
        /// meanwhile do not block on the subscribes; onReady(true) is raised after all of them.
        /// </summary>
        private void onMqttReady(SOLNOTECMqtt mqtt)
        {
            if (onConsole != null) onConsole(EufyText.cLogReady);

            List<KeyValuePair<string, string>> snap;

            lock (sync) { snap = watched.ToList(); }

            foreach (KeyValuePair<string, string> e in snap)
            {
                mqtt.Subscribe(EufyText.cTopicPrefix + e.Value + EufyText.cSlash + e.Key + EufyText.cTopicResponse, 0);
            }
            
            if (onReady != null) onReady(true);
        }

        /// <summary>
        /// Topics with fewer than five '/' segments are dropped, and the fourth segment is passed
        /// to onDps as the device id. The inner payload can be a JSON string or an object, and both
        /// work. A missing or empty data object raises nothing, and parse errors go to onException
        /// instead of being thrown.
        /// </summary>
        private void onMqttMessage(string topic, string payload)
        {
            if (onConsole != null) onConsole(EufyText.cLogMessage + topic + EufyText.cSeparator + payload);
            try
            {
                string[] parts = topic.Split('/');
                if (parts.Length < 5) return;

                JToken body = JObject.Parse(payload)[EufyText.cPayload];

                if (body != null && body.Type == JTokenType.String) body = JObject.Parse((string) body);
                
                JObject dps = body != null ? body[EufyText.cData] as JObject : null;
                if (dps != null && dps.Count > 0) { if (onDps != null) onDps(parts[3], dps); }
            }
            catch (Exception e)
            {
                if (onException != null) onException(EufyText.cLogOnMessage, e);
            }
        }

        /// <summary>
        /// Any other refusal reason leaves the flag unset, so the disconnect path keeps retrying.
        /// </summary>
        private void onMqttRefused(string reason)
        {
            if (onConsole != null) onConsole(EufyText.cLogRefused + reason);
            // A login refused for good is reported and not repeated; otherwise the listener
            // would retry every interval for nothing.
            if (reason != EufyText.cBadUserNameOrPassword && reason != EufyText.cNotAuthorized) return;
            setRefused(true);
            if (onRefused != null) onRefused(reason);
        }

        /// <summary>
        /// Ignored after Dispose, after a permanent refusal, or when the call comes from a
        /// transport that was already replaced. Otherwise it queues a connect and login of the
        /// current client and replaces any pending retry timer with a new one.
        /// </summary>
        private void onTcpDisconnected(SOLNOTECTcp tcp)
        {
            if (onConsole != null) onConsole(EufyText.cLogDisconnected);

            lock (sync)
            {
                if (disposed || wasRefused || tcp != transport) return;

                SOLNOTECMqtt mqtt = client;
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    if (mqtt.Connect()) mqtt.Login();
                });

                if (retryTimer != null) retryTimer.Dispose();
                retryTimer = new SOLNOTECTimer((state) =>
                {
                    bool due;
                    // These checks are made again when the timer fires, because Dispose, a
                    // refusal, a new Link or a completed reconnect may have come in between; a
                    // null retryTimer means closeLink ran.
                    lock (sync) { due = !disposed && !wasRefused && retryTimer != null && tcp == transport && !tcp.isConnected; }

                    if (!due) return;
                    if (onConsole != null) onConsole(EufyText.cLogRetry);
                    tcp.Reconnect();
                }, 60, false, false);
            }
        }

        /// <summary>
        /// Callers must hold `sync`. The fields are cleared at once, so isReady turns false and
        /// stale callbacks are rejected. The slow teardown runs on the thread pool so it does not
        /// run under the lock. Logout comes before the transport is disposed so that it can still
        /// be sent.
        /// </summary>
        private void closeLink()
        {
            if (retryTimer != null) retryTimer.Dispose();
            retryTimer = null;

            SOLNOTECMqtt mqtt = client;
            SOLNOTECTcp tcp = transport;

            client = null;
            transport = null;

            if (mqtt != null)
            {
                mqtt.onClosed = null;
                
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    mqtt.StopKeepAlive();
                    mqtt.Logout();
                    if (tcp != null) tcp.Dispose();
                });
                
                return;
            }

            if (tcp != null) ThreadPool.QueueUserWorkItem((state) => { tcp.Dispose(); });
        }

        public void Dispose()
        {
            if (onConsole != null) onConsole(EufyText.cLogDispose);

            // Set before taking the lock, so a Link running on another thread sees it at its
            // checks and gives up.
            disposed = true;

            lock (sync) { closeLink(); }
        }
    }
}
