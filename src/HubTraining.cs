/*
 * Builds a training area in a hub room where the server spawns monster bodies as fixed targets
 * that can be made immortal, respawns them after death and reports their state to clients. On the
 * server, HubTraining checks every 0.2 s whether any living player stands inside the training box.
 * It spawns a default target when someone enters and clears all targets when the box empties. It
 * broadcasts a HubTrainingState on change or every 2 s, and clients route it to ReceiveState
 * through a handler registered in Update. HubDummy pins each spawned body at its Home and refills
 * its health. Harmony prefixes skip death rewards for dummies and, while Plugin.Active, skip
 * achievement grants, unlock and stat updates, and combat or item callbacks.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.CharacterAI;
using EntityStates;
using KinematicCharacterController;
using System.Collections.Generic;
using System.Reflection;
using System;
using System.Linq;
using HarmonyLib;

namespace RiskHub
{
    /// <summary>
    /// Added to each target body by HubTraining.Create. Awake disables RigidbodyMotor and makes the
    /// Rigidbody kinematic, so only FixedUpdate's direct placement moves the body.
    /// </summary>
    public sealed class HubDummy : MonoBehaviour
    { public Vector3 Home; public HubWorld World;
        private CharacterBody body;
        private Rigidbody rigidbodyMotor;
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            rigidbodyMotor = GetComponent<Rigidbody>();
            RigidbodyMotor motor = GetComponent<RigidbodyMotor>();
            if (motor) motor.enabled = false;
            if (rigidbodyMotor) rigidbodyMotor.isKinematic = true;
        }

        /// <summary>
        /// Home is a foot position, so the wanted transform position adds the transform-to-foot
        /// offset. For example, with the foot one unit below the transform, desired is Home plus
        /// (0,1,0). The .000025 threshold is a 0.005-unit distance, squared.
        /// </summary>
        private void FixedUpdate()
        {
            if (!body || !World || !body.healthComponent || !body.healthComponent.alive) return;
            // Health is only refilled on the server, where Networkhealth is set. The .01 margin
            // avoids rewriting health that is already full.
            if (World.TrainingImmortal && NetworkServer.active && body.healthComponent.health < body.healthComponent.fullHealth - .01f)
                body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
            Vector3 desired = Home + body.transform.position - body.footPosition;
            if (body.characterMotor)
            {
                // Velocity is cleared first so the character motor cannot drift away from Home
                // between corrections.
                if (body.characterMotor.velocity.sqrMagnitude > .0001f) body.characterMotor.velocity = Vector3.zero;
                if ((body.transform.position - desired).sqrMagnitude > .000025f) body.characterMotor.Motor.SetPosition(desired, true);
            }
            else if ((body.transform.position - desired).sqrMagnitude > .000025f)
            {
                body.transform.position = desired;
                if (rigidbodyMotor) rigidbodyMotor.position = desired;
            }
        }
    }
    #region Training Dummy
    /// <summary>
    /// Holds a display name, the body prefab name looked up in BodyCatalog, and a Boss flag.
    /// </summary>
    public sealed class TrainingChoice { public string Name, Body; public bool Boss; public TrainingChoice(string name,string body,bool boss=false){Name=name;Body=body;Boss=boss;} }
    public sealed class HubTraining:MonoBehaviour
    {
        public const int Limit=12;
        /// <summary>
        /// Spawn and Target.Choice index this array. Index 0 is the target spawned by default when
        /// a player enters.
        /// </summary>
        public static readonly TrainingChoice[] Choices=new[] {
            new TrainingChoice("Beetle","BeetleBody"),new TrainingChoice("Lemurianer","LemurianBody"),new TrainingChoice("Irrlicht","WispBody"),new TrainingChoice("Golem","GolemBody"),new TrainingChoice("Beetle-Wache","BeetleGuardBody"),new TrainingChoice("Imp","ImpBody"),
            new TrainingChoice("Beetle-Königin","BeetleQueen2Body",true),new TrainingChoice("Steintitan","TitanBody",true),new TrainingChoice("Wandernder Vagabund","VagrantBody",true),new TrainingChoice("Lehm-Dünenläufer","ClayBossBody",true),new TrainingChoice("Imp-Herrscher","ImpBossBody",true),new TrainingChoice("Mithrix","BrotherBody",true)};
        /// <summary>
        /// A RespawnAt of -1 means no respawn is pending. Home stays zero until Create or Arrange
        /// sets it.
        /// </summary>
        private sealed class Target{public int Choice;public CharacterMaster Master;public Vector3 Home;public float RespawnAt=-1;}
        private readonly List<Target> targets=new List<Target>();
        private HubWorld world;
        private float scanAt,nextHeartbeat;
        /// <summary>
        /// Values from the last broadcast, so a message goes out only on change. The -1 start
        /// values force the first send.
        /// </summary>
        private int sentCount=-1,sentAlive=-1,sentRespawn=-1;
        /// <summary>
        /// defaultOnEntry is cleared by any successful Spawn and set again when the box empties or
        /// on Reset. It controls whether entering spawns choice 0.
        /// </summary>
        private bool sentImmortal,occupied,defaultOnEntry=true,remoteOccupied;
        /// <summary>
        /// On clients, this property and the counts below come from the last received
        /// HubTrainingState, not from local targets.
        /// </summary>
        public bool Occupied=>NetworkServer.active?occupied:remoteOccupied;
        public bool Initialized{get;private set;}
        private NetworkClient client;
        private int remoteCount,remoteAlive;
        private float remoteRespawn;
        public int Count=>NetworkServer.active?targets.Count:remoteCount;
        public int AliveCount{get{if(!NetworkServer.active)return remoteAlive;int n=0;foreach(var t in targets){CharacterBody b=t.Master?t.Master.GetBody():null;if(b&&b.healthComponent&&b.healthComponent.alive)n++;}return n;}}
        public CharacterMaster First=>targets.Count>0?targets[0].Master:null;
        /// <summary>
        /// Uses the earliest pending RespawnAt, or 0 when none is pending. Example: RespawnAt
        /// values 12 and 14 at time 10 give 2.
        /// </summary>
        public float RespawnRemaining{get{if(!NetworkServer.active)return Mathf.Max(0f,remoteRespawn-Time.time);float minimum=0;foreach(var t in targets) if(t.RespawnAt>0) minimum=minimum==0?t.RespawnAt:Mathf.Min(minimum,t.RespawnAt);return Mathf.Max(0f,minimum-Time.time);}}
        public void Initialize(HubWorld owner){world=owner;Initialized=true;}
        /// <summary>
        /// The box is relative to Plugin.Origin: x from -31.7 to 5.4, z from -1.75 to 29.65, y from
        /// -0.5 up to HubWorld.Height.
        /// </summary>
        public static bool InTraining(Vector3 foot){Vector3 p=foot-Plugin.Origin;return p.x>-31.7f && p.x<5.4f && p.z>-1.75f && p.z<29.65f && p.y>-.5f && p.y<HubWorld.Height;}
        /// <summary>
        /// Counts only living player bodies whose foot position lies inside the box.
        /// </summary>
        public static bool HasParticipants(){foreach(NetworkUser user in NetworkUser.readOnlyInstancesList){CharacterBody b=user&&user.master?user.master.GetBody():null;if(b&&b.healthComponent&&b.healthComponent.alive&&InTraining(b.footPosition))return true;}return false;}
        public bool Spawn(int choice,int count)
        {
            // Fails unless this is the server, the plugin is active, someone is in the box, this
            // world is the current room, the index is valid and the body prefab exists.
            if(!NetworkServer.active||!Plugin.Active||!HasParticipants()||world!=Plugin.Instance.room||choice<0||choice>=Choices.Length||!BodyCatalog.FindBodyPrefab(Choices[choice].Body))return false;
            Initialized=true;defaultOnEntry=false;count=Mathf.Clamp(count,1,Limit);
            // The request is clamped to 1..12 and the list also stops at Limit. Example: with 10
            // targets, a request for 5 adds only 2.
            for(int i=0;i<count&&targets.Count<Limit;i++){Target target=new Target{Choice=choice};targets.Add(target);Create(target);}Arrange();return true;
        }
        private void Create(Target target)
        {
            // The master is instantiated under an inactive holder so its controller, AI and state
            // machines can be disabled and set to Idle before it becomes active. It is then
            // unparented, the holder is destroyed and the master is network-spawned.
            GameObject holder=new GameObject("RiskHubTargetSetup");holder.SetActive(false);
            // BeetleMaster serves as a template, and its bodyPrefab is replaced with the chosen
            // body.
            GameObject master=UnityEngine.Object.Instantiate(MasterCatalog.FindMasterPrefab("BeetleMaster"),holder.transform,false);
            master.name="RiskHubTraining_"+Choices[target.Choice].Body;target.Master=master.GetComponent<CharacterMaster>();target.Master.teamIndex=TeamIndex.Monster;target.Master.bodyPrefab=BodyCatalog.FindBodyPrefab(Choices[target.Choice].Body);
            PlayerCharacterMasterController controller=master.GetComponent<PlayerCharacterMasterController>();if(controller)controller.enabled=false;foreach(BaseAI ai in master.GetComponentsInChildren<BaseAI>(true))ai.enabled=false;
            foreach(EntityStateMachine state in master.GetComponentsInChildren<EntityStateMachine>(true)){state.enabled=false;state.initialStateType=new SerializableEntityStateType(typeof(Idle));state.mainStateType=new SerializableEntityStateType(typeof(Idle));}
            master.transform.SetParent(null,false);UnityEngine.Object.Destroy(holder);NetworkServer.Spawn(master);
            // A zero Home means Arrange has not yet placed this target, so it starts at the
            // training center.
            if(target.Home==Vector3.zero)target.Home=Plugin.Origin+new Vector3(HubLayout.CenterX,.06f,HubLayout.TrainingCenterZ);
            // The body appears one unit above Home, turned 180 degrees. If no body results, Update
            // later sees no living body and schedules a retry.
            CharacterBody body=target.Master.Respawn(target.Home+Vector3.up,Quaternion.Euler(0,180,0),false);if(!body)return;
            if(body.equipmentSlot)body.equipmentSlot.enabled=false;
            CharacterDeathBehavior death=body.GetComponent<CharacterDeathBehavior>();if(death)death.deathState=new SerializableEntityStateType(typeof(GenericCharacterDeath));
            // Forcing every body state machine into Idle keeps the target from acting on its own.
            foreach(EntityStateMachine state in body.GetComponents<EntityStateMachine>()){state.initialStateType=new SerializableEntityStateType(typeof(Idle));state.mainStateType=new SerializableEntityStateType(typeof(Idle));state.SetNextState(new Idle());}
            // Rewards are zeroed here, and HubTrainingRewards also skips OnKilledServer for any
            // body with a HubDummy.
            HubDummy dummy=body.gameObject.AddComponent<HubDummy>();dummy.Home=target.Home;dummy.World=world;DeathRewards rewards=body.GetComponent<DeathRewards>();if(rewards){rewards.expReward=0;rewards.goldReward=0;}target.RespawnAt=-1;
        }
        private void Arrange()
        {
            // The spacing uses the largest living body radius, with 0.8 as the minimum.
            float radius=.8f;foreach(Target t in targets){CharacterBody b=t.Master?t.Master.GetBody():null;if(b)radius=Mathf.Max(radius,b.radius);}
            // The gap is 2r+1 clamped to 3..8, with 6 columns when gap > 5 and 4 otherwise, capped
            // by the target count. The gap then shrinks to fit about 38 units wide and 32 deep.
            // Example: 5 targets of radius 0.8 give gap 3, 4 columns, 2 rows and limits 11.47 and
            // 28.4, so the gap stays 3.
            float gap=Mathf.Clamp(radius*2+1,3,8);int columns=Mathf.Min(targets.Count,gap>5?6:4);if(columns==0)return;int rows=(targets.Count+columns-1)/columns;gap=Mathf.Min(gap,Mathf.Max(1,(38f-2*radius-2)/Mathf.Max(1,columns-1)),Mathf.Max(1,(32f-2*radius-2)/Mathf.Max(1,rows-1)));
            // The grid is row-major and centered on the training center. Flying bodies sit 3 units
            // up. Only the dummy's Home changes here, and its FixedUpdate then moves the body.
            for(int i=0;i<targets.Count;i++){Target t=targets[i];CharacterBody b=t.Master?t.Master.GetBody():null;float y=b&&b.isFlying?3f:.06f;t.Home=Plugin.Origin+new Vector3(HubLayout.CenterX+(i%columns-(columns-1)*.5f)*gap,y,HubLayout.TrainingCenterZ+(i/columns-(rows-1)*.5f)*gap);if(b){HubDummy dummy=b.GetComponent<HubDummy>();if(dummy)dummy.Home=t.Home;}}
        }
        public void ReceiveState(HubTrainingState state)
        {
            // Counts are clamped to the local limits. The relative respawn time becomes an
            // absolute local time so RespawnRemaining counts down between messages.
            remoteOccupied = state.Occupied;remoteCount=Mathf.Min(state.Count,Limit);remoteAlive=Mathf.Min(state.Alive,remoteCount);remoteRespawn=Time.time+state.Respawn;world.TrainingImmortal=state.Immortal;
        }
        private void Update()
        {
            // R2API initializes early and NetworkManager may create its client later, so the handler
            // follows whichever client instance is current.
            NetworkManager manager=NetworkManager.singleton;
            // This runs before the server check, so clients register the handler too. It is
            // registered again whenever NetworkManager swaps its client.
            if(manager && manager.client!=null && !ReferenceEquals(client,manager.client)){client=manager.client;client.RegisterHandler(HubTrainingState.MessageId,HubTrainingState.Receive);}
            // Only the server in the active room runs the rest, at most every 0.2 s.
            if(!Plugin.Active||!NetworkServer.active||world!=Plugin.Instance.room||Time.time<scanAt)return;scanAt=Time.time+.2f;
            bool now=HasParticipants();
            if(now!=occupied)
            {
                occupied=now;
                // When the box empties, all targets are removed and the next entry spawns one
                // target of choice 0 again.
                if(!now){Clear();defaultOnEntry=true;}
                else if(defaultOnEntry)Spawn(0,1);
            }
            // Remove and Create reuse the same Target object, so the list being iterated is not
            // changed in size.
            foreach(Target target in targets)
            {
                CharacterBody body=target.Master?target.Master.GetBody():null;
                if(body&&body.healthComponent&&body.healthComponent.alive){target.RespawnAt=-1;continue;}
                // A dead or missing target waits 5 seconds before it is rebuilt and the grid is
                // rearranged.
                if(target.RespawnAt<0)target.RespawnAt=Time.time+5;if(Time.time<target.RespawnAt)continue;
                Remove(target);Create(target);Arrange();
            }
            // The countdown is compared in half-second steps, so a running timer triggers a send
            // about twice a second.
            int count=Count,alive=AliveCount;int respawn=Mathf.CeilToInt(RespawnRemaining*2);
            // Time.unscaledTime drives the 2-second heartbeat, so messages still go out when the
            // game's time scale is changed.
            if(count!=sentCount||alive!=sentAlive||respawn!=sentRespawn||sentImmortal!=world.TrainingImmortal||Time.unscaledTime>=nextHeartbeat)
            {
                sentCount=count;sentAlive=alive;sentRespawn=respawn;sentImmortal=world.TrainingImmortal;nextHeartbeat=Time.unscaledTime+2;
                // The byte casts are fine because count and alive never exceed Limit.
                NetworkServer.SendToAll(HubTrainingState.MessageId,new HubTrainingState{Count=(byte)count,Alive=(byte)alive,Immortal=sentImmortal,Occupied=occupied,Respawn=RespawnRemaining});
            }
        }
        private static void Remove(Target target)
        {
            // Destroys the body and then the networked master, and clears Master so the target
            // reads as dead.
            if(target.Master){target.Master.DestroyBody();NetworkServer.Destroy(target.Master.gameObject);}target.Master=null;
        }
        public void Clear()
        {
            if(!NetworkServer.active)return;foreach(Target t in targets)Remove(t);targets.Clear();Initialized=true;
        }
        public void Reset()
        {
            // Besides clearing, this turns immortality back on and, if players are already inside,
            // spawns the default target right away instead of waiting for the next scan.
            if(!NetworkServer.active)return;Clear();world.TrainingImmortal=true;defaultOnEntry=true;if(HasParticipants()){occupied=true;Spawn(0,1);}
        }
        /// <summary>
        /// Sets every living target to full health through the networked health value.
        /// </summary>
        public void Heal(){foreach(Target t in targets){CharacterBody b=t.Master?t.Master.GetBody():null;if(b&&b.healthComponent&&b.healthComponent.alive)b.healthComponent.Networkhealth=b.healthComponent.fullHealth;}}
    }
    public sealed class HubTrainingState:MessageBase
    {
        /// <summary>
        /// Serialize and Deserialize must use this same field order. Respawn is seconds remaining,
        /// not an absolute time.
        /// </summary>
        public const short MessageId=28491;public byte Count,Alive;public bool Immortal,Occupied;public float Respawn;
        public override void Serialize(NetworkWriter writer){writer.Write(Count);writer.Write(Alive);writer.Write(Immortal);writer.Write(Occupied);writer.Write(Respawn);}
        public override void Deserialize(NetworkReader reader){Count=reader.ReadByte();Alive=reader.ReadByte();Immortal=reader.ReadBoolean();Occupied=reader.ReadBoolean();Respawn=reader.ReadSingle();}
        /// <summary>
        /// Ignored on the host, which already holds the real state, and when the plugin is inactive
        /// or the room has no Training.
        /// </summary>
        public static void Receive(NetworkMessage message){if(NetworkServer.active||!Plugin.Active||!Plugin.Instance.room.Training)return;Plugin.Instance.room.Training.ReceiveState(message.ReadMessage<HubTrainingState>());}
    }
    [HarmonyPatch(typeof(DeathRewards),"OnKilledServer")]
    public static class HubTrainingRewards
    {
        /// <summary>
        /// Returning false skips the original method, so killing a dummy grants nothing.
        /// </summary>
        private static bool Prefix(DeathRewards __instance){return !__instance.GetComponent<HubDummy>();}
    }
    #endregion
    [HarmonyPatch]
    public static class HubPracticeProfile
    {
        /// <summary>
        /// Collects the base achievement Grant methods, UserProfile unlock and achievement methods,
        /// and StatManager event hooks. Any member not found is skipped.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            Type[] roots=new Type[]{typeof(RoR2.Achievements.BaseAchievement),typeof(RoR2.Achievements.BaseServerAchievement)};
            foreach(Type root in roots){var m=AccessTools.Method(root,"Grant");if(m!=null)yield return m;}
            foreach(var m in typeof(RoR2.UserProfile).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static)) if(m.Name=="GrantUnlockable"||m.Name=="AddUnlockToken"||m.Name=="AddAchievement") yield return m;
            Type stats=AccessTools.TypeByName("RoR2.Stats.StatManager");
            string[] names=new[]{"OnDamageDealt","OnCharacterDeath","PushCharacterUpdateEvent","OnInventoryChanged","OnItemCollected","OnPickupCollected"};
            foreach(string n in names){var m=AccessTools.Method(stats,n);if(m!=null)yield return m;}
        }
        /// <summary>
        /// While the plugin is active, every targeted method is skipped.
        /// </summary>
        private static bool Prefix(){return !Plugin.Active;}
    }
    [HarmonyPatch]
    public static class HubPracticeAchievementCallbacks
    {
        public static int PatchedCallbacks;
        /// <summary>
        /// Scans every loaded non-dynamic assembly except those with "Editor" in the name. When a
        /// type load fails partially, the types that did load are still used. PatchedCallbacks
        /// counts the methods yielded.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach(System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if(assembly.IsDynamic||assembly.GetName().Name.IndexOf("Editor",StringComparison.OrdinalIgnoreCase)>=0)continue;
                Type[] types;
                try{types=assembly.GetTypes();}catch(System.Reflection.ReflectionTypeLoadException e){types=Array.FindAll(e.Types,t=>t!=null);}catch{continue;}
                foreach(Type type in types)foreach(System.Reflection.MethodBase method in SafeMethods(type)){PatchedCallbacks++;yield return method;}
            }
        }
        private static System.Collections.Generic.List<System.Reflection.MethodBase> SafeMethods(Type type)
        {
            System.Collections.Generic.List<System.Reflection.MethodBase> methods=new System.Collections.Generic.List<System.Reflection.MethodBase>();
            try
            {
                // Only subclasses of the two achievement bases are examined, not the bases
                // themselves.
                if(type==typeof(RoR2.Achievements.BaseAchievement)||type==typeof(RoR2.Achievements.BaseServerAchievement)||
                   (!typeof(RoR2.Achievements.BaseAchievement).IsAssignableFrom(type)&&!typeof(RoR2.Achievements.BaseServerAchievement).IsAssignableFrom(type)))return methods;
                foreach(MethodInfo method in type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly))
                {
                    // Keeps instance, non-abstract, non-generic void methods with more than one
                    // byte of IL, which excludes bodies that only return.
                    if(method.IsStatic||method.IsAbstract||method.IsGenericMethod||method.ReturnType!=typeof(void)||method.GetMethodBody()==null||method.GetMethodBody().GetILAsByteArray().Length<=1)continue;
                    string name=method.Name;
                    // Install, body-requirement and reset lifecycle methods keep running so
                    // tracking can still set up and tear down.
                    if(name=="OnInstall"||name=="OnUninstall"||name=="OnBodyRequirementMet"||name=="OnBodyRequirementBroken"||name=="OnBodyStart"||name=="Reset"||name=="Clear"||name=="OnRunStart"||name=="OnRunStartGlobal")continue;
                    // A method counts as a combat callback when its name is an update method, it
                    // takes damage or skill parameters, or its name or parameters relate to items,
                    // pickups, inventory or equipment.
                    bool combat=name=="Update"||name=="FixedUpdate"||name=="OnUpdate"||name=="OnFixedUpdate";
                    foreach(ParameterInfo parameter in method.GetParameters()){Type parameterType=parameter.ParameterType;if(parameterType==typeof(DamageReport)||parameterType==typeof(DamageInfo)||parameterType==typeof(GenericSkill))combat=true;}
                    if(name.IndexOf("Inventory",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Pickup",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Item",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Equipment",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("Collected",StringComparison.OrdinalIgnoreCase)>=0)combat=true;
                    foreach(ParameterInfo parameter in method.GetParameters()){Type parameterType=parameter.ParameterType;if(parameterType==typeof(Inventory)||parameterType==typeof(ItemIndex)||parameterType==typeof(PickupIndex)||parameterType==typeof(ItemDef))combat=true;}
                    if(combat)methods.Add(method);
                }
            }
            catch{}
            // If reflection throws, the method returns whatever it collected before the exception.
            return methods;
        }
        /// <summary>
        /// Same rule as HubPracticeProfile: the callbacks are skipped while the plugin is active.
        /// </summary>
        private static bool Prefix(){return !Plugin.Active;}
    }
}
