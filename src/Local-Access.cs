/*
 * Keeps a per-profile switch that makes the Zero, Synth and Huntress Unbound skill, skin and
 * survivor unlocks count as owned for local players. It also runs one-time relock passes and
 * drives a hub launch platform that votes ready and fades the screen. HubLocalUnlocks holds two
 * shared static fields. One is a lazily filled cache of matching unlockables, which the
 * HasUnlockable postfix and the unlock-sending prefix both read. The other is the physical
 * button's transform, which is set by BuildButton and used for aiming and effects.
 * HubLaunchPlatform sits beside Plugin, mirrors the player's platform position into ready votes
 * and blacks out the screen while a run launches.
 */
using BepInEx.Configuration; using HarmonyLib; using RoR2; using RoR2.UI; using RoR2.Stats; using RoR2.Skills; using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using TMPro; using UnityEngine; using UnityEngine.Events; using UnityEngine.Networking; using UnityEngine.UI; using RiskHub;
namespace RiskHub {
[HarmonyPatch] public static class HubLocalUnlocks {
 /// <summary>
 /// skills is refilled only while it is empty, so a scan that finds no matching variants is
 /// repeated on every Skills() call. button stays null until BuildButton runs.
 /// </summary>
 static readonly HashSet<UnlockableDef> skills=new HashSet<UnlockableDef>(); static Transform button;
 /// <summary>
 /// The key includes the profile file name, so each profile gets its own flag, defaulting to false.
 /// </summary>
 public static ConfigEntry<bool> Setting(UserProfile profile) { return Plugin.Instance.Config.Bind("Local mod access", profile.fileName+ ".Enabled",false,"Local availability of Zero, Synth and Huntress Unbound variants; no achievements are granted. Enabled by the hidden button."); }
 static void FixHookUnlock(UserProfile profile) { var stamp=Plugin.Instance.Config.Bind("Local mod access",profile.fileName+ ".FixHook0529",false,"Internal: one-time revoke of the falsely granted Jaegerhaken unlock.");
  // The stamp is set even when nothing was revoked, so this pass runs at most once per profile.
  if(stamp.Value) return; var unlock=UnlockableCatalog.GetUnlockableDef("Skills.Zero.Jaegerhaken"); if(unlock&&profile.HasUnlockable(unlock)) profile.RevokeUnlockable(unlock); if(profile.HasAchievement("ToXZeroWegbereiter")) profile.RevokeAchievement("ToXZeroWegbereiter"); stamp.Value=true; Plugin.Instance.Config.Save(); profile.RequestEventualSave(); }
 static void ResetSynth(UserProfile profile) { var stamp=Plugin.Instance.Config.Bind("Local mod access",profile.fileName+ ".ResetSynth0534",false,"Internal: one-time relock of Synth's skills and skins.");
  // Local access is switched off first; otherwise the HasUnlockable postfix would report every
  // cached Synth unlock as owned, and the check below would revoke by the switch rather than by
  // real ownership.
  if(stamp.Value) return; Setting(profile).Value=false; int revoked=0;
  for(int i=0;i<UnlockableCatalog.unlockableCount;i++) { var unlock=UnlockableCatalog.GetUnlockableDef((UnlockableIndex)i);
   // The match uses cachedName prefixes over the whole catalog, so newly added Synth unlocks are
   // caught without listing them.
   if(!unlock||unlock.cachedName==null) continue; bool synth=unlock.cachedName.StartsWith("Skills.Synth.",StringComparison.Ordinal)||unlock.cachedName.StartsWith("Skins.Synth.",StringComparison.Ordinal);
   if(synth&&profile.HasUnlockable(unlock)) { profile.RevokeUnlockable(unlock); revoked++; } }
  // revoked counts both unlockables and achievements for the log line.
  foreach(AchievementDef achievement in AchievementManager.allAchievementDefs) if(achievement!=null&&achievement.identifier!=null&&achievement.identifier.StartsWith("ToXSynth",StringComparison.Ordinal)&&profile.HasAchievement(achievement.identifier)) { profile.RevokeAchievement(achievement.identifier); revoked++; }
  // The loadout is enforced after revocation so any now-locked modded variant still selected is
  // reset to slot 0.
  stamp.Value=true; Plugin.Instance.Config.Save(); EnforceSavedLoadout(profile); profile.RequestEventualSave(); Debug.Log("[Risk Hub] Synth gesperrt: lokaler Zugriff aus, "+revoked+" Synth-Freischaltungen zurückgenommen."); }
 static void ResetAll(UserProfile profile) { var stamp=Plugin.Instance.Config.Bind("Local mod access",profile.fileName+ ".ResetAll0546",false,"Internal: one-time reset of all ToX mod unlocks.");
  // rewards collects the unlockable names granted by ToX achievements, so reward unlocks whose
  // names lack the prefixes below are still revoked.
  if(stamp.Value) return; Setting(profile).Value=false; int revoked=0; var rewards=new HashSet<string>();
  foreach(AchievementDef achievement in AchievementManager.allAchievementDefs) { if(achievement==null||achievement.identifier==null||!achievement.identifier.StartsWith("ToX",StringComparison.Ordinal)) continue; if(!string.IsNullOrEmpty(achievement.unlockableRewardIdentifier)) rewards.Add(achievement.unlockableRewardIdentifier); if(profile.HasAchievement(achievement.identifier)) { profile.RevokeAchievement(achievement.identifier); revoked++; } }
  string[] modPrefixes={"Skills.Zero.","Skins.Zero.","Characters.Zero","Skills.Synth.","Skins.Synth.","Characters.Synth"};
  // An unlock counts as modded if it is an achievement reward or matches any prefix; for example,
  // "Skins.Synth.X" matches "Skins.Synth.".
  for(int i=0;i<UnlockableCatalog.unlockableCount;i++) { var unlock=UnlockableCatalog.GetUnlockableDef((UnlockableIndex)i); if(!unlock||unlock.cachedName==null) continue; bool modded=rewards.Contains(unlock.cachedName); foreach(var prefix in modPrefixes) if(unlock.cachedName.StartsWith(prefix,StringComparison.Ordinal)) modded=true;
   if(modded&&profile.HasUnlockable(unlock)) { profile.RevokeUnlockable(unlock); revoked++; } }
  stamp.Value=true; Plugin.Instance.Config.Save(); EnforceSavedLoadout(profile);
  // If the preferred survivor is now locked, the preference falls back to Commando, but only when
  // Commando is found.
  var commando=SurvivorCatalog.FindSurvivorDef("Commando"); var preference=profile.GetSurvivorPreference(); if(preference&&!profile.HasSurvivorUnlocked(preference.survivorIndex)&&commando) profile.SetSurvivorPreference(commando);
  profile.RequestEventualSave(); Debug.Log("[Risk Hub] Kompletter Reset: lokaler Zugriff aus, "+revoked+" Mod-Freischaltungen zurückgenommen."); }
 public static void ResetOnce(UserProfile profile) {
  // The three older passes run first, each guarded by its own stamp, and then this Zero-only pass
  // runs under a fourth stamp.
  if(profile==null||!Plugin.Instance)return; FixHookUnlock(profile); ResetAll(profile); ResetSynth(profile); var stamp=Plugin.Instance.Config.Bind("Local mod access",profile.fileName+ ".Reset0532",false,"Internal: one-time reset of the local access button and Zero unlocks.");
  if(stamp.Value)return; Setting(profile).Value=false; int revoked=0;
  foreach(string skill in new[]{"Skills.Zero.Nachtbolzen","Skills.Zero.Pfaehlen","Skills.Zero.Abtauchen","Skills.Zero.Jaegerhaken","Skills.Zero.Salve","Skills.Zero.ApexInstinkt","Skills.Zero.Gleiten","Skins.Zero.Aschenjaeger","Skins.Zero.Mondjaeger","Skins.Zero.Seraph"})
   { var unlock=UnlockableCatalog.GetUnlockableDef(skill); if(unlock&&profile.HasUnlockable(unlock)) { profile.RevokeUnlockable(unlock); revoked++; } }
  foreach(string achievement in new[]{"ToXZeroAusDemSchatten","ToXZeroElitenjaeger","ToXZeroTaktischerRueckzug","ToXZeroWegbereiter","ToXZeroJagdrausch","ToXZeroKeineZweiteChance","ToXZeroLuftjagd","ToXZeroAschenjaeger","ToXZeroMondjaeger","ToXZeroSeraph"})
   if(profile.HasAchievement(achievement)) { profile.RevokeAchievement(achievement); revoked++; }
  stamp.Value=true; Plugin.Instance.Config.Save(); profile.RequestEventualSave(); Debug.Log("[Risk Hub] Reset: lokaler Zugriff aus, "+revoked+" Zero-Freischaltungen zurückgenommen.");
 }
 /// <summary>
 /// Matches by reference against the local users, so profiles of remote players return false.
 /// </summary>
 public static bool IsLocal(UserProfile profile){foreach(LocalUser user in LocalUserManager.readOnlyLocalUsersList)if(ReferenceEquals(user.userProfile,profile))return true;return false;}
 public static bool Enabled(UserProfile profile){return profile!=null&&IsLocal(profile)&&Setting(profile).Value;}
 /// <summary>
 /// Collects every unlockable for variants whose skillName starts with SYNTH_, ZERO_ or HU_. For
 /// each body with a match, it also adds that body's survivor unlockable and every skin unlockable.
 /// </summary>
 public static UnlockableDef[] Skills() {
  if(skills.Count==0&&BodyCatalog.allBodyPrefabs!=null) foreach(GameObject body in BodyCatalog.allBodyPrefabs) {
   // found is set even when the variant has no unlockableDef, so the survivor and skins are still
   // added for that body.
   if(!body)continue; bool found=false; foreach(GenericSkill generic in body.GetComponents<GenericSkill>()) { if(!generic.skillFamily)continue; foreach(SkillFamily.Variant variant in generic.skillFamily.variants) { if(!variant.skillDef)continue; var name=variant.skillDef.skillName; if(name.StartsWith("SYNTH_",StringComparison.Ordinal)||name.StartsWith("ZERO_",StringComparison.Ordinal)||name.StartsWith("HU_",StringComparison.Ordinal)) { found=true; if(variant.unlockableDef)skills.Add(variant.unlockableDef); } } }
   if(found) { var survivor=SurvivorCatalog.FindSurvivorDefFromBody(body); if(survivor&&survivor.unlockableDef)skills.Add(survivor.unlockableDef); var index=BodyCatalog.FindBodyIndex(body); var bodySkins=index!=BodyIndex.None?BodyCatalog.GetBodySkins(index):null; if(bodySkins!=null)foreach(SkinDef skin in bodySkins)if(skin&&skin.unlockableDef)skills.Add(skin.unlockableDef); }
  }
  // Returns a copy, so callers cannot change the shared cache.
  var result=new UnlockableDef[skills.Count];skills.CopyTo(result);return result;
 }
 public static bool EnforceSavedLoadout(UserProfile profile) {
  if(!IsLocal(profile))return false;
  // The work happens on a copy of the saved loadout, which is written back only if something
  // changed.
  Loadout loadout=new Loadout();profile.CopyLoadout(loadout);bool changed=false;
  foreach(GameObject prefab in BodyCatalog.allBodyPrefabs) {
   if(!prefab)continue;
   var locator=prefab.GetComponent<SkillLocator>();if(!locator)continue;
   // This local skills shadows the static cache; the slot index i is used as the loadout skill
   // slot.
   var skills=locator.AllSkills??prefab.GetComponents<GenericSkill>();var body=BodyCatalog.FindBodyIndex(prefab);
   for(int i=0;i<skills.Length;i++) {
    var generic=skills[i];if(!generic||!generic.skillFamily)continue;var variants=generic.skillFamily.variants;uint chosen=loadout.bodyLoadoutManager.GetSkillVariant(body,i);
    // A stored choice outside the family's variant range is left as is.
    if(chosen>=(uint)variants.Length)continue;var variant=variants[chosen];
    // HasUnlockable passes through the Access postfix, so while local access is on, modded
    // variants count as owned and are kept.
    if(!variant.skillDef||!variant.unlockableDef||profile.HasUnlockable(variant.unlockableDef))continue;
    // Only locked ZERO_, SYNTH_ or HU_ variants are touched; locked variants of other survivors
    // stay selected.
    string name=variant.skillDef.skillName;if(!(name.StartsWith("ZERO_")||name.StartsWith("SYNTH_")||name.StartsWith("HU_")))continue;
    loadout.bodyLoadoutManager.SetSkillVariant(body,i,0u);changed=true;
   }
  }
  // Saving only on change keeps the profile from being marked dirty for nothing.
  if(changed) { profile.SetLoadout(loadout); profile.RequestEventualSave(); }
  return changed;
 }
 /// <summary>
 /// Turns the switch on, then resends unlockables so the Advertise prefix sends the extended set.
 /// </summary>
 public static void Activate() { if(!Plugin.Active||Plugin.Instance.User==null||!Plugin.Instance.User.currentNetworkUser)return; var user=Plugin.Instance.User; Setting(user.userProfile).Value=true; Plugin.Instance.Config.Save(); user.currentNetworkUser.SendServerUnlockables(); Plugin.Instance.Message=HubLoc.Tr("Zíro, Synth und Huntress Unbound lokal freigeschaltet."); Celebrate(user); }
 static void Celebrate(LocalUser user) {
  // The effect spawns at the button if it exists, otherwise at the body's core, otherwise at the
  // origin. The last argument false means the effect is not transmitted.
  try { var body=user.cachedBody; Vector3 position=button?button.position:body?body.corePosition:Vector3.zero; var shrine=LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ShrineUseEffect"); if(shrine)EffectManager.SpawnEffect(shrine,new EffectData{origin=position,rotation=Quaternion.identity,scale=1f,color=new Color(0.42f,0.85f,1f)},false); var coin=LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/CoinSlotUseVFX"); if(coin)EffectManager.SpawnEffect(coin,new EffectData{origin=position,rotation=Quaternion.identity,scale=1f},false);
   // The level-up burst is scaled to the body radius and attached to the body's network object.
   if(body) { var burst=LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/LevelUpEffect"); if(burst) { var data=new EffectData{origin=body.footPosition,scale=body.radius}; data.SetNetworkedObjectReference(body.gameObject); EffectManager.SpawnEffect(burst,data,false); } Util.PlaySound("Play_UI_levelUp_player",body.gameObject); }
  } catch(Exception failure) { Debug.LogWarning("[Risk Hub] Knopf-Effekt: "+failure.Message); }
 }
 /// <summary>
 /// The postfix only turns false results into true, and only for enabled local profiles; Skills()
 /// is called to fill the cache before the lookup.
 /// </summary>
 [HarmonyPatch(typeof(UserProfile),nameof(UserProfile.HasUnlockable),new[]{typeof(UnlockableDef)})] [HarmonyPostfix]
 static void Access(UserProfile __instance,UnlockableDef __0,ref bool __result) { if(__result||!Enabled(__instance)||!__0)return;Skills();if(skills.Contains(__0))__result=true; }
 /// <summary>
 /// When enabled on an active client, the prefix sends the union of the stat-sheet unlockables and
 /// the cached mod unlocks through the command method, which it reaches by reflection. It returns
 /// false to skip the original; otherwise the original runs unchanged.
 /// </summary>
 [HarmonyPatch(typeof(NetworkUser),nameof(NetworkUser.SendServerUnlockables))] [HarmonyPrefix]
 static bool Advertise(NetworkUser __instance) { if(!NetworkClient.active||__instance.localUser==null||!Enabled(__instance.localUser.userProfile))return true; var profile=__instance.localUser.userProfile; var values=new HashSet<UnlockableIndex>(); for(int i=0;i<profile.statSheet.GetUnlockableCount();i++)values.Add(profile.statSheet.GetUnlockableIndex(i)); foreach(var skill in Skills())values.Add(skill.index); var ids=new UnlockableIndex[values.Count]; values.CopyTo(ids); AccessTools.Method(typeof(NetworkUser),"CallCmdSendNewUnlockables").Invoke(__instance,new object[]{ids}); return false; }
 public static void BuildButton(Station station) {
  // The cube is placed at a fixed offset on the station root, on the world layer, so the
  // world-mask raycast in Targeted can hit its collider.
  if(station==null)return; var go=GameObject.CreatePrimitive(PrimitiveType.Cube); go.name="RiskHubLocalAccessButton"; go.layer=LayerIndex.world.intVal; button=go.transform; button.SetParent(station.Root,false); button.localPosition=new Vector3(1.25f,1.95f,.174f); button.localScale=new Vector3(.09f,.09f,.035f);
  go.GetComponent<Renderer>().sharedMaterial=station.Root.Find("Nameplate").GetComponent<Renderer>().sharedMaterial;
 }
 /// <summary>
 /// Casts along the scene camera's view, and only while the hub is active and has a camera and a
 /// body.
 /// </summary>
 public static bool Targeted() { var hub=Plugin.Instance; return Plugin.Active&&hub&&hub.Camera&&hub.Body&&Targeted(new Ray(hub.Camera.sceneCam.transform.position,hub.Camera.sceneCam.transform.forward)); }
 /// <summary>
 /// The dot product below -0.05 means the ray must face the button's front. The hit must be the
 /// button itself within 2.5 units; trigger colliders are ignored.
 /// </summary>
 public static bool Targeted(Ray ray) { return button&&Vector3.Dot(ray.direction,button.forward)<-.05f&&Physics.Raycast(ray,out RaycastHit hit,2.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.collider.transform==button; }
 public static Transform Button { get { return button; } }
}
public sealed class HubLaunchPlatform:MonoBehaviour{
 /// <summary>
 /// A launchAt or revealAt of -1 means unset. requested remembers the last ready state this
 /// component toggled toward.
 /// </summary>
 Plugin hub; HubWorld world; float scanAt,nextVoteAt,launchAt=-1f,revealAt=-1f; Canvas fadeCanvas; Image fade; bool? requested;
 public bool Launching{get{return launchAt>=0f;}} public float Blackout{get{return fade?fade.color.a:0f;}} public int ReadyCount{get;private set;} public int PlayerCount{get;private set;}
 void Awake(){hub=GetComponent<Plugin>();}
 /// <summary>
 /// Repeated calls do nothing while a launch is in progress.
 /// </summary>
 public void BeginLaunch(){ if(Launching)return; launchAt=Time.unscaledTime; revealAt=-1f; hub.StartDeparture(); UpdateFade(0f); if(hub.room) hub.room.SetPlatformState(ReadyCount,PlayerCount,true); }
 /// <summary>
 /// When pregameState is 0, StartLaunch is invoked by reflection. The method returns true only
 /// after 1.4 s and a fully black fade, which is reached at 1.3 s.
 /// </summary>
 public bool AllowStartRun(){ if(!Launching)BeginLaunch(); var controller=PreGameController.instance; if(controller&&Convert.ToInt32(Plugin.Get(controller,"pregameState"))==0)AccessTools.Method(typeof(PreGameController),"StartLaunch").Invoke(controller,null); return Time.unscaledTime-launchAt>=1.4f&&Blackout>=.999f; }
 void Update(){
  if(Plugin.Active){
   // A room change resets launch, reveal and vote tracking and clears the fade.
   if(world!=hub.room){world=hub.room;revealAt=launchAt=-1f;requested=null;UpdateFade(0f);}
   if(hub.Departing||Convert.ToInt32(Plugin.Get(PreGameController.instance,"pregameState"))==1)BeginLaunch();
   // The fade starts 0.65 s after launch and takes 0.65 s; for example, at 0.975 s the alpha is
   // 0.5.
   if(Launching) { UpdateFade(Mathf.Clamp01((Time.unscaledTime-launchAt-.65f)/.65f)); world.SetPlatformState(ReadyCount,PlayerCount,true); return; }
   // The scan runs at most every 0.1 s. A player counts as on the platform only when alive,
   // grounded and with feet on the platform.
   if(Time.unscaledTime<scanAt)return; scanAt=Time.unscaledTime+.1f; var body=hub.Body; bool safe=body&&body.healthComponent&&body.healthComponent.alive&&body.characterMotor&&body.characterMotor.isGrounded&&HubWorld.OnPlatform(body.footPosition);
   // When the ready state differs from the wanted one, it is toggled. The same request is not
   // repeated until 0.5 s have passed, unless the wanted state flips.
   if(hub.User!=null&&hub.User.currentNetworkUser) { bool ready=hub.Ready; if(ready==safe)requested=null; else if(!requested.HasValue||requested.Value!=safe||Time.unscaledTime>=nextVoteAt) { hub.ToggleReady(); requested=safe; nextVoteAt=Time.unscaledTime+.5f; } }
   // Only votes with a network user are counted, and choice 0 counts as ready.
   ReadyCount=PlayerCount=0; var votes=PreGameController.instance.GetComponent<VoteController>(); if(votes)for(int i=0;i<votes.GetVoteCount();i++){var vote=votes.GetVote(i);if(!vote.networkUserObject)continue;PlayerCount++;if(vote.voteChoiceIndex==0)ReadyCount++;}
   world.SetPlatformState(ReadyCount,PlayerCount,false);
  } else if(Launching) { if(HubServices.MissionActive&&hub.User!=null&&hub.User.cachedBody&&!HubWorld.InsideRoom(hub.User.cachedBody.footPosition)) { if(revealAt<0f)revealAt=Time.unscaledTime+.25f; UpdateFade(1f-Mathf.Clamp01((Time.unscaledTime-revealAt)/.4f)); if(Time.unscaledTime>=revealAt+.4f){revealAt=launchAt=-1f;world=null;} } else if(!PreGameController.instance&&!HubServices.MissionActive){revealAt=launchAt=-1f;world=null;UpdateFade(0f);} }
 }
 /// <summary>
 /// The canvas is built lazily on the first non-zero alpha. Its sorting order sits near the top so
 /// it covers other overlays, and raycastTarget is off so clicks pass through.
 /// </summary>
 void UpdateFade(float alpha){ if(!fadeCanvas&&alpha<=0f)return; if(!fadeCanvas){ var root=new GameObject("RiskHubDepartureFade",typeof(RectTransform),typeof(Canvas));root.transform.SetParent(transform,false);fadeCanvas=root.GetComponent<Canvas>();fadeCanvas.renderMode=RenderMode.ScreenSpaceOverlay;fadeCanvas.sortingOrder=short.MaxValue-7;var panel=new GameObject("Blackout",typeof(RectTransform),typeof(Image));panel.transform.SetParent(root.transform,false);var rect=panel.GetComponent<RectTransform>();rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=rect.offsetMax=Vector2.zero;fade=panel.GetComponent<Image>();fade.raycastTarget=false; }
  // At zero alpha the canvas is disabled rather than destroyed, so it is reused.
  fade.color=new Color(0f,0f,0f,alpha);fadeCanvas.enabled=alpha>0f;
 }
 /// <summary>
 /// The canvas is a child object, so it is removed together with this component.
 /// </summary>
 void OnDestroy(){ if(fadeCanvas)UnityEngine.Object.Destroy(fadeCanvas.gameObject); }
}
}
