/*
 * Decodes the stock artifact-portal codes once per session and draws them. Prepare is a coroutine
 * that finds the portal-dialer prefab among the Addressables keys and reads the dialer's unlock
 * actions into a map from SHA-256 hash to artifact. It then takes the digit values from the first
 * button and sorts the nine buttons into three rows of three. A background task tries every
 * nine-digit combination until each target hash is matched. Get and Draw read the resulting codes
 * dictionary, while Ready only marks that Prepare has finished, whether or not any codes were
 * found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RiskHub;

/// Artifact-code grille. Decoding needs the stock portal dialer's props, which
/// only live in the addressable prefabs — loaded once per session.
public static class ArtifactCodes
{
  /// <summary>
  /// Maps each artifact to its nine digit values in display order, filled only at the end of
  /// Prepare.
  /// </summary>
  private static readonly Dictionary<ArtifactDef, byte[]> codes = new();
  /// <summary>
  /// Maps a digit value to its compound's name, which Draw passes to the cell symbol as its shape.
  /// </summary>
  private static readonly Dictionary<byte, string> shapes = new();
  private static bool started;
  /// <summary>
  /// Set on every exit path of Prepare, including failures, so it means the attempt is over, not
  /// that codes exist.
  /// </summary>
  public static bool Ready;
  /// <summary>
  /// Button indices sorted into display order: entries 0 to 2 are the row farthest along the grid's
  /// forward axis, left to right.
  /// </summary>
  private static int[] order;

  /// <summary>
  /// Returns null for a null or destroyed artifact and for any artifact with no decoded code.
  /// </summary>
  public static byte[] Get(ArtifactDef artifact)
    => artifact && codes.TryGetValue(artifact, out var code) ? code : null;

  public static IEnumerator Prepare()
  {
    // A second call returns at once, without touching Ready.
    if (started) yield break;
    started = true;
    string key = null;
    // Takes the first string key ending in the dialer prefab's path, leaving both loops as soon as
    // it is found.
    foreach (var locator in Addressables.ResourceLocators)
    {
      foreach (object lk in locator.Keys)
        if (lk is string s && s.EndsWith("/PortalDialerEvent.prefab", StringComparison.OrdinalIgnoreCase))
        { key = s; break; }
      if (key != null) break;
    }
    if (key == null) { Debug.Log("RiskHub: no native portal-dialer asset key found."); Ready = true; yield break; }
    var load = Addressables.LoadAssetAsync<GameObject>(key);
    yield return load;
    var prefab = load.Result;
    var portal = prefab ? prefab.GetComponentInChildren<PortalDialerController>(true) : null;
    if (!portal) { Ready = true; yield break; }
    // Targets: the dialer's unlock actions, keyed by hash.
    var targets = new Dictionary<Sha256Hash, ArtifactDef>();
    // Walks each action's serialized event down to its persistent calls, one member at a time
    // through Plugin.Get.
    foreach (object action in (System.Collections.IEnumerable)Plugin.Get(portal, "actions"))
    {
      var asset = Plugin.Get(action, "hashAsset") as Sha256HashAsset;
      var evt = Plugin.Get(action, "action");
      var permanent = Plugin.Get(evt, "m_PersistentCalls");
      var calls = Plugin.Get(permanent, "m_Calls") as System.Collections.IEnumerable;
      if (!asset || calls == null) continue;
      foreach (object call in calls)
      {
        var arguments = Plugin.Get(call, "m_Arguments");
        // Only calls whose object argument is an artifact become targets, and a later call with
        // the same hash overwrites an earlier one.
        if (Plugin.Get(arguments, "m_ObjectArgument") is ArtifactDef artifact && artifact)
          targets[asset.value] = artifact;
      }
    }
    var buttons = portal.buttons;
    // The grille and the display layout both assume exactly nine buttons.
    if (buttons == null || buttons.Length != 9 || targets.Count == 0)
    { Debug.Log("RiskHub: portal code bindings unavailable: " + targets.Count); Ready = true; yield break; }
    // Digits: the distinct compound shapes of the first button, without the empty one.
    var digits = new List<byte>();
    foreach (var compound in buttons[0].digitDefs)
    {
      // Only the first button's digit list is read; null entries and names containing "Empty" are
      // skipped, and duplicate values are kept once.
      if (!compound || compound.name.IndexOf("Empty", StringComparison.OrdinalIgnoreCase) >= 0) continue;
      byte digit = (byte)compound.value;
      if (digits.Contains(digit)) continue;
      digits.Add(digit); shapes[digit] = compound.name;
      Debug.Log("RiskHub compound " + digit + " " + compound.name);
    }
    // Display order: the nine buttons as three rows of three. The grid's
    // forward axis is the shortest neighbour step that points most along the
    // direction from the console to the grid's centre.
    order = new int[9];
    for (int i = 0; i < 9; i++) order[i] = i;
    Vector3 center = Vector3.zero;
    foreach (var slot in buttons) center += slot.transform.position;
    center /= 9;
    var toward = Vector3.ProjectOnPlane(center - portal.transform.position, Vector3.up).normalized;
    var forward = Vector3.forward;
    float shortest = float.MaxValue;
    foreach (var a in buttons)
      foreach (var b in buttons)
      {
        float d = (a.transform.position - b.transform.position).sqrMagnitude;
        // The 0.1 lower bound leaves out pairs of a button with itself, so shortest ends up as the
        // squared spacing of the closest neighbours.
        if (d > 0.1f && d < shortest) shortest = d;
      }
    // Starts below any dot product of unit vectors, which range from -1 to 1, so the first
    // neighbour pair always wins; if no pair qualifies, forward stays world forward.
    float best = -2;
    foreach (var a in buttons)
      foreach (var b in buttons)
      {
        var delta = b.transform.position - a.transform.position;
        // Keeps only direct neighbours, whose squared distance is within 0.2 of the shortest one.
        if (Mathf.Abs(delta.sqrMagnitude - shortest) > 0.2f) continue;
        delta = Vector3.ProjectOnPlane(delta, Vector3.up).normalized;
        float score = Vector3.Dot(delta, toward);
        if (score > best) { best = score; forward = delta; }
      }
    var right = Vector3.Cross(Vector3.up, forward);
    Array.Sort(order, (p, q) =>
    {
      var op = buttons[p].transform.position - center;
      var oq = buttons[q].transform.position - center;
      // Rounding to tenths puts buttons whose depth differs by less than about 0.05 into the same
      // row. For example, 1.02 and 0.98 both round to 10. A positive result sorts q first, so the
      // farther row leads, and ties sort left to right along the right axis.
      int front = Mathf.RoundToInt(Vector3.Dot(oq, forward) * 10) - Mathf.RoundToInt(Vector3.Dot(op, forward) * 10);
      return front != 0 ? front : Vector3.Dot(op, right).CompareTo(Vector3.Dot(oq, right));
    });
    Debug.Log("RiskHub portal console " + portal.name + " " + portal.transform.position
      + " gridForward=" + forward + " parent=" + buttons[0].transform.parent.name
      + " rotation=" + buttons[0].transform.parent.rotation.eulerAngles);
    for (int i = 0; i < 9; i++)
      Debug.Log("RiskHub portal button " + i + " " + prefab.transform.InverseTransformPoint(buttons[i].transform.position));
    // The hash search runs off-thread.
    var hashTargets = new HashSet<Sha256Hash>(targets.Keys);
    var alphabet = digits.ToArray();
    var displayOrder = (int[])order.Clone();
    var decode = Task.Factory.StartNew(() => Decode(hashTargets, alphabet, displayOrder));
    while (!decode.IsCompleted) yield return null;
    if (decode.IsFaulted)
    { Debug.LogWarning("RiskHub: native artifact code decoding failed: " + decode.Exception); Ready = true; yield break; }
    // Maps each matched hash back to its artifact through the targets dictionary.
    foreach (var match in decode.Result) codes[targets[match.Key]] = match.Value;
    Debug.Log("RiskHub: native artefact codes decoded " + codes.Count + "/" + targets.Count);
    Ready = true;
  }

  /// <summary>
  /// Brute force over all digits.Length to the ninth power combinations, hashing nine raw digit
  /// bytes in button order. An index is written in base digits.Length with slot 0 as the lowest
  /// place. With four digits, i = 5 gives slot 0 = digits[1], slot 1 = digits[1], and digits[0]
  /// everywhere else. An empty alphabet gives total 0 and an empty result.
  /// </summary>
  private static Dictionary<Sha256Hash, byte[]> Decode(HashSet<Sha256Hash> targets, byte[] digits, int[] displayOrder)
  {
    var found = new Dictionary<Sha256Hash, byte[]>();
    int total = 1;
    for (int i = 0; i < 9; i++) total *= digits.Length;
    var data = new byte[9];
    using (var hash = System.Security.Cryptography.SHA256.Create())
      for (int i = 0; i < total; i++)
      {
        int n = i;
        for (int slot = 0; slot < 9; slot++)
        {
          data[slot] = digits[n % digits.Length];
          n /= digits.Length;
        }
        var digest = Sha256Hash.FromBytes(hash.ComputeHash(data), 0);
        if (!targets.Contains(digest)) continue;
        var code = new byte[9];
        // The digest covers the bytes in button order, but the stored code is rearranged into
        // display order for Draw.
        for (int slot = 0; slot < 9; slot++) code[slot] = data[displayOrder[slot]];
        found[digest] = code;
        // Stops early once every target hash has a match.
        if (found.Count == targets.Count) break;
      }
    return found;
  }

  /// Unlock requirement, shown when the artifact has no known code.
  private static void DrawUnlock(Transform root, ArtifactDef artifact)
  {
    if (!artifact) return;
    string req = null;
    // Any exception from the achievement lookup is swallowed, leaving req null and showing the
    // generic challenge text.
    try
    {
      var unlock = artifact.unlockableDef;
      var achievement = unlock ? RoR2.AchievementManager.GetAchievementDefFromUnlockable(unlock.cachedName) : null;
      if (achievement != null)
      {
        var name = RoR2.Language.GetString(achievement.nameToken);
        var desc = RoR2.Language.GetString(achievement.descriptionToken);
        req = (string.IsNullOrEmpty(name) ? string.Empty : "<color=#e8c27a>" + name + "</color>\n") + desc;
      }
    }
    catch { }
    // Uses the same element name and position as Draw's code title, so either one fills the same
    // slot.
    HubUI.Text(root, "ArtifactCodeTitle", "FREISCHALTUNG", 898, 440, 470, 32, 23, HubUI.Gold, TMPro.TextAlignmentOptions.TopLeft);
    HubUI.Text(root, "ArtifactUnlock", "Kein Artefakt-Code.\n" + (string.IsNullOrEmpty(req) ? "Wird über eine Herausforderung freigeschaltet." : req),
      900, 482, 470, 200, 21, HubUI.White, TMPro.TextAlignmentOptions.TopLeft);
  }

  public static void Draw(Transform root, ArtifactDef artifact)
  {
    byte[] code = Get(artifact);
    if (code == null)
    {
      // Until Prepare finishes, a missing code may still arrive, so a loading label is shown
      // instead of the unlock text.
      if (!Ready)
        HubUI.Text(root, "CodeLoading", "CODE WIRD GELADEN …", 900, 500, 470, 50, 21, HubUI.Muted, TMPro.TextAlignmentOptions.TopLeft);
      else
        DrawUnlock(root, artifact);
      return;
    }
    HubUI.Text(root, "ArtifactCodeTitle", "ARTEFAKT-CODE", 898, 440, 470, 32, 23, HubUI.Gold, TMPro.TextAlignmentOptions.TopLeft);
    for (int i = 0; i < 9; i++)
    {
      // The cells form a three-column grid with a 64-pixel pitch. For example, i = 5 lands at x =
      // 1028, y = 546.
      float x = 900 + (i % 3) * 64, y = 482 + (i / 3) * 64;
      var image = HubUI.Fill(root, "CodeCell-" + i, x, y, 56, 56, HubUI.Panel);
      HubUI.Border(image.gameObject, HubUI.Edge);
      // An unknown digit value leaves shape null, so the symbol gets an empty shape.
      shapes.TryGetValue(code[i], out var shape);
      var symbol = HubUI.Rect(image.transform, "Compound", 8, 8, 40, 40).gameObject.AddComponent<HubCompoundSymbol>();
      symbol.Shape = shape ?? string.Empty; symbol.color = HubUI.White; symbol.raycastTarget = false;
    }
  }
}
