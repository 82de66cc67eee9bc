using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The Eufy cloud over HTTPS + JSON: sign-in, the account's robots and the MQTT details of its
    /// broker. cloudAddress, when set, is the base address of every call.
    /// </summary>
    public class EufyCloud : IDisposable
    {
        public const string cDefaultAddress = "https://cloud.eufylife.com";
        public const string cLogin = "/v1/passport/login";
        public const string cDevices = "/v1/app/devices";
        public const string cMqttInfo = "/v1/app/mqtt_info";

        public string cloudAddress = string.Empty;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>Set when the cloud answered the last sign-in and refused the credentials.</summary>
        public bool wasRefused;
        public string lastError = string.Empty;
        /// <summary>This client's id, sent with the sign-in and used in the MQTT client id.</summary>
        public readonly string openudid = Guid.NewGuid().ToString("N");

        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private string token = string.Empty;

        private string baseAddress { get { return (cloudAddress.Length > 0 ? cloudAddress : cDefaultAddress).TrimEnd('/'); } }

        public bool signIn(string email, string password)
        {
            onConsole?.Invoke("EufyCloud.signIn " + email + " at " + baseAddress);
            wasRefused = false;
            token = string.Empty;
            JObject body = new JObject { ["email"] = email, ["password"] = password, ["client_id"] = openudid };
            JObject reply = call(HttpMethod.Post, cLogin, body);
            if (reply == null)
                return false;
            token = EufyText.str(reply["access_token"]);
            if (token.Length == 0)
            {
                lastError = "The Eufy cloud gave no access token.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The account's robots; empty when the cloud gives none or cannot be read.
        /// </summary>
        public List<EufyRobotInfo> readRobots()
        {
            onConsole?.Invoke("EufyCloud.readRobots");
            List<EufyRobotInfo> robots = new List<EufyRobotInfo>();
            JObject reply = call(HttpMethod.Get, cDevices, null);
            if (reply?["devices"] is JArray list)
            {
                foreach (JObject d in list.Children<JObject>())
                {
                    robots.Add(new EufyRobotInfo { id = EufyText.str(d["id"]), model = EufyText.str(d["model"]),
                        deviceModel = EufyText.str(d["deviceModel"]), name = EufyText.str(d["name"]),
                        localKey = EufyText.str(d["localKey"]), ip = EufyText.str(d["ip"]), mac = EufyText.str(d["mac"]),
                        firmware = EufyText.str(d["firmware"]), dps = EufyText.str(d["dps"]),
                        cloud = d.Value<bool?>("cloud") ?? false });
                }
            }
            return robots;
        }

        /// <summary>
        /// The broker details of the signed-in account, or null.
        /// </summary>
        public JObject readMqttInfo()
        {
            onConsole?.Invoke("EufyCloud.readMqttInfo");
            return call(HttpMethod.Get, cMqttInfo, null)?["mqtt"] as JObject;
        }

        /// <summary>
        /// Signs in only to learn the answer: true accepted, false refused, null no answer.
        /// </summary>
        public bool? checkLogin(string email, string password)
        {
            if (signIn(email, password))
                return true;
            return wasRefused ? false : (bool?)null;
        }

        /// <summary>
        /// One request; the reply's JSON object on success, else null with lastError set, and
        /// wasRefused when the cloud refused the access.
        /// </summary>
        private JObject call(HttpMethod method, string path, JObject body)
        {
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(method, baseAddress + path);
                if (token.Length > 0)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null)
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = http.Send(request);
                string text = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                JObject reply = text.Length > 0 ? JObject.Parse(text) : new JObject();
                if (response.IsSuccessStatusCode)
                    return reply;
                wasRefused = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden;
                string message = EufyText.str(reply["message"]);
                lastError = (wasRefused ? "The Eufy cloud refused the sign-in" : "The Eufy cloud answered " + (int)response.StatusCode) +
                    (message.Length > 0 ? ": " + message : ".");
                onConsole?.Invoke("EufyCloud " + path + ": " + lastError);
            }
            catch (Exception e)
            {
                lastError = "The Eufy cloud cannot be reached: " + e.Message;
                onException?.Invoke("EufyCloud " + path, e);
            }
            return null;
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
