/*
 * A static table that maps robot model codes to EufyModel entries and resolves raw model strings
 * against it. The static constructor fills the table once through the two add overloads. Entries
 * made with a dp key list get it as their `suction` list; entries made without one are marked
 * isNovel. A few models get extra fields set after they are added. code cuts a raw string down to
 * a lookup key, find turns that key into a model, and all lists the registered entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public static class EufyModels
    {
        /// <summary>
        /// The four shared lists below are passed by reference to many models, so changing one
        /// model's `suction` list changes it for every model built from the same list.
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
        /// Keys compare ignoring case, so "t2118" and "T2118" find the same entry; adding a code
        /// that is already present replaces the earlier entry.
        /// </summary>
        private static readonly Dictionary<string, EufyModel> models = new Dictionary<string, EufyModel>(StringComparer.OrdinalIgnoreCase);
    
        static EufyModels()
        {
            add(EufyText.cT2103, EufyText.cRoboVac11C, restoredDps);
            add(EufyText.cT2117, EufyText.cRoboVac35C, restoredDps);
            add(EufyText.cT2118, EufyText.cRoboVac30C, restoredDps);
            add(EufyText.cT2119, EufyText.cRoboVac11S, restoredDps);
            add(EufyText.cT2120, EufyText.cRoboVac15C, restoredDps);
            add(EufyText.cT2123, EufyText.cRoboVac25C, restoredDps);
            add(EufyText.cT2128, EufyText.cRoboVac15CMax, restoredDps);
            add(EufyText.cT2130, EufyText.cRoboVac30CMax, restoredDps);
            add(EufyText.cT2132, EufyText.cRoboVac25CMax, restoredDps);

            add(EufyText.cT2150, EufyText.cRoboVacG10Hybrid, alternateDps);
            add(EufyText.cT2250, EufyText.cRoboVacG30, alternateDps);
            add(EufyText.cT2251, EufyText.cRoboVacG30Edge, alternateDps);
            add(EufyText.cT2252, EufyText.cRoboVacG30Verge, alternateDps);
            add(EufyText.cT2253, EufyText.cRoboVacG30Hybrid, alternateDps);
            add(EufyText.cT2254, EufyText.cRoboVacG35, alternateDps);

            // These two models get their own lists instead of one of the shared ones.
            add(EufyText.cT2255, EufyText.cRoboVacG40, new List<string>(new string[] { "200", "126" }));
            add(EufyText.cT2256, EufyText.cRoboVacG32Pro, new List<string>(new string[] { "200", "210", "126" }));

            add(EufyText.cT2257, EufyText.cRoboVacG20, standardDps);
            add(EufyText.cT2258, EufyText.cRoboVacG20Hybrid, standardDps);
            add(EufyText.cT2259, EufyText.cRoboVacG32, standardDps);
            // Two codes can carry the same name; each stays a separate entry with its own
            // EufyModel instance.
            add(EufyText.cT2258A, EufyText.cRoboVacG20Hybrid, standardDps);
            add(EufyText.cT2270, EufyText.cRoboVacG35Plus, standardDps);
            add(EufyText.cT2272, EufyText.cRoboVacG30PlusSES, standardDps);
            add(EufyText.cT2273, EufyText.cRoboVacG40HybridPlus, standardDps);
            add(EufyText.cT2181, EufyText.cRoboVacLR30HybridPlus, standardDps);
            add(EufyText.cT2182, EufyText.cRoboVacLR35HybridPlus, standardDps);
            add(EufyText.cT2190, EufyText.cRoboVacL70Hybrid, standardDps);
            add(EufyText.cT2192, EufyText.cRoboVacLR20, standardDps);
            add(EufyText.cT2193, EufyText.cRoboVacLR30Hybrid, standardDps);
            add(EufyText.cT2194, EufyText.cRoboVacLR35Hybrid, standardDps);
            add(EufyText.cT2210, EufyText.cRoboVacG50, standardDps);
            // add returns the stored instance, so setting a field on the result changes the
            // registered entry itself.
            add(EufyText.cT2261, EufyText.cRoboVacX8Hybrid, standardDps).suctionDp = "16";

            EufyModel hybrid = add(EufyText.cT2262, EufyText.cRoboVacX8, standardDps);
            hybrid.suctionDp = "16";
            hybrid.autoWord = "AutoClean";

            add(EufyText.cT2266, EufyText.cRoboVacX8Pro, extendedDps);
            add(EufyText.cT2276, EufyText.cRoboVacX8Pro, extendedDps);
            add(EufyText.cT2267, EufyText.cRoboVacL60, extendedDps);

            EufyModel x10 = add(EufyText.cT2351, EufyText.cRoboVacX10ProOmni, new List<string>(new string[] { "102", "200", "210", "126", EufyText.cX10Suction }));
            x10.tuyaVersion = "3.3";
            x10.autoWord = "AutoClean";

            // Models added without a list have no `suction` set here and are flagged isNovel.
            add(EufyText.cT2268, EufyText.cRoboVacL60Hybrid).tuyaVersion = "3.3";

            add(EufyText.cT2277, EufyText.cRoboVacL60SES);
            add(EufyText.cT2278, EufyText.cRoboVacL60SES);
            add(EufyText.cT2320, EufyText.cRoboVacX9Pro);
            add(EufyText.cT2080, EufyText.cRoboVacS1);
            add(EufyText.cT2118A, EufyText.cRoboVac30COmni);

            add(EufyText.cT2080A, EufyText.cRoboVacS1Pro).statusDp = "21";

            // The three models are added first and then get the same three dp overrides set in one
            // loop.
            foreach (EufyModel robovac in new EufyModel[]
            {
                add(EufyText.cT2290, EufyText.cRoboVacG30Mop),
                add(EufyText.cT2292, EufyText.cRoboVacG40Plus),
                add(EufyText.cT2294, EufyText.cRoboVacC20)
            })
            {
                robovac.statusDp = "21";
                robovac.batteryDp = "22";
                robovac.errorDp = "23";
            }
        }

        /// <summary>
        /// Builds a model with a dp key list, stores it under its code and returns it so the caller
        /// can set more fields.
        /// </summary>
        private static EufyModel add(string modelCode, string modelName, List<string> suctionList)
        {
            EufyModel model = new EufyModel
            {
                code = modelCode,
                name = modelName,
                suction = suctionList
            };

            models[modelCode] = model;
            return model;
        }

        /// <summary>
        /// Same as the overload above, but with no dp list, and it marks the model isNovel.
        /// </summary>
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

        /// <summary>
        /// A raw string is trimmed first, and null becomes empty. A string of six or more
        /// characters keys on six characters only when that six-character prefix is registered, and
        /// otherwise on its first five. For example, "ABCDEFGH" gives "ABCDEF" if that is a key,
        /// else "ABCDE". Five characters or fewer come back whole, including the empty string.
        /// </summary>
        public static string code(string raw)
        {
            raw = (raw ?? String.Empty).Trim();

            if (raw.Length > 5 && models.ContainsKey(raw.Substring(0, 6))) return raw.Substring(0, 6);
            if (raw.Length <= 5) return raw;
            return raw.Substring(0, 5);
        }

        /// <summary>
        /// An unknown key never fails: it yields a new unregistered isNovel model whose name is the
        /// prefix plus the key, or the unknown name when the key is empty. A new instance is built
        /// on each such call.
        /// </summary>
        public static EufyModel find(string raw)
        {
            string key = code(raw);

            EufyModel model;
            if (models.TryGetValue(key, out model)) return model;

            return new EufyModel
            {
                code = key,
                name = key.Length > 0 ? EufyText.cNamePrefix + key : EufyText.cUnknownName,
                isNovel = true
            };
        }

        /// <summary>
        /// Values pass through Distinct before they are returned.
        /// </summary>
        public static IEnumerable<EufyModel> all { get { return models.Values.Distinct(); } }
    }
}
