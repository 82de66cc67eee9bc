namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The plain texts of the Eufy layer: model codes and names, MQTT keys and topic parts, the
    /// refusal reasons of the broker and log texts.
    /// </summary>
    public static partial class EufyText
    {
        // unknown models
        public const string Tuple_Literal_1 = "Eufy ";
        public const string Tuple_Literal_2 = "Eufy RoboVac";
        // MQTT link: log texts, keys of the broker details, topic parts
        public const string Tuple_Literal_3 = "EufyMqttLink.watch: ";
        public const string Tuple_Literal_4 = ", ";
        public const string Tuple_Literal_5 = "cmd/eufy_home/";
        public const string Tuple_Literal_6 = "/";
        public const string Tuple_Literal_7 = "/res";
        public const string Tuple_Literal_8 = "EufyMqttLink.Link: ";
        public const string Tuple_Literal_9 = "endpoint_addr";
        public const string Tuple_Literal_10 = "certificate_pem";
        public const string Tuple_Literal_11 = "private_key";
        public const string Tuple_Literal_13 = "user_id";
        /// <summary>Client id: app name, openudid, user id, milliseconds.</summary>
        public const string Tuple_Literal_14 = "android-{0}-eufy_android_{1}_{2}-{3}";
        public const string Tuple_Literal_15 = "app_name";
        public const string Tuple_Literal_16 = "thing_name";
        public const string Tuple_Literal_17 = "EufyMqttLink.ready";
        public const string Tuple_Literal_18 = "EufyMqttLink.message: ";
        public const string Tuple_Literal_19 = "payload";
        public const string Tuple_Literal_20 = "data";
        public const string Tuple_Literal_21 = "EufyMqttLink.onMessage";
        public const string Tuple_Literal_22 = "EufyMqttLink.refused: ";
        /// <summary>The refusals that no retry can mend (CONNACK codes 4 and 5).</summary>
        public const string Tuple_Literal_23 = "bad user name or password";
        public const string Tuple_Literal_24 = "not authorized";
        public const string Tuple_Literal_25 = "EufyMqttLink.transport opened";
        public const string Tuple_Literal_27 = "EufyMqttLink.retry";
        public const string Tuple_Literal_28 = "EufyMqttLink.publish: ";
        public const string Tuple_Literal_29 = "account_id";
        public const string Tuple_Literal_31 = "device_sn";
        public const string Tuple_Literal_32 = "protocol";
        public const string Tuple_Literal_33 = "t";
        public const string Tuple_Literal_34 = "head";
        public const string Tuple_Literal_35 = "client_id";
        public const string Tuple_Literal_36 = "cmd";
        public const string Tuple_Literal_37 = "cmd_status";
        public const string Tuple_Literal_38 = "msg_seq";
        public const string Tuple_Literal_39 = "seed";
        public const string Tuple_Literal_40 = "sess_id";
        public const string Tuple_Literal_41 = "sign_code";
        public const string Tuple_Literal_42 = "timestamp";
        public const string Tuple_Literal_43 = "version";
        public const string Tuple_Literal_44 = "1.0.0.1";
        public const string Tuple_Literal_46 = "/req";
        public const string Tuple_Literal_47 = "EufyMqttLink.disconnected";
        public const string Tuple_Literal_48 = "EufyMqttLink.Dispose";
        // protobuf
        public const string Tuple_Literal_49 = "Protobuf varint runs past the end of its message";
        public const string Tuple_Literal_50 = "Protobuf varint is longer than 64 bits";
        // robot list
        public const string Tuple_Literal_58 = "cloud";
        // models: code, then name
        public const string Tuple_Literal_59 = "T2103";
        public const string Tuple_Literal_60 = "RoboVac 11C";
        public const string Tuple_Literal_61 = "T2117";
        public const string Tuple_Literal_62 = "RoboVac 35C";
        public const string Tuple_Literal_63 = "T2118";
        public const string Tuple_Literal_64 = "RoboVac 30C";
        public const string Tuple_Literal_65 = "T2119";
        public const string Tuple_Literal_66 = "RoboVac 11S";
        public const string Tuple_Literal_67 = "T2120";
        public const string Tuple_Literal_68 = "RoboVac 15C";
        public const string Tuple_Literal_69 = "T2123";
        public const string Tuple_Literal_70 = "RoboVac 25C";
        public const string Tuple_Literal_71 = "T2128";
        public const string Tuple_Literal_72 = "RoboVac 15C Max";
        public const string Tuple_Literal_73 = "T2130";
        public const string Tuple_Literal_74 = "RoboVac 30C Max";
        public const string Tuple_Literal_75 = "T2132";
        public const string Tuple_Literal_76 = "RoboVac 25C Max";
        public const string Tuple_Literal_77 = "T2150";
        public const string Tuple_Literal_78 = "RoboVac G10 Hybrid";
        public const string Tuple_Literal_79 = "T2250";
        public const string Tuple_Literal_80 = "RoboVac G30";
        public const string Tuple_Literal_81 = "T2251";
        public const string Tuple_Literal_82 = "RoboVac G30 Edge";
        public const string Tuple_Literal_83 = "T2252";
        public const string Tuple_Literal_84 = "RoboVac G30 Verge";
        public const string Tuple_Literal_85 = "T2253";
        public const string Tuple_Literal_86 = "RoboVac G30 Hybrid";
        public const string Tuple_Literal_87 = "T2254";
        public const string Tuple_Literal_88 = "RoboVac G35";
        public const string Tuple_Literal_89 = "T2255";
        public const string Tuple_Literal_90 = "RoboVac G40";
        public const string Tuple_Literal_91 = "T2256";
        public const string Tuple_Literal_92 = "RoboVac G32 Pro";
        public const string Tuple_Literal_93 = "T2257";
        public const string Tuple_Literal_94 = "RoboVac G20";
        public const string Tuple_Literal_95 = "T2258";
        public const string Tuple_Literal_96 = "RoboVac G20 Hybrid";
        public const string Tuple_Literal_97 = "T2259";
        public const string Tuple_Literal_98 = "RoboVac G32";
        public const string Tuple_Literal_99 = "T2258A";
        public const string Tuple_Literal_100 = "T2270";
        public const string Tuple_Literal_101 = "RoboVac G35+";
        public const string Tuple_Literal_102 = "T2272";
        public const string Tuple_Literal_103 = "RoboVac G30+ SES";
        public const string Tuple_Literal_104 = "T2273";
        public const string Tuple_Literal_105 = "RoboVac G40 Hybrid+";
        public const string Tuple_Literal_106 = "T2181";
        public const string Tuple_Literal_107 = "RoboVac LR30 Hybrid+";
        public const string Tuple_Literal_108 = "T2182";
        public const string Tuple_Literal_109 = "RoboVac LR35 Hybrid+";
        public const string Tuple_Literal_110 = "T2190";
        public const string Tuple_Literal_111 = "RoboVac L70 Hybrid";
        public const string Tuple_Literal_112 = "T2192";
        public const string Tuple_Literal_113 = "RoboVac LR20";
        public const string Tuple_Literal_114 = "T2193";
        public const string Tuple_Literal_115 = "RoboVac LR30 Hybrid";
        public const string Tuple_Literal_116 = "T2194";
        public const string Tuple_Literal_117 = "RoboVac LR35 Hybrid";
        public const string Tuple_Literal_118 = "T2210";
        public const string Tuple_Literal_119 = "RoboVac G50";
        public const string Tuple_Literal_120 = "T2261";
        public const string Tuple_Literal_121 = "RoboVac X8 Hybrid";
        public const string Tuple_Literal_122 = "T2262";
        public const string Tuple_Literal_123 = "RoboVac X8";
        public const string Tuple_Literal_124 = "T2266";
        public const string Tuple_Literal_125 = "RoboVac X8 Pro";
        public const string Tuple_Literal_126 = "T2276";
        public const string Tuple_Literal_127 = "T2267";
        public const string Tuple_Literal_128 = "RoboVac L60";
        public const string Tuple_Literal_129 = "T2351";
        public const string Tuple_Literal_130 = "RoboVac X10 Pro Omni";
        public const string Tuple_Literal_131 = "128";
        public const string Tuple_Literal_132 = "T2268";
        public const string Tuple_Literal_133 = "RoboVac L60 Hybrid";
        public const string Tuple_Literal_134 = "T2277";
        public const string Tuple_Literal_135 = "RoboVac L60 SES";
        public const string Tuple_Literal_136 = "T2278";
        public const string Tuple_Literal_137 = "T2320";
        public const string Tuple_Literal_138 = "RoboVac X9 Pro";
        public const string Tuple_Literal_139 = "T2080";
        public const string Tuple_Literal_140 = "RoboVac S1";
        public const string Tuple_Literal_141 = "T2118A";
        public const string Tuple_Literal_142 = "RoboVac 30C Omni";
        public const string Tuple_Literal_143 = "T2080A";
        public const string Tuple_Literal_144 = "RoboVac S1 Pro";
        public const string Tuple_Literal_145 = "T2290";
        public const string Tuple_Literal_146 = "RoboVac G30 Mop";
        public const string Tuple_Literal_147 = "T2292";
        public const string Tuple_Literal_148 = "RoboVac G40+";
        public const string Tuple_Literal_149 = "T2294";
        public const string Tuple_Literal_150 = "RoboVac C20";
    }
}
