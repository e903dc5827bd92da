/*
 * Plain serializable data classes describe a saved queue store: each preset has an ordered list of
 * pickup entries with a count and loop flag, defaults link a survivor to a preset and profile, and
 * Version starts at 1. Lists are initialized so a new object has empty lists.
 */
using System; using System.Collections.Generic;
namespace RiskHub { [Serializable] public sealed class QueueEntryData { public string Pickup; public int Count; public bool Loop; } [Serializable] public sealed class QueuePresetData { public string Id; public string Name; public string Profile; public List<QueueEntryData> Entries=new List<QueueEntryData>(); } [Serializable] public sealed class QueueDefaultData { public string Survivor; public string Preset; public string Profile; } [Serializable] public sealed class QueueStoreData { public int Version=1; public string Owner; public bool LegacyImported; public List<QueuePresetData> Presets=new List<QueuePresetData>(); public List<QueueDefaultData> Defaults=new List<QueueDefaultData>(); }
/// <summary>
/// Older shape: entries have no loop flag, repetition is stored per document as a list of tier
/// strings, and presets carry no profile.
/// </summary>
[Serializable] internal sealed class LegacyEntry{public string Pickup;public int Count;} [Serializable] internal sealed class LegacyDocument{public List<LegacyEntry> Queue=new List<LegacyEntry>();public List<string> RepeatedTiers=new List<string>();} [Serializable] internal sealed class LegacyPreset{public string Id;public string Name;public LegacyDocument Document;} [Serializable] internal sealed class LegacyStore{public List<LegacyPreset> Presets=new List<LegacyPreset>();} }
