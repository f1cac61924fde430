using System.Collections.Generic;

namespace AllfathersEye.Records
{
    // The epithets a viewer's record has earned. Computed from the record when asked
    // rather than stored, which keeps one source of truth.
    //
    // The ladder is deliberately short - most short lives have no epithet, which is the
    // point. If everything had an epithet nothing would have one.
    public static class Epithets
    {
        public const int ShortLifeSeconds = 30;    // a life this short or shorter - "shortbreath".
        public const int GentleSeconds = 3600;     // this much in total without a streamer kill - "gentlehand".
        public const int PreySlain = 10;           // player kills for "favouriteprey", streamer kills for "bonebreaker".

        // All that the record's numbers say, strongest first. `record` may be null.
        public static List<Epithet> Earned(ViewerRecord record, List<Epithet> into)
        {
            // A caller's list is reused and cleared first, so whatever it held is lost.
            var list = into ?? new List<Epithet>(6);
            list.Clear();
            if (record == null) return list;

            // One entry per axis at most, from the highest threshold reached.
            Rank(list, record.LongestLifeSeconds, new[] { 10800, 60 * 60, 30 * 60, 10 * 60 }, new[] { "neverending", "stormdefier", "rootfast", "toughshank" }, new[] { 90, 70, 45, 20 });
            // 12 streamer kills reach PreySlain but not 25, so the entry is bonebreaker.
            Rank(list, record.StreamerKills, new[] { 25, PreySlain, 3, 1 }, new[] { "nightterror", "bonebreaker", "bladetooth", "firstblood" }, new[] { 95, 75, 50, 25 });
            // Fewer than 5 incarnations give no entry on this axis.
            Rank(list, record.Incarnations, new[] { 40, 15, 5 }, new[] { "graveless", "restless", "comeback" }, new[] { 80, 55, 30 });

            // The shape the longest life was borne in.
            string shape = ShapeOf(record.LongestLifeCreature);
            if (shape.Length > 0) Add(list, shape, 40);

            // A life that ended within ShortLifeSeconds.
            if (record.ShortestLifeSeconds > 0 && record.ShortestLifeSeconds <= ShortLifeSeconds) Add(list, "shortbreath", 35);

            // An hour in total without a single streamer kill.
            if (record.TotalSeconds >= GentleSeconds && record.StreamerKills == 0) Add(list, "gentlehand", 60);

            // Many player kills and no streamer kill.
            if (record.PlayerKills >= PreySlain && record.StreamerKills == 0) Add(list, "favouriteprey", 65);

            // Sorting comes after all the adds, so the order of the Add calls never decides the
            // ranking.
            list.Sort(ByWeight);
            return list;
        }

        // The single most-earned epithet's id, or "".
        public static string Best(ViewerRecord record)
        {
            var list = Earned(record, null);
            return list.Count > 0 ? list[0].Id : "";
        }

        // The text key for an id: "epithet.<id>".
        public static string KeyOf(string id)
        {
            return string.IsNullOrEmpty(id) ? "" : "epithet." + id;
        }

        // ---------------------------- internals ----------------------------

        // The word for what the life was borne as, matched loosely against the creature's
        // token. "" for anything unmatched.
        static string ShapeOf(string creatureToken)
        {
            if (string.IsNullOrEmpty(creatureToken)) return "";
            string t = creatureToken.ToLowerInvariant();

                 // Checked top to bottom, and the first match wins. A token holding both "troll"
                 // and "wolf" gives trollborn.
                 if (t.Contains("troll"))                                             return "trollborn";
            else if (t.Contains("wolf"))                                             return "wolfblood";
            else if (t.Contains("deer"))                                             return "stagheart";
            else if (t.Contains("draugr"))                                           return "bogbreath";
            else if (t.Contains("skeleton"))                                         return "boneshape";
            else if (t.Contains("boar"))                                             return "tuskbearer";
            else if (t.Contains("greydwarf") || t.Contains("greyling"))              return "mossgrown";
            else if (t.Contains("serpent") || t.Contains("leech"))                   return "deepborn";
            else if (t.Contains("lox"))                                              return "thunderhide";
            else if (t.Contains("goblin"))                                           return "plainswalker";
            else if (t.Contains("seeker") || t.Contains("gjall") || t.Contains("tick")) return "mistborn";
            else if (t.Contains("crow") || t.Contains("bird") || t.Contains("gull")) return "featherlight";
                 if (t.Contains("hare") || t.Contains("chicken") || t.Contains("hen")) return "smallfoot";

            return "";
        }

        // Thresholds strongest-first, each mapped to an id and a weight. The first threshold
        // the value reaches supplies the entry - there is only ever one per axis.
        static void Rank(List<Epithet> into, int value, int[] thresholds, string[] ids, int[] weights)
        {
            // thresholds, ids and weights must be the same length, with thresholds in descending
            // order. Otherwise a weaker rung can win.
            for (int i = 0; i < thresholds.Length; i++)
            {
                if (value >= thresholds[i]) { Add(into, ids[i], weights[i]); return; }
            }
        }

        // Adds an id at most once - the same epithet surfacing from two axes must not stand
        // twice, and the existing entry is left where it sits.
        static void Add(List<Epithet> into, string id, int weight)
        {
            // When an id repeats, the first weight is kept.
            for (int i = 0; i < into.Count; i++) if (into[i].Id == id) return;
            into.Add(new Epithet { Id = id, Weight = weight });
        }

        // Heaviest first; equal weights by id.
        static int ByWeight(Epithet left, Epithet right)
        {
            int byWeight = right.Weight.CompareTo(left.Weight);
            // The id tie-break makes the order the same on every call; List.Sort alone is not
            // stable.
            return byWeight != 0 ? byWeight : string.CompareOrdinal(left.Id, right.Id);
        }
    }
}
