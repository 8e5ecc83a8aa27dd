/*
 * Keeps each animal's time of death and the Bestiary in the save file. OnLoad clears the shared
 * static collections and refills them from DEATH and BESTIARY nodes and moment values. OnSave
 * writes them back in the same shape.
 */
using System.Collections.Generic;
using System.Globalization;

namespace KerbinFauna
{
    /// Saved with the game: when each animal died, and the Bestiary: its moments and one
    /// entry per species.
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT,
        GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public sealed class FaunaScenario : ScenarioModule
    {
        internal static readonly System.Collections.Generic.Dictionary<string, double> Deaths =
            new System.Collections.Generic.Dictionary<string, double>();

        public override void OnLoad(ConfigNode node)
        {
            // The collections are static, so they are cleared first; otherwise a previously loaded
            // save's entries would carry over.
            Deaths.Clear();
            foreach (ConfigNode d in node.GetNodes("DEATH"))
            {
                double t;
                // Invariant culture matches how OnSave writes. An entry with an unreadable time or
                // no animal is dropped, and a repeated animal keeps its last time.
                if (double.TryParse(d.GetValue("ut"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out t)
                    && d.GetValue("animal") != null)
                    Deaths[d.GetValue("animal")] = t;
            }
            Bestiary.Entries.Clear();
            Bestiary.Moments.Clear();
            foreach (string m in node.GetValues("moment")) Bestiary.Moments.Add(m);
            foreach (ConfigNode b in node.GetNodes("BESTIARY"))
            {
                if (string.IsNullOrEmpty(b.GetValue("species"))) continue;
                var e = Bestiary.Get(b.GetValue("species"));
                foreach (string m in b.GetValues("met")) e.Met.Add(m);
                // A missing or unreadable flag parses to false.
                bool.TryParse(b.GetValue("camera"), out e.Camera);
                bool.TryParse(b.GetValue("inPerson"), out e.InPerson);
                e.Note = b.GetValue("note");
            }
        }

        public override void OnSave(ConfigNode node)
        {
            double now = Planetarium.GetUniversalTime();
            foreach (var kv in Deaths)
            {
                // Times are seconds of universal time. A death older than 1e7 s stays in memory
                // but is not written.
                if (now - kv.Value > 1e7) continue; // older deaths are forgotten
                var d = node.AddNode("DEATH");
                d.AddValue("animal", kv.Key);
                // "R" writes the exact double, so it loads back unchanged.
                d.AddValue("ut", kv.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            foreach (string m in Bestiary.Moments) node.AddValue("moment", m);
            foreach (var e in Bestiary.Entries)
            {
                var b = node.AddNode("BESTIARY");
                b.AddValue("species", e.Key);
                foreach (string m in e.Value.Met) b.AddValue("met", m);
                b.AddValue("camera", e.Value.Camera);
                b.AddValue("inPerson", e.Value.InPerson);
                if (e.Value.Note != null) b.AddValue("note", e.Value.Note);
            }
        }
    }
}
