/*
 * In any editor, when photography is off, adds an exclude filter that drops the camera parts from
 * the part list and then redraws the list.
 */
using KSP.UI.Screens;
using UnityEngine;

namespace KerbinFauna
{
    // With wildlife photography off in the settings, the editor's part list leaves out the
    // camera parts.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class PhotographyFilter : MonoBehaviour
    {
        void Start()
        {
            if (FaunaParams.Photography() || EditorPartList.Instance == null) return;
            EditorPartList.Instance.ExcludeFilters.AddFilter(new EditorPartListFilter<AvailablePart>(
                "kfPhotography",
                p => p.name != "kfDigitalCamera" &&
                    p.partPrefab?.FindModuleImplementing<ModuleFaunaCamera>() == null, ""));
            EditorPartList.Instance.Refresh();
        }
    }
}
