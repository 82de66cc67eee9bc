/*
 * Holds only string constants, grouped by their use. A name prefix and a fallback name come first,
 * then MQTT log texts, key names and topic parts, two broker refusal texts, two protobuf error
 * texts and a robot-list key. Model codes follow, most with a display name directly after them.
 * Const values are copied into the code that uses them when it is compiled, so changing one takes
 * effect only once that code is rebuilt.
 */
namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The plain texts of the Eufy layer: model codes and names, MQTT keys and topic parts, the
    /// refusal reasons of the broker and log texts.
    /// </summary>
    public static partial class EufyText
    {
        // unknown models
        public const string cNamePrefix = "Eufy ";
        /// <summary>
        /// This is the whole fallback name. cNamePrefix above ends with a space, so the prefix
        /// followed by RoboVac G30 reads Eufy RoboVac G30 with no further join.
        /// </summary>
        public const string cUnknownName = "Eufy RoboVac";
        // MQTT link: log texts, keys of the broker details, topic parts
        public const string cLogWatch = "EufyMqttLink.watch: ";
        public const string cSeparator = ", ";
        /// <summary>
        /// Ends with a slash and cTopicResponse begins with one. Joining prefix, x, cSlash, y and
        /// the suffix gives cmd/eufy_home/x/y/res, with a single slash at each seam.
        /// </summary>
        public const string cTopicPrefix = "cmd/eufy_home/";
        public const string cSlash = "/";
        public const string cTopicResponse = "/res";
        public const string cLogLink = "EufyMqttLink.Link: ";
        /// <summary>
        /// This and the three that follow are key names inside the broker details, not the details
        /// themselves.
        /// </summary>
        public const string cEndpointAddr = "endpoint_addr";
        public const string cCertificatePem = "certificate_pem";
        public const string cPrivateKey = "private_key";
        public const string cUserId = "user_id";
        /// <summary>Client id: app name, openudid, user id, milliseconds.</summary>
        public const string cClientIdFormat = "android-{0}-eufy_android_{1}_{2}-{3}";
        /// <summary>
        /// The client id format above, run through string.Format with app name a, openudid b, user
        /// id c and milliseconds 5, gives android-a-eufy_android_b_c-5. The placeholders are filled
        /// by position, so the argument order matters.
        /// </summary>
        public const string cAppName = "app_name";
        public const string cThingName = "thing_name";
        public const string cLogReady = "EufyMqttLink.ready";
        public const string cLogMessage = "EufyMqttLink.message: ";
        public const string cPayload = "payload";
        public const string cData = "data";
        public const string cLogOnMessage = "EufyMqttLink.onMessage";
        public const string cLogRefused = "EufyMqttLink.refused: ";
        /// <summary>The refusals that no retry can mend (CONNACK codes 4 and 5).</summary>
        public const string cBadUserNameOrPassword = "bad user name or password";
        public const string cNotAuthorized = "not authorized";
        public const string cLogTransportOpened = "EufyMqttLink.transport opened";
        public const string cLogRetry = "EufyMqttLink.retry";
        public const string cLogPublish = "EufyMqttLink.publish: ";
        /// <summary>
        /// From here to cVersion these are key names of a request body and its head; cHeadVersion
        /// below is the only value among them.
        /// </summary>
        public const string cAccountId = "account_id";
        public const string cDeviceSn = "device_sn";
        public const string cProtocol = "protocol";
        public const string cTime = "t";
        public const string cHead = "head";
        public const string cClientId = "client_id";
        public const string cCmd = "cmd";
        public const string cCmdStatus = "cmd_status";
        public const string cMsgSeq = "msg_seq";
        public const string cSeed = "seed";
        public const string cSessId = "sess_id";
        public const string cSignCode = "sign_code";
        public const string cTimestamp = "timestamp";
        public const string cVersion = "version";
        public const string cHeadVersion = "1.0.0.1";
        /// <summary>
        /// Differs from cTopicResponse only in ending with req rather than res.
        /// </summary>
        public const string cTopicRequest = "/req";
        public const string cLogDisconnected = "EufyMqttLink.disconnected";
        public const string cLogDispose = "EufyMqttLink.Dispose";
        // protobuf
        public const string cVarintPastEnd = "Protobuf varint runs past the end of its message";
        /// <summary>
        /// Each protobuf varint byte carries seven bits, so a 64-bit value needs at most ten bytes;
        /// anything longer is the case named here.
        /// </summary>
        public const string cVarintTooLong = "Protobuf varint is longer than 64 bits";
        // robot list
        public const string cCloud = "cloud";
        // models: code, then name
        public const string cT2103 = "T2103";
        public const string cRoboVac11C = "RoboVac 11C";
        public const string cT2117 = "T2117";
        public const string cRoboVac35C = "RoboVac 35C";
        public const string cT2118 = "T2118";
        public const string cRoboVac30C = "RoboVac 30C";
        public const string cT2119 = "T2119";
        public const string cRoboVac11S = "RoboVac 11S";
        public const string cT2120 = "T2120";
        public const string cRoboVac15C = "RoboVac 15C";
        public const string cT2123 = "T2123";
        public const string cRoboVac25C = "RoboVac 25C";
        public const string cT2128 = "T2128";
        public const string cRoboVac15CMax = "RoboVac 15C Max";
        public const string cT2130 = "T2130";
        public const string cRoboVac30CMax = "RoboVac 30C Max";
        public const string cT2132 = "T2132";
        public const string cRoboVac25CMax = "RoboVac 25C Max";
        public const string cT2150 = "T2150";
        public const string cRoboVacG10Hybrid = "RoboVac G10 Hybrid";
        public const string cT2250 = "T2250";
        public const string cRoboVacG30 = "RoboVac G30";
        public const string cT2251 = "T2251";
        public const string cRoboVacG30Edge = "RoboVac G30 Edge";
        public const string cT2252 = "T2252";
        public const string cRoboVacG30Verge = "RoboVac G30 Verge";
        public const string cT2253 = "T2253";
        public const string cRoboVacG30Hybrid = "RoboVac G30 Hybrid";
        public const string cT2254 = "T2254";
        public const string cRoboVacG35 = "RoboVac G35";
        public const string cT2255 = "T2255";
        public const string cRoboVacG40 = "RoboVac G40";
        public const string cT2256 = "T2256";
        public const string cRoboVacG32Pro = "RoboVac G32 Pro";
        public const string cT2257 = "T2257";
        public const string cRoboVacG20 = "RoboVac G20";
        public const string cT2258 = "T2258";
        public const string cRoboVacG20Hybrid = "RoboVac G20 Hybrid";
        public const string cT2259 = "T2259";
        public const string cRoboVacG32 = "RoboVac G32";
        /// <summary>
        /// Breaks the code, then name order: T2258A has no name of its own, and the T2270 pair
        /// follows directly.
        /// </summary>
        public const string cT2258A = "T2258A";
        public const string cT2270 = "T2270";
        public const string cRoboVacG35Plus = "RoboVac G35+";
        public const string cT2272 = "T2272";
        public const string cRoboVacG30PlusSES = "RoboVac G30+ SES";
        public const string cT2273 = "T2273";
        public const string cRoboVacG40HybridPlus = "RoboVac G40 Hybrid+";
        public const string cT2181 = "T2181";
        public const string cRoboVacLR30HybridPlus = "RoboVac LR30 Hybrid+";
        public const string cT2182 = "T2182";
        public const string cRoboVacLR35HybridPlus = "RoboVac LR35 Hybrid+";
        public const string cT2190 = "T2190";
        public const string cRoboVacL70Hybrid = "RoboVac L70 Hybrid";
        public const string cT2192 = "T2192";
        public const string cRoboVacLR20 = "RoboVac LR20";
        public const string cT2193 = "T2193";
        public const string cRoboVacLR30Hybrid = "RoboVac LR30 Hybrid";
        public const string cT2194 = "T2194";
        public const string cRoboVacLR35Hybrid = "RoboVac LR35 Hybrid";
        public const string cT2210 = "T2210";
        public const string cRoboVacG50 = "RoboVac G50";
        public const string cT2261 = "T2261";
        public const string cRoboVacX8Hybrid = "RoboVac X8 Hybrid";
        public const string cT2262 = "T2262";
        public const string cRoboVacX8 = "RoboVac X8";
        public const string cT2266 = "T2266";
        public const string cRoboVacX8Pro = "RoboVac X8 Pro";
        /// <summary>
        /// Like T2258A, T2276 stands without a name. RoboVac L60, two lines below, belongs to
        /// T2267.
        /// </summary>
        public const string cT2276 = "T2276";
        public const string cT2267 = "T2267";
        public const string cRoboVacL60 = "RoboVac L60";
        public const string cT2351 = "T2351";
        public const string cRoboVacX10ProOmni = "RoboVac X10 Pro Omni";
        /// <summary>
        /// Kept as text rather than an int, which matches EufyModel.suction, a list of strings.
        /// </summary>
        public const string cX10Suction = "128";
        public const string cT2268 = "T2268";
        public const string cRoboVacL60Hybrid = "RoboVac L60 Hybrid";
        public const string cT2277 = "T2277";
        public const string cRoboVacL60SES = "RoboVac L60 SES";
        public const string cT2278 = "T2278";
        public const string cT2320 = "T2320";
        public const string cRoboVacX9Pro = "RoboVac X9 Pro";
        public const string cT2080 = "T2080";
        public const string cRoboVacS1 = "RoboVac S1";
        /// <summary>
        /// This suffixed code has a name that differs from that of T2118, which is RoboVac 30C.
        /// T2080A and T2080 further down differ in the same way.
        /// </summary>
        public const string cT2118A = "T2118A";
        public const string cRoboVac30COmni = "RoboVac 30C Omni";
        public const string cT2080A = "T2080A";
        public const string cRoboVacS1Pro = "RoboVac S1 Pro";
        public const string cT2290 = "T2290";
        public const string cRoboVacG30Mop = "RoboVac G30 Mop";
        public const string cT2292 = "T2292";
        public const string cRoboVacG40Plus = "RoboVac G40+";
        public const string cT2294 = "T2294";
        public const string cRoboVacC20 = "RoboVac C20";
    }
}
