using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public static class EufyModels
    {
        /// <summary>
        /// These lists are shared by reference among many models, so editing one after startup
        /// changes every model that uses it.
        /// </summary>
        private static readonly List<string> restoredDps = new List<string>(new string[]
        {
            "122",
            "200",
            "124",
            "126"
        });

        private static readonly List<string> alternateDps = new List<string>(new string[]
        {
            "200",
            "210",
            "126",
            "124"
        });

        private static readonly List<string> standardDps = new List<string>(new string[]
        {
            "102",
            "200",
            "210",
            "126"
        });

        private static readonly List<string> extendedDps = new List<string>(new string[]
        {
            "102",
            "200",
            "210",
            "126",
            "124"
        });

        /// <summary>
        /// Lookups ignore case, so "t2118" and "T2118" reach the same model.
        /// </summary>
        private static readonly Dictionary<string, EufyModel> models = new Dictionary<string, EufyModel>(StringComparer.OrdinalIgnoreCase);
    
        static EufyModels()
        {
            add(EufyText.Tuple_Literal_59, EufyText.Tuple_Literal_60, restoredDps);
            add(EufyText.Tuple_Literal_61, EufyText.Tuple_Literal_62, restoredDps);
            add(EufyText.Tuple_Literal_63, EufyText.Tuple_Literal_64, restoredDps);
            add(EufyText.Tuple_Literal_65, EufyText.Tuple_Literal_66, restoredDps);
            add(EufyText.Tuple_Literal_67, EufyText.Tuple_Literal_68, restoredDps);
            add(EufyText.Tuple_Literal_69, EufyText.Tuple_Literal_70, restoredDps);
            add(EufyText.Tuple_Literal_71, EufyText.Tuple_Literal_72, restoredDps);
            add(EufyText.Tuple_Literal_73, EufyText.Tuple_Literal_74, restoredDps);
            add(EufyText.Tuple_Literal_75, EufyText.Tuple_Literal_76, restoredDps);

            add(EufyText.Tuple_Literal_77, EufyText.Tuple_Literal_78, alternateDps);
            add(EufyText.Tuple_Literal_79, EufyText.Tuple_Literal_80, alternateDps);
            add(EufyText.Tuple_Literal_81, EufyText.Tuple_Literal_82, alternateDps);
            add(EufyText.Tuple_Literal_83, EufyText.Tuple_Literal_84, alternateDps);
            add(EufyText.Tuple_Literal_85, EufyText.Tuple_Literal_86, alternateDps);
            add(EufyText.Tuple_Literal_87, EufyText.Tuple_Literal_88, alternateDps);

            add(EufyText.Tuple_Literal_89, EufyText.Tuple_Literal_90, new List<string>(new string[] { "200", "126" }));
            add(EufyText.Tuple_Literal_91, EufyText.Tuple_Literal_92, new List<string>(new string[] { "200", "210", "126" }));

            add(EufyText.Tuple_Literal_93, EufyText.Tuple_Literal_94, standardDps);
            add(EufyText.Tuple_Literal_95, EufyText.Tuple_Literal_96, standardDps);
            add(EufyText.Tuple_Literal_97, EufyText.Tuple_Literal_98, standardDps);
            add(EufyText.Tuple_Literal_99, EufyText.Tuple_Literal_96, standardDps);
            add(EufyText.Tuple_Literal_100, EufyText.Tuple_Literal_101, standardDps);
            add(EufyText.Tuple_Literal_102, EufyText.Tuple_Literal_103, standardDps);
            add(EufyText.Tuple_Literal_104, EufyText.Tuple_Literal_105, standardDps);
            add(EufyText.Tuple_Literal_106, EufyText.Tuple_Literal_107, standardDps);
            add(EufyText.Tuple_Literal_108, EufyText.Tuple_Literal_109, standardDps);
            add(EufyText.Tuple_Literal_110, EufyText.Tuple_Literal_111, standardDps);
            add(EufyText.Tuple_Literal_112, EufyText.Tuple_Literal_113, standardDps);
            add(EufyText.Tuple_Literal_114, EufyText.Tuple_Literal_115, standardDps);
            add(EufyText.Tuple_Literal_116, EufyText.Tuple_Literal_117, standardDps);
            add(EufyText.Tuple_Literal_118, EufyText.Tuple_Literal_119, standardDps);
            // Only this model and the hybrid below read suction from data point 16; the shared
            // list is unchanged.
            add(EufyText.Tuple_Literal_120, EufyText.Tuple_Literal_121, standardDps).suctionDp = "16";

            EufyModel hybrid = add(EufyText.Tuple_Literal_122, EufyText.Tuple_Literal_123, standardDps);
            hybrid.suctionDp = "16";
            hybrid.autoWord = "AutoClean";

            add(EufyText.Tuple_Literal_124, EufyText.Tuple_Literal_125, extendedDps);
            add(EufyText.Tuple_Literal_126, EufyText.Tuple_Literal_125, extendedDps);
            add(EufyText.Tuple_Literal_127, EufyText.Tuple_Literal_128, extendedDps);

            EufyModel x10 = add(EufyText.Tuple_Literal_129, EufyText.Tuple_Literal_130, new List<string>(new string[] { "102", "200", "210", "126", EufyText.Tuple_Literal_131 }));
            x10.tuyaVersion = "3.3";
            x10.autoWord = "AutoClean";

            // Models added without a list are flagged novel and have no suction list.
            add(EufyText.Tuple_Literal_132, EufyText.Tuple_Literal_133).tuyaVersion = "3.3";

            add(EufyText.Tuple_Literal_134, EufyText.Tuple_Literal_135);
            add(EufyText.Tuple_Literal_136, EufyText.Tuple_Literal_135);
            add(EufyText.Tuple_Literal_137, EufyText.Tuple_Literal_138);
            add(EufyText.Tuple_Literal_139, EufyText.Tuple_Literal_140);
            add(EufyText.Tuple_Literal_141, EufyText.Tuple_Literal_142);

            add(EufyText.Tuple_Literal_143, EufyText.Tuple_Literal_144).statusDp = "21";

            // The array holds the models already added, so the loop patches the same instances
            // that sit in the dictionary.
            foreach (EufyModel robovac in new EufyModel[]
            {
                add(EufyText.Tuple_Literal_145, EufyText.Tuple_Literal_146),
                add(EufyText.Tuple_Literal_147, EufyText.Tuple_Literal_148),
                add(EufyText.Tuple_Literal_149, EufyText.Tuple_Literal_150)
            })
            {
                robovac.statusDp = "21";
                robovac.batteryDp = "22";
                robovac.errorDp = "23";
            }
        }

        private static EufyModel add(string modelCode, string modelName, List<string> suctionList)
        {
            EufyModel model = new EufyModel
            {
                code = modelCode,
                name = modelName,
                suction = suctionList
            };

            // Indexer assignment, so a repeated code replaces the earlier entry instead of
            // throwing.
            models[modelCode] = model;
            return model;
        }

        private static EufyModel add(string modelCode, string modelName)
        {
            EufyModel model = new EufyModel
            {
                code = modelCode,
                name = modelName,
                isNovel = true
            };

            models[modelCode] = model;
            return model;
        }

        public static string code(string raw)
        {
            raw = (raw ?? String.Empty).Trim();

            // A code longer than five characters keeps its sixth character only when that
            // six-character prefix is a registered model; otherwise it is cut to five. Input of
            // five characters or fewer is returned whole after trimming, so an empty or null input
            // yields an empty key.
            if (raw.Length > 5 && models.ContainsKey(raw.Substring(0, 6))) return raw.Substring(0, 6);
            if (raw.Length <= 5) return raw;
            return raw.Substring(0, 5);
        }

        public static EufyModel find(string raw)
        {
            string key = code(raw);

            EufyModel model;
            if (models.TryGetValue(key, out model)) return model;

            // An unknown code gets a fresh novel model that is not stored, so each call for it
            // builds a new object. An empty key takes the second name text instead of a prefixed
            // one.
            return new EufyModel
            {
                code = key,
                name = key.Length > 0 ? EufyText.Tuple_Literal_1 + key : EufyText.Tuple_Literal_2,
                isNovel = true
            };
        }

        /// <summary>
        /// Distinct keeps the sequence free of repeats if one instance is ever stored under two
        /// codes.
        /// </summary>
        public static IEnumerable<EufyModel> all { get { return models.Values.Distinct(); } }
    }
}
