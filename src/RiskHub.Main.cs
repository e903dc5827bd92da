/*
 * Gives a hub or practice area the game services it expects without a real match.
 * HubServices.Begin builds a hidden object holding team, event and artifact managers and a
 * disabled Run. It installs that Run as Run.instance with normal difficulty, fixed seeds and built
 * drop tables. Tick then advances its clock and binds the HUD, and End tears it all down. Harmony
 * patches end the session when the game creates its own Run or managers, and change damage, fall
 * and indicator handling while practice is active. HubCapsules separately moves the camera to a
 * pod rider's eyes during an arrival session.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskHub {
    public sealed class HubCapsules : MonoBehaviour {
        /// <summary>
        /// While false, NativeBody returns null so PodView does nothing; StatsHudReady also reads
        /// it.
        /// </summary>
        public static bool ArrivalSession;
        /// <summary>
        /// Entry read from the first-person plugin's config; it stays null when that plugin or
        /// entry is absent.
        /// </summary>
        static ConfigEntry<bool> fpEntry;
        /// <summary>
        /// Makes the plugin lookup run once, so a plugin registered after the first call is never
        /// seen.
        /// </summary>
        static bool fpLooked;

        /// <summary>
        /// Returns true unless the first-person plugin exposes Camera/FirstPersonEnabled set to
        /// false; a missing plugin or entry counts as wanted.
        /// </summary>
        static bool FirstPersonWanted() {
            if (!fpLooked) {
                fpLooked = true;
                if (Chainloader.PluginInfos.TryGetValue("com.sample.firstperson", out PluginInfo plugin) && plugin.Instance) {
                    plugin.Instance.Config.TryGetEntry<bool>("Camera", "FirstPersonEnabled", out fpEntry);
                }
            }
            return fpEntry == null || fpEntry.Value;
        }

        /// <summary>
        /// Returns the local viewer's body only when every gate passes: arrival session, plugin
        /// present with PodFirstPerson on, a controller with a local viewer, first person wanted,
        /// and a current vehicle that is a survivor pod. Otherwise it returns null.
        /// </summary>
        static CharacterBody NativeBody(CameraRigController controller) {
            if (!ArrivalSession || !Plugin.Instance || !Plugin.Instance.PodFirstPerson.Value || !controller || controller.localUserViewer == null) return null;
            if (!FirstPersonWanted()) return null;
            CharacterBody body = controller.localUserViewer.cachedBody;
            return body && body.currentVehicle && body.currentVehicle.isSurvivorPod ? body : null;
        }

        /// <summary>
        /// After the rig has placed its camera, a body riding the pod moves the view to its eyes;
        /// without PodLook the view faces the pod's forward instead of following look input.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(CameraRigController), "Update")]
        [HarmonyLib.HarmonyPostfix]
        static void PodView(CameraRigController __instance) {
            CharacterBody body = NativeBody(__instance);
            // As a postfix this runs after the rig's own placement, so the position written here
            // wins for the frame.
            if (!body || !__instance.sceneCam) return;
            __instance.sceneCam.transform.position = body.aimOrigin;
            if (!Plugin.Instance.PodLook.Value) __instance.sceneCam.transform.rotation = body.currentVehicle.transform.rotation;
        }
    }


    public static class HubServices {
        /// <summary>
        /// owned is the hidden support object and context its Run; both are null outside
        /// Begin..End.
        /// </summary>
        static GameObject owned;
        static Run context;
        /// <summary>
        /// Objects destroyed in bulk by End; Track ignores null or destroyed objects, and the set
        /// collapses duplicates.
        /// </summary>
        static readonly HashSet<GameObject> practiceObjects = new HashSet<GameObject>();
        /// <summary>
        /// Instance IDs of Runs that carry HubSupportTag, added in Awake and removed in OnDestroy;
        /// MissionActive treats any Run.instance missing from this set as a real match.
        /// </summary>
        static readonly HashSet<int> supportIds = new HashSet<int>();

        public static void Track(GameObject obj) {
            if (obj) practiceObjects.Add(obj);
        }

        /// <summary>
        /// With an active server, networked objects go through NetworkServer.Destroy so clients
        /// despawn them too; the rest use Object.Destroy.
        /// </summary>
        static void ClearPractice() {
            foreach (GameObject obj in practiceObjects) {
                if (!obj) continue;
                if (NetworkServer.active && obj.GetComponent<NetworkIdentity>()) NetworkServer.Destroy(obj);
                else UnityEngine.Object.Destroy(obj);
            }
            practiceObjects.Clear();
        }

        [HarmonyLib.HarmonyPatch(typeof(RoR2.Projectile.ProjectileController), "Start")]
        [HarmonyLib.HarmonyPostfix]
        static void PracticeProjectile(RoR2.Projectile.ProjectileController __instance) {
            // While Plugin.Active, every projectile that starts is tracked for cleanup.
            if (Plugin.Active) Track(__instance.gameObject);
        }

        public static bool MissionActive => Run.instance && !supportIds.Contains(Run.instance.GetInstanceID());

        public static void Begin() {
            // A second call does nothing while a support object exists.
            if (owned) return;
            // owned is assigned before activation so the OnEnable prefixes below recognise these
            // components as the hub's own and do not call End.
            owned = new GameObject("RiskHubCombatServices");
            UnityEngine.Object.DontDestroyOnLoad(owned);
            // Inactive while components are added, so their Awake waits for SetActive(true), by
            // which point HubSupportTag exists for SupportRunAwake to find.
            owned.SetActive(false);
            owned.AddComponent<HubSupportTag>();
            owned.AddComponent<NetworkRuleBook>();
            // Each manager is added only when the game has none, so no second singleton appears.
            if (!TeamManager.instance) owned.AddComponent<TeamManager>();
            if (!GlobalEventManager.instance) {
                GlobalEventManager global = owned.AddComponent<GlobalEventManager>();
                GameObject modePrefab = Plugin.Get(PreGameController.instance, "gameModePrefab") as GameObject;
                GlobalEventManager native = modePrefab ? modePrefab.GetComponentInChildren<GlobalEventManager>(true) : null;
                // Copies public or [SerializeField] instance fields from the game mode prefab's
                // GlobalEventManager. Value types, strings and Unity objects are assigned
                // directly, arrays are shallow-cloned, and other reference types keep their
                // defaults; static and readonly fields are skipped.
                if (native) foreach (System.Reflection.FieldInfo field in typeof(GlobalEventManager).GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) {
                    if (field.IsStatic || field.IsInitOnly || (!field.IsPublic && !Attribute.IsDefined(field, typeof(SerializeField)))) continue;
                    Type type = field.FieldType;
                    object value = field.GetValue(native);
                    if (type.IsValueType || type == typeof(string) || typeof(UnityEngine.Object).IsAssignableFrom(type)) field.SetValue(global, value);
                    else if (type.IsArray && value != null) field.SetValue(global, ((Array)value).Clone());
                }
            }
            if (!RunArtifactManager.instance) owned.AddComponent<RunArtifactManager>();
            // The support Run is added disabled, so it gets no FixedUpdate and Tick advances its
            // clock; the match setup below gives the hub Run.instance, difficulty and seeds.
            Run run = owned.AddComponent<Run>();
            if (run) run.enabled = false;
            owned.SetActive(true);
            context = run;
            if (context) {
                // Slot 0 must exist for Tick to write the HUD into it and for StatsHudReady to see
                // a non-empty list.
                if (context.uiInstances.Count == 0) context.uiInstances.Add(null);
                // Borrows the pregame lobby's rule book component.
                HarmonyLib.AccessTools.Field(typeof(Run), "networkRuleBookComponent").SetValue(context, Plugin.Get(PreGameController.instance, "networkRuleBookComponent"));
                HarmonyLib.AccessTools.Field(typeof(Run), "selectedDifficultyInternal").SetValue(context, (int)DifficultyIndex.Normal);
                // Normal difficulty with both coefficients at 1 keeps enemy scaling neutral.
                context.difficultyCoefficient = context.compensatedDifficultyCoefficient = 1f;
                // Run.instance is set through its property setter by reflection.
                HarmonyLib.AccessTools.Property(typeof(Run), nameof(Run.instance)).SetValue(null, context, null);
                foreach (System.Reflection.FieldInfo field in typeof(Run).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) {
                    // Every Xoroshiro128Plus instance field gets its own generator on the same
                    // seed, so hub randomness repeats between sessions.
                    if (!field.IsStatic && field.FieldType == typeof(Xoroshiro128Plus)) field.SetValue(context, new Xoroshiro128Plus(12345UL));
                }
                RuleBook rules = context.ruleBook;
                // Item and equipment masks come from the borrowed rule book before unlock
                // availability and the drop table are built.
                rules.GenerateItemMask(context.availableItems);
                rules.GenerateEquipmentMask(context.availableEquipment);
                HarmonyLib.AccessTools.Method(typeof(Run), "BuildUnlockAvailability").Invoke(context, null);
                context.BuildDropTable();
            }
        }

        /// <summary>
        /// Each call adds one fixedDeltaTime to the support Run's clock, so it must be called once
        /// per fixed step to keep that clock in step.
        /// </summary>
        public static void Tick() {
            if (context) {
                if (Plugin.Instance && Plugin.Instance.Camera && Plugin.Instance.Camera.hud) context.uiInstances[0] = Plugin.Instance.Camera.hud.gameObject;
                context.fixedTime += Time.fixedDeltaTime;
                // On frames divisible by 300, destroyed entries are pruned so the set does not
                // grow over a long session.
                if (Time.frameCount % 300 == 0) practiceObjects.RemoveWhere(obj => !obj);
            }
        }

        /// <summary>
        /// owned is nulled before teardown, so nested End calls from the enable or destroy patches
        /// return early.
        /// </summary>
        public static void End() {
            if (!owned) return;
            ClearPractice();
            GameObject aggregate = owned;
            owned = null;
            if (context) {
                // Cleared only while it still points at the support Run, so a real Run that took
                // over is left alone.
                if (Run.instance == context) HarmonyLib.AccessTools.Property(typeof(Run), nameof(Run.instance)).SetValue(null, null, null);
                NetworkRuleBook networkRule = (NetworkRuleBook)Plugin.Get(context, "networkRuleBookComponent");
                if (networkRule) {
                    // A delegate with the same target and method compares equal, so -= removes
                    // such a handler if one is subscribed.
                    Action<NetworkRuleBook> method = (Action<NetworkRuleBook>)Delegate.CreateDelegate(typeof(Action<NetworkRuleBook>), context, HarmonyLib.AccessTools.Method(typeof(Run), "OnRuleBookUpdated"));
                    networkRule.onRuleBookUpdated -= method;
                }
                SceneExitController.onBeginExit -= (Action<SceneExitController>)Delegate.CreateDelegate(typeof(Action<SceneExitController>), context, HarmonyLib.AccessTools.Method(typeof(Run), "OnBeginExit"));
                Stage.onStageStartGlobal -= (Action<Stage>)Delegate.CreateDelegate(typeof(Action<Stage>), context, HarmonyLib.AccessTools.Method(typeof(Run), "OnStageStartGlobal"));
                // Each list is passed to a static Return method on its own type; null values and
                // types without Return are skipped.
                foreach (string name in new[] { "availableItems", "expansionLockedItems", "availableEquipment", "expansionLockedEquipment", "availableDrones", "expansionLockedDrones", "availableKeyItems", "expansionLockedKeyItems" }) {
                    object list = Plugin.Get(context, name);
                    if (list != null) {
                        System.Reflection.MethodInfo ret = HarmonyLib.AccessTools.Method(list.GetType(), "Return");
                        if (ret != null) ret.Invoke(null, new object[] { list });
                    }
                }
                context = null;
            }
            // DestroyImmediate removes the object now; the Run OnDestroy prefix then drops its ID
            // from supportIds and skips the native OnDestroy.
            UnityEngine.Object.DestroyImmediate(aggregate);
        }

        /// <summary>
        /// Transpiler that turns each call to the Run.selectedDifficulty getter into a static call
        /// to Difficulty. That call takes the Run already on the stack and returns Normal when it
        /// is null or destroyed; other instructions pass through unchanged.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> MasterDifficulty(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) {
            System.Reflection.MethodInfo getter = HarmonyLib.AccessTools.PropertyGetter(typeof(Run), nameof(Run.selectedDifficulty));
            foreach (HarmonyLib.CodeInstruction instruction in instructions) {
                if (HarmonyLib.CodeInstructionExtensions.Calls(instruction, getter)) {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = HarmonyLib.AccessTools.Method(typeof(HubServices), nameof(Difficulty));
                }
                yield return instruction;
            }
        }

        static DifficultyIndex Difficulty(Run run) => run ? run.selectedDifficulty : DifficultyIndex.Normal;

        [HarmonyLib.HarmonyPatch(typeof(Run), "Awake")]
        [HarmonyLib.HarmonyPrefix]
        static bool SupportRunAwake(Run __instance) {
            // A tagged Run is recorded and its Awake still runs; any other Run ends the hub
            // session first.
            if (__instance.GetComponent<HubSupportTag>()) { supportIds.Add(__instance.GetInstanceID()); return true; }
            End(); return true;
        }
        [HarmonyLib.HarmonyPatch(typeof(Run), "OnEnable")]
        [HarmonyLib.HarmonyPrefix]
        static bool SupportRunEnable(Run __instance) => !__instance.GetComponent<HubSupportTag>();
        [HarmonyLib.HarmonyPatch(typeof(Run), "OnDestroy")]
        [HarmonyLib.HarmonyPrefix]
        static bool SupportRunDestroy(Run __instance) => !supportIds.Remove(__instance.GetInstanceID());
        [HarmonyLib.HarmonyPatch(typeof(TeamManager), "OnEnable")]
        [HarmonyLib.HarmonyPrefix]
        static void NativeTeams(TeamManager __instance) { if (owned && __instance.gameObject != owned) End(); }

        [HarmonyLib.HarmonyPatch(typeof(HealthComponent), "TakeDamageProcess")]
        [HarmonyLib.HarmonyPrefix]
        static void DummyNonlethal(HealthComponent __instance, DamageInfo damageInfo) {
            // While the room's immortal-training flag is on, hits on HubDummy objects gain
            // NonLethal and lose BypassOneShotProtection; other damage flags stay as they were.
            if (Plugin.Active && __instance.GetComponent<HubDummy>() && Plugin.Instance.room.TrainingImmortal) {
                damageInfo.damageType |= DamageType.NonLethal;
                damageInfo.damageType &= ~DamageType.BypassOneShotProtection;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(RoR2.PostProcessing.DamageIndicator), "OnClientDamage")]
        [HarmonyLib.HarmonyPrefix]
        static bool LobbyDamageIndicator(RoR2.PostProcessing.DamageIndicator __instance) {
            // Outside practice the indicator always runs.
            if (!Plugin.Active) return true;
            CameraRigController camera = Plugin.Get(__instance, "cameraRigController") as CameraRigController;
            // A missing rig lets the native handler run; a rig without a local viewer skips it.
            return !camera || camera.localUserViewer != null;
        }
        public static bool StatsHudReady() {
            // Reports ready when the hub is not involved: plugin missing or disabled, or neither
            // practice nor arrival active. Otherwise it waits for a Run with at least one UI slot,
            // which Begin provides.
            if (!Plugin.Instance || !Plugin.Instance.Enabled.Value || (!Plugin.Active && !HubCapsules.ArrivalSession)) return true;
            return Run.instance && Run.instance.uiInstances.Count > 0;
        }

        [HarmonyLib.HarmonyPatch(typeof(GlobalEventManager), "OnCharacterHitGroundServer")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoPracticeFallDamage() => !Plugin.Active;

        [HarmonyLib.HarmonyPatch(typeof(GlobalEventManager), "OnEnable")]
        [HarmonyLib.HarmonyPrefix]
        static void NativeGlobal(GlobalEventManager __instance) { if (owned && __instance.gameObject != owned) End(); }
        [HarmonyLib.HarmonyPatch(typeof(RunArtifactManager), "OnEnable")]
        [HarmonyLib.HarmonyPrefix]
        static void NativeArtifacts(RunArtifactManager __instance) { if (owned && __instance.gameObject != owned) End(); }
    }

    /// <summary>
    /// Empty marker that tells the support Run's object apart from game-created ones.
    /// </summary>
    public sealed class HubSupportTag : MonoBehaviour { }
}
