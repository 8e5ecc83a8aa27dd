/*
 * Keeps a static, in-memory record of which species the player has met or photographed and which
 * moments were caught on each world, and shows it as a book at the space centre. Met, Photographed
 * and Caught write the records. Start subscribes to the R&D complex spawn and despawn events:
 * spawning shows a small button dialog if FaunaParams.Photography() allows it, and despawning or
 * destroying the add-on dismisses both dialogs. The button calls Open, which builds every section
 * from FlightGlobals.Bodies and the records as they stand at that moment. Card pictures are drawn
 * once per species and reused by later openings.
 */
using KerbinFauna.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace KerbinFauna
{
    // What the player has met and photographed of one species.
    internal sealed class BestiaryEntry
    {
        /// <summary>
        /// Biomes where the species was met, kept ordinal-sorted and without duplicates, so the
        /// card's "Met:" list has a stable order.
        /// </summary>
        public readonly SortedSet<string> Met = new SortedSet<string>(StringComparer.Ordinal);
        public bool Camera, InPerson;
        public string Note;            // note of the latest photograph
    }

    // A button shown while the R&D complex is open; it opens the book,
    // a non modal window rebuilt from scratch on every use.
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public sealed class Bestiary : MonoBehaviour
    {
        internal const float MetRange = 500f;
        /// <summary>
        /// Set by Start and cleared by OnDestroy only while it still points at this object; the
        /// static test hooks reach the dialogs through it.
        /// </summary>
        private static Bestiary instance;
        private PopupDialog button, book;
        /// <summary>
        /// Static, so the records outlive each scene's instance of the add-on; keyed by
        /// SpeciesDef.Name with ordinal comparison.
        /// </summary>
        internal static readonly Dictionary<string, BestiaryEntry> Entries =
            new Dictionary<string, BestiaryEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Each key is "bodyName:MomentName"; Open builds the same key to decide whether a moment
        /// is lit.
        /// </summary>
        internal static readonly SortedSet<string> Moments = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Both caches are keyed by species name only, not by world, and Picture fills them
        /// together.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> pictures =
            new Dictionary<string, Texture2D>(), silhouettes = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Creates and stores an empty entry the first time a species is asked for, so callers can
        /// always write to the result.
        /// </summary>
        internal static BestiaryEntry Get(string species)
        {
            BestiaryEntry e;
            if (!Entries.TryGetValue(species, out e))
                Entries[species] = e = new BestiaryEntry();
            return e;
        }

        internal static void Met(SpeciesDef sp, string biome) { Get(sp.Name).Met.Add(biome); }

        // Records one photograph: its half, the biome and its note.
        internal static void Photographed(SpeciesDef sp, string half, string biome, string note)
        {
            BestiaryEntry e = Get(sp.Name);
            // Only the exact string "Camera" sets Camera; any other half string sets InPerson.
            if (half == "Camera") e.Camera = true; else e.InPerson = true;
            // A photograph also counts as meeting the species in that biome, so a photographed
            // species always has at least one met biome.
            e.Met.Add(biome);
            // Replaces any earlier note; a null or empty note hides the note line on the card.
            e.Note = note;
        }

        // Records a moment caught on a world; the book shows which ones
        // the player has.
        internal static void Caught(CelestialBody b, Moment m) { Moments.Add(b.bodyName + ":" + m.ToString()); }

        /// <summary>
        /// Returns the display name of the biome at the given latitude and longitude, the form
        /// stored in Met and listed on the cards.
        /// </summary>
        internal static string BiomeAt(CelestialBody b, double lat, double lon)
        { return ScienceUtil.GetBiomedisplayName(b, ScienceUtil.GetExperimentBiome(b, lat, lon)); }

        private void Start()
        {
            instance = this;
            GameEvents.onGUIRnDComplexSpawn.Add(ShowButton);
            // OnDestroy removes these same handlers, so the events stop reaching a destroyed
            // add-on.
            GameEvents.onGUIRnDComplexDespawn.Add(Close);
        }
        private void OnDestroy()
        {
            GameEvents.onGUIRnDComplexSpawn.Remove(ShowButton);
            GameEvents.onGUIRnDComplexDespawn.Remove(Close);
            // Dismisses any dialog still open when the add-on is destroyed.
            Close();
            if (instance == this) instance = null;
        }

        private void ShowButton()
        {
            // Stops a repeated spawn event from stacking a second button.
            if (button != null || !FaunaParams.Photography()) return;
            MultiOptionDialog option = new MultiOptionDialog("kfBestiaryButton", "", "", HighLogic.UISkin,
                new Rect(0.07f, 0.06f, 150, 40), new DialogGUIButton("Bestiary", Open, 130, 30, false));
            button = PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                option, false, HighLogic.UISkin, false, "");
        }
        private void Close()
        {
            if (book != null) book.Dismiss();
            if (button != null) button.Dismiss();
            // Clearing both fields lets ShowButton and Open create fresh dialogs next time.
            book = button = null;
        }

        // Hooks for automated testing.
        internal static bool TestOpen()
        {
            // False when no button is showing; otherwise calls Open, which does nothing if the
            // book is already open.
            if (instance == null || instance.button == null) return false;
            instance.Open();
            return true;
        }
        internal static ScrollRect TestScroll()
        {
            return instance == null || instance.book == null ? null
                : instance.book.GetComponentInChildren<ScrollRect>();
        }

        // One section per world that has fauna: a header with counts, a
        // grid of species cards and the moments caught there.
        private void Open()
        {
            // Only one book at a time. The Close button clears this field, so the next opening
            // rebuilds the book from the current records.
            if (book != null) return;
            // The content sizer lets the list grow to its preferred height so it scrolls. It is
            // always the first element, so a count of one later means no world added a section.
            List<DialogGUIBase> pages = new List<DialogGUIBase> {
                new DialogGUIContentSizer(ContentSizeFitter.FitMode.Unconstrained, ContentSizeFitter.FitMode.PreferredSize, true) };
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                List<SpeciesDef> sp = FaunaWorld.SpeciesOn(b);
                if (sp.Count == 0) continue;
                // Example: A only met, B photographed with the camera, C never seen gives "3
                // species, 2 met, 1 photographed", because the photograph also recorded a met
                // biome.
                int known = sp.Count(s => Entries.TryGetValue(s.Name, out BestiaryEntry e) && (e.Camera || e.InPerson));
                int met = sp.Count(s => Entries.TryGetValue(s.Name, out BestiaryEntry e) && e.Met.Count > 0);
                pages.Add(new DialogGUILabel("<size=18><b>" + b.displayName.LocalizeRemoveGender() + "</b></size>   "
                    + sp.Count + " species, " + met + " met, " + known + " photographed", true));
                // Five fixed columns of 160 by 250 cells with 8 pixels between them.
                pages.Add(new DialogGUIGridLayout(new RectOffset(0, 0, 4, 12), new Vector2(160, 250), new Vector2(8, 8),
                    GridLayoutGroup.Corner.UpperLeft, GridLayoutGroup.Axis.Horizontal, TextAnchor.UpperLeft,
                    GridLayoutGroup.Constraint.FixedColumnCount, 5, sp.Select(s => Card(s, b)).ToArray()));
                // Takes indices 1 through MomentTitle.Length - 1, skips index 0 and any moment
                // worth no science, and shows caught ones green and the rest grey.
                string[] seen = Enumerable.Range(1, Photo.MomentTitle.Length - 1)
                    .Where(m => Photo.MomentScience[m] > 0)
                    .Select(m => (Moments.Contains(b.bodyName + ":" + ((Moment) m).ToString()) ? "<color=#8fe08f>[ "
                        : "<color=#666666>[ ") + Photo.MomentTitle[m] + " ]</color>").ToArray();
                pages.Add(new DialogGUILabel("Moments: " + string.Join("   ", seen), true));
            }
            // No world had species, so the book shows only this line.
            if (pages.Count == 1) pages.Add(new DialogGUILabel("No world has fauna installed.", true));
            book = PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new MultiOptionDialog("kfBestiary", "", "Bestiary", HighLogic.UISkin, new Rect(0.5f, 0.5f, 880, 660),
                    new DialogGUIScrollList(new Vector2(860, 580), false, true, new DialogGUIVerticalLayout(10, 100, 4, new RectOffset(6, 24, 6, 6), TextAnchor.UpperLeft, pages.ToArray())),
                    new DialogGUIButton("Close", () => book = null, 120, 30, true)),
                false, HighLogic.UISkin, false, "");
            // An opaque backing behind the dialog's content.
            GameObject shield = new GameObject("kfOpaque", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            shield.GetComponent<LayoutElement>().ignoreLayout = true;   // kept out of the dialog's layout
            RectTransform rt = (RectTransform) shield.transform;
            rt.SetParent(book.transform, false);
            // As the first child it is drawn behind the dialog's other content.
            rt.SetAsFirstSibling();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(5, 5);
            rt.offsetMax = new Vector2(-5, -5);
            Image backing = shield.GetComponent<Image>();
            backing.color = new Color(0.12f, 0.13f, 0.14f, 1f);
            backing.raycastTarget = false;      // clicks pass through to the content
        }

        private static DialogGUIBase Card(SpeciesDef s, CelestialBody b)
        {
            Entries.TryGetValue(s.Name, out BestiaryEntry e);
            bool known = e != null && (e.Camera || e.InPerson), met = e != null && e.Met.Count > 0;
            Vector2 shot = new Vector2(160, 110);
            // A species neither met nor photographed shows only a question mark and the world's
            // name.
            if (!known && !met)
                return new DialogGUIVerticalLayout(160, 250, 2, new RectOffset(), TextAnchor.UpperCenter,
                    new DialogGUILabel("<size=64><color=#777777>?</color></size>", 160, shot.y),
                    new DialogGUILabel("<color=#999999>(" + b.displayName.LocalizeRemoveGender() + ")</color>", 160, 0));
            // Here e is never null, because met or known needs a stored entry.
            string where = "Met: " + string.Join(", ", e.Met);
            string text;
            if (!known)
            {
                // Met but not photographed: only where it was met.
                text = "<color=#aaaaaa><b>Unknown</b>\n" + where + "\nNot photographed yet.</color>";
            }
            else
            {
                Func<bool, string, string> tick = (on, what) => "<color=" + (on ? "#8fe08f" : "#666666") + ">" + what + "</color>";
                text = "<b>" + s.Title + "</b>\n" + tick(e.Camera, "camera") + "   " + tick(e.InPerson, "in person") + "\n" + where;
                // A negative value means there is no R&D instance, so the science line is left
                // out.
                double sci = Earned(s, b);
                // With "0.#", for example, 12.35 shows as "12.4" and 8 shows as "8".
                if (sci >= 0) text += "\nScience: " + sci.ToString("0.#");
                if (!string.IsNullOrEmpty(e.Note)) text += "\n<size=11><i>" + e.Note + "</i></size>";
            }
            // The picture above the text; a silhouette until photographed.
            return new DialogGUIVerticalLayout(160, 250, 2, new RectOffset(), TextAnchor.UpperLeft,
                new DialogGUIImage(shot, Vector2.zero, Color.white, Picture(s, !known)),
                new DialogGUILabel("<size=12>" + text + "</size>", 160, shot.y + 26));
        }

        // The science earned on this world for both halves of this species'
        // photographs, scaled by the career multiplier; negative without R&D.
        private static double Earned(SpeciesDef s, CelestialBody b)
        {
            // The -1 tells Card to hide the science line.
            if (ResearchAndDevelopment.Instance == null) return -1;
            double sum = 0;
            // Each subject ID is "kfWildlifePhoto@" + body name + "SrfLanded" + species name +
            // half. A subject that is not found adds 0.
            foreach (string half in new[] { "Camera", "InPerson" })
                sum += ResearchAndDevelopment.GetSubjectByID(ModuleFaunaCamera.ExperimentId + "@" + b.name
                    + ExperimentSituations.SrfLanded.ToString() + s.Name + half)?.science ?? 0;
            // Example: 6 from the camera and 4 in person at a multiplier of 1.5 gives 15.
            return sum * HighLogic.CurrentGame.Parameters.Career.ScienceGainMultiplier;
        }

        // The card picture or its silhouette, drawn once and cached.
        private static Texture2D Picture(SpeciesDef s, bool silhouette)
        {
            // The first request draws both textures at 320 by 220 and stores them, whatever the
            // silhouette flag asks for.
            if (!pictures.ContainsKey(s.Name))
            {
                FaunaWorld.CardPicture(s, 320, 220, out Texture2D full, out Texture2D sil);
                pictures[s.Name] = full;
                silhouettes[s.Name] = sil;
            }
            // Both caches were filled together, so either lookup finds its key.
            return silhouette ? silhouettes[s.Name] : pictures[s.Name];
        }
    }
}
