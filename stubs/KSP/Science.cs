// Stand-in for the game's science API (ScienceExperiment, ScienceSubject, ScienceData,
// ResearchAndDevelopment, transmitters, science containers), written for this project from what
// src/ calls; not the game's code. Science is computed from the data and credited to a stand-in R&D.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public enum ExperimentSituations { SrfLanded = 1, SrfSplashed = 2, FlyingLow = 4, FlyingHigh = 8, InSpaceLow = 16, InSpaceHigh = 32 }

public class ScienceExperiment
{
    public string id = "", experimentTitle = "";
    public float baseValue = 1f, scienceCap = 1f, dataScale = 1f;

    public ScienceExperiment(ConfigNode n)
    {
        id = n.GetValue("id") ?? "";
        experimentTitle = n.GetValue("title") ?? id;
        float.TryParse(n.GetValue("baseValue"), NumberStyles.Float, CultureInfo.InvariantCulture, out baseValue);
        float.TryParse(n.GetValue("scienceCap"), NumberStyles.Float, CultureInfo.InvariantCulture, out scienceCap);
        if (!float.TryParse(n.GetValue("dataScale"), NumberStyles.Float, CultureInfo.InvariantCulture, out dataScale) || dataScale <= 0) dataScale = 1f;
    }
}

public class ScienceSubject
{
    public string id = "", title = "";
    public float subjectValue = 1f, scienceCap = 1f, science, dataScale = 1f;
}

public class ScienceData
{
    public float dataAmount, baseTransmitValue, transmitBonus;
    public string subjectID = "", title = "";
    public bool triggered;
    public uint container;

    public ScienceData(float amount, float xmitValue, float xmitBonus, string id, string title, bool triggered, uint container)
    {
        dataAmount = amount; baseTransmitValue = xmitValue; transmitBonus = xmitBonus;
        subjectID = id; this.title = title; this.triggered = triggered; this.container = container;
    }

    public ScienceData(ConfigNode n)
    {
        float.TryParse(n.GetValue("data"), NumberStyles.Float, CultureInfo.InvariantCulture, out dataAmount);
        float.TryParse(n.GetValue("xmit"), NumberStyles.Float, CultureInfo.InvariantCulture, out baseTransmitValue);
        float.TryParse(n.GetValue("xmitBonus"), NumberStyles.Float, CultureInfo.InvariantCulture, out transmitBonus);
        subjectID = n.GetValue("subjectID") ?? "";
        title = n.GetValue("title") ?? "";
        uint.TryParse(n.GetValue("container"), out container);
    }

    public void Save(ConfigNode n)
    {
        n.AddValue("subjectID", subjectID);
        n.AddValue("data", dataAmount);
        n.AddValue("xmit", baseTransmitValue);
        n.AddValue("xmitBonus", transmitBonus);
        n.AddValue("title", title);
        n.AddValue("container", container);
    }
}

public interface IScienceDataContainer
{
    ScienceData[] GetData();
    int GetScienceCount();
    bool IsRerunnable();
    void ReturnData(ScienceData data);
    void DumpData(ScienceData data);
    void ReviewData();
    void ReviewDataItem(ScienceData data);
}

public interface IScienceDataTransmitter
{
    bool CanTransmit();
    void TransmitData(List<ScienceData> data);
}

/// <summary>An antenna: what it is sent reaches R&amp;D at the data's transmit value.</summary>
public class ModuleDataTransmitter : PartModule, IScienceDataTransmitter
{
    /// <summary>
    /// This stub always returns true, while the game's antenna can transmit only when the vessel
    /// has a connection home.
    /// </summary>
    public bool CanTransmit() => true;
    /// <summary>
    /// Each item is credited to R&amp;D at once here, while the game's antenna sends data over time
    /// and uses electric charge while doing so.
    /// </summary>
    public void TransmitData(List<ScienceData> data)
    {
        foreach (ScienceData d in data)
        {
            ScienceSubject s = ResearchAndDevelopment.GetSubjectByID(d.subjectID);
            if (s != null && ResearchAndDevelopment.Instance != null)
                ResearchAndDevelopment.Instance.SubmitScienceData(d.dataAmount, s, d.baseTransmitValue, null, false);
        }
    }
}

