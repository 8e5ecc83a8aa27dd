/*
 * Shows a popup for one science datum. It looks up the picture and note stored under its subject
 * ID, builds a science line, and offers three buttons that close the dialog. Keep does nothing
 * more, while Transmit and Discard hand the datum back to the camera part.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace KerbinFauna
{
    /// What the buttons of a shot do: the picture is shown with its text and three ways out: keep it, transmit it,
    /// or discard it.
    internal static class PhotoResults
    {
        internal static void Show(ModuleFaunaCamera cam, ScienceData data, float x)
        {
            // A missing entry leaves the picture or note null. The image is then left out and the
            // title stands in for the note.
            ModuleFaunaCamera.Pictures.TryGetValue(data.subjectID, out var shot);
            ModuleFaunaCamera.Notes.TryGetValue(data.subjectID, out var note);

            // The science the picture is worth and where its subject stands, scaled by the game's gains setting;
            // nothing is shown in sandbox.
            var subject = ResearchAndDevelopment.GetSubjectByID(data.subjectID);
            // Without a current game the factor is 1.
            float gains = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.Parameters.Career.ScienceGainMultiplier : 1f;
            // The value shown is for this datum's amount. The subject's banked science and cap are
            // scaled by the same factor.
            string science = subject != null && HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode != Game.Modes.SANDBOX
                ? "Science: " + (ResearchAndDevelopment.GetScienceValue(data.dataAmount, subject) * gains).ToString("0.0", CultureInfo.InvariantCulture)
                    + " (this subject so far: " + (subject.science * gains).ToString("0.0", CultureInfo.InvariantCulture)
                    + " of " + (subject.scienceCap * gains).ToString("0.0", CultureInfo.InvariantCulture) + ")"
                : "";

            var content = new List<DialogGUIBase>();
            if (shot != null)
                content.Add(new DialogGUIImage(
                    new Vector2(480f, 480f * shot.height / shot.width), Vector2.zero, Color.white, shot));
            content.Add(new DialogGUILabel((note ?? data.title) + "\n" + science, true, true));
            content.Add(new DialogGUIHorizontalLayout(
                new DialogGUIButton("Keep", () => { }, true),
                new DialogGUIButton("Transmit", () => cam.Transmit(data), true),
                new DialogGUIButton("Discard", () => cam.DumpData(data), true)));

            // The dialog name includes the subject ID, and x is the horizontal position given to
            // the dialog's rect.
            PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new MultiOptionDialog("kfPhotoResult " + data.subjectID, "", data.title,
                    HighLogic.UISkin, new Rect(x, 0.5f, 500f, 100f), content.ToArray()),
                false, HighLogic.UISkin, false);
        }
    }
}
