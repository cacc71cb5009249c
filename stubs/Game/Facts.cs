// Stand-in for the game's facts: presets with their duplicate rules, evidence, the fact list, and
// EvidenceCreator.CreateFact, which walks the whole list for a duplicate before it adds a fact.
using System.Runtime.CompilerServices;
using UnityEngine;
using IL = Il2CppSystem.Collections.Generic;

public class FactPreset : Il2CppSystem.Object
{
    public string presetName;
    public bool allowDuplicates, allowReverseDuplicates;
    /// <summary>A preset whose facts come with a second one, from the other side.</summary>
    internal string relatedPreset;
}

public class Evidence : Il2CppSystem.Object
{
    internal string name;
}

public class Fact : Il2CppSystem.Object
{
    private sealed class Fields
    {
        public FactPreset preset;
        public IL.List<Evidence> fromEvidence, toEvidence;
    }
    private readonly Fields f;

    internal Fact(FactPreset preset, Evidence from, Evidence to)
    {
        f = new Fields { preset = preset, fromEvidence = new IL.List<Evidence>(), toEvidence = new IL.List<Evidence>() };
        f.fromEvidence.Add(from);
        f.toEvidence.Add(to);
    }

    /// <summary>Another wrapper of the same fact, seeing the same fields.</summary>
    public Fact(System.IntPtr pointer) : base(pointer) => f = ((Fact)Primary).f;

    public FactPreset preset => f.preset;
    public IL.List<Evidence> fromEvidence => f.fromEvidence;
    public IL.List<Evidence> toEvidence => f.toEvidence;
}

public class GameplayController : MonoBehaviour
{
    public static GameplayController Instance;
    public IL.List<Fact> factList = new();
    public GameplayController() => Instance = this;
}

public class Toolbox : MonoBehaviour
{
    public static Toolbox Instance;
    public IL.Dictionary<string, FactPreset> factPresetDictionary = new();

    public Toolbox()
    {
        Instance = this;
        // Every duplicate rule: none allowed, the same way only, the reverse only, both.
        Preset("LivesAt", false, false);
        Preset("Neighbour", false, false);
        Preset("Met", false, false);
        Preset("Noted", false, false);
        Preset("WorksAt", false, true, "Employs");
        Preset("Employs", true, false);
        Preset("Knows", true, false);
        Preset("Saw", true, true);
    }

    private void Preset(string name, bool duplicates, bool reverse, string related = null) =>
        factPresetDictionary[name.ToLower()] = new FactPreset
        { presetName = name, allowDuplicates = duplicates, allowReverseDuplicates = reverse, relatedPreset = related };
}

public class EvidenceCreator : MonoBehaviour
{
    public static EvidenceCreator Instance;
    public EvidenceCreator() => Instance = this;

    /// <summary>
    /// A new fact between two pieces of evidence, unless the list holds one with the same preset and
    /// evidence (where the preset forbids duplicates) or with them swapped (where it forbids reverse
    /// duplicates). Returns null when refused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fact CreateFact(string presetName, Evidence fromEvidenceSingular, Evidence toEvidenceSingular)
    {
        if (!Toolbox.Instance.factPresetDictionary.TryGetValue(presetName.ToLower(), out var preset))
        {
            Debug.LogWarning("No fact preset " + presetName);
            return null;
        }
        if (!preset.allowDuplicates || !preset.allowReverseDuplicates)
        {
            var list = GameplayController.Instance.factList;
            for (int i = 0; i < list.Count; i++)
            {
                var f = list[i];
                if (!preset.Equals(f.preset)) continue;
                Evidence a = f.fromEvidence[0], b = f.toEvidence[0];
                if (!preset.allowDuplicates && Same(a, fromEvidenceSingular) && Same(b, toEvidenceSingular)) return null;
                if (!preset.allowReverseDuplicates && Same(a, toEvidenceSingular) && Same(b, fromEvidenceSingular)) return null;
            }
        }
        var fact = new Fact(preset, fromEvidenceSingular, toEvidenceSingular);
        GameplayController.Instance.factList.Add(fact);
        if (preset.relatedPreset != null) CreateFact(preset.relatedPreset, toEvidenceSingular, fromEvidenceSingular);
        return fact;
    }

    private static bool Same(Evidence a, Evidence b) => a != null && b != null && a.Pointer == b.Pointer;
}

public class CasePanelController : MonoBehaviour
{
    public static CasePanelController Instance;
    internal Fact customFact;
    public CasePanelController() => Instance = this;

    /// <summary>The player gives up the custom fact they made: it comes off the fact list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCancelCustomFact()
    {
        if (customFact == null) { Debug.Log("No custom fact to cancel"); return; }
        GameplayController.Instance.factList.Remove(customFact);
        Debug.Log("Custom fact cancelled");
        customFact = null;
    }
}