/// <summary>A container (a kerbal's pockets): it takes the data out of other containers.</summary>
public class ModuleScienceContainer : PartModule
{
    public readonly List<ScienceData> stored = new List<ScienceData>();
    public ScienceData[] GetData() => stored.ToArray();
    public bool StoreData(List<IScienceDataContainer> from, bool reviewNow, bool dumpRepeats, bool allowDuplicates)
    {
        bool any = false;
        foreach (IScienceDataContainer c in from)
            foreach (ScienceData d in c.GetData())
            {
                stored.Add(d);
                c.DumpData(d);
                any = true;
            }
        return any;
    }
}

public class ResearchAndDevelopment : MonoBehaviour
{
    public static ResearchAndDevelopment Instance { get; set; }
    public float Science;
    static readonly Dictionary<string, ScienceSubject> subjects = new Dictionary<string, ScienceSubject>();

    public static ScienceExperiment GetExperiment(string id)
    {
        ConfigNode n = GameDatabase.Instance.GetConfigNodes("EXPERIMENT_DEFINITION").FirstOrDefault(e => e.GetValue("id") == id);
        return n != null ? new ScienceExperiment(n) : null;
    }

    public static ScienceSubject GetExperimentSubject(ScienceExperiment exp, ExperimentSituations sit, CelestialBody body, string biome, string biomeDisplay)
    {
        string id = exp.id + "@" + body.name + sit + biome;
        if (!subjects.TryGetValue(id, out ScienceSubject s))
            subjects[id] = s = new ScienceSubject
            {
                id = id, title = exp.experimentTitle + " " + biomeDisplay,
                subjectValue = exp.baseValue, scienceCap = exp.scienceCap, dataScale = exp.dataScale,
            };
        return s;
    }

    public static ScienceSubject GetSubjectByID(string id) => subjects.TryGetValue(id ?? "", out ScienceSubject s) ? s : null;

    /// <summary>What the data is worth now: its share of the subject's value, within what is left under the cap.</summary>
    public static float GetScienceValue(float dataAmount, ScienceSubject s, float xmitScalar = 1f)
    {
        float raw = dataAmount / Math.Max(s.dataScale, 1e-6f) * s.subjectValue * xmitScalar;
        return Mathf.Max(0f, Mathf.Min(raw, s.scienceCap - s.science));
    }

    public float SubmitScienceData(float dataAmount, ScienceSubject s, float xmitScalar, ProtoVessel source, bool reverseEngineered)
    {
        float gain = GetScienceValue(dataAmount, s, xmitScalar);
        s.science += gain;
        float credited = gain * (HighLogic.CurrentGame != null ? HighLogic.CurrentGame.Parameters.Career.ScienceGainMultiplier : 1f);
        Science += credited;
        return credited;
    }

    /// <summary>Host side: forgets every subject (a new game).</summary>
    public static void ResetSubjects() => subjects.Clear();
}

public class ProtoVessel { }

public static class ScienceUtil
{
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon) => body.BiomeAt(lat, lon);
    /// <summary>
    /// This stub returns the biome tag unchanged, while the game looks up the biome's localized
    /// display name.
    /// </summary>
    public static string GetBiomedisplayName(CelestialBody body, string biome) => biome;
    /// <summary>
    /// This stub takes the first transmitting module it finds, while the game compares the vessel's
    /// transmitters to pick one.
    /// </summary>
    public static IScienceDataTransmitter GetBestTransmitter(Vessel v) => v?.FindPartModuleImplementing<IScienceDataTransmitter>();
}
