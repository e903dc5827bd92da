/*
 * Builds a walled command-center room under a root object at Plugin.Origin, runs its training and
 * launch-platform state, and removes it all again in Clear. Build must run first: it saves the
 * scene's ambient and fog settings, replaces them, creates the hull, the stations, the training
 * room and the offset launch platform from cube primitives, and then merges most of those
 * renderers per material and 16-unit floor cell. Every material and combined mesh it creates is
 * kept in a list so that Clear can destroy it. Clear restores the saved render settings only if
 * the same scene is still active.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RiskHub
{
    public sealed class HubWorld : MonoBehaviour
    {
        /// <summary>
        /// The deck, ceiling and side walls are 60 deep, twice HalfDepth, and walls of Height
        /// centered at y 9 span 0 to 18.
        /// </summary>
        public const float HalfWidth = 19f;
        public const float HalfDepth = 30f;
        public const float Height = 18f;

        /// <summary>
        /// Parent of every generated object, so destroying it in Clear removes the whole hub.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// While true, Box shifts each part by HubLayout.PlatformOffset, so platform parts can use
        /// coordinates local to the platform.
        /// </summary>
        private bool buildingPlatform;
        private Material metal,dark,light,glass,platformGlow,screenOff;
        private readonly List<Mesh> combinedMeshes=new List<Mesh>();
        private readonly List<Material> materials=new List<Material>();
        private bool platformReady;
        private TMP_Text platformStatus;
        public readonly List<Station> Stations=new List<Station>();
        /// <summary>
        /// Render settings captured by Build and written back by Clear.
        /// </summary>
        private Color oldAmbient;private float oldIntensity;private bool oldFog;private int oldScene;private AmbientMode oldAmbientMode;

        /// <summary>
        /// Reference point for OnPlatform, measured from Plugin.Origin.
        /// </summary>
        public static readonly Vector3 PlatformCenter = new Vector3(-19f,0.22f,-23f);
        public bool PlatformReady=>platformReady;
        public float LastHit;
        public int Hits;

        // Dedicated training room.
        public HubTraining Training{get;private set;}
        /// <summary>
        /// Unity's null check on the component lets these read before Training exists or after it
        /// is destroyed, giving null, false or 0.
        /// </summary>
        public RoR2.CharacterMaster Dummy=>Training?Training.First:null;
        public bool DummyInitialized=>Training&&Training.Initialized;
        public float RespawnRemaining=>Training?Training.RespawnRemaining:0f;
        public bool TrainingImmortal=true;

        public void Build()
        {
            root=new GameObject("RiskHubCommandCenter");
            root.transform.SetParent(Plugin.Instance.transform,false);
            root.transform.position=Plugin.Origin;
            // The scene handle is saved so Clear can tell whether the scene these settings belong
            // to is still the active one.
            oldScene=SceneManager.GetActiveScene().handle;oldAmbientMode=RenderSettings.ambientMode;
            oldAmbient=RenderSettings.ambientLight;oldIntensity=RenderSettings.ambientIntensity;oldFog=RenderSettings.fog;
            RenderSettings.ambientMode=AmbientMode.Flat;RenderSettings.ambientLight=new Color(.45f,.55f,.65f);RenderSettings.ambientIntensity=.8f;RenderSettings.fog=false;

            screenOff=Material(Color.black,false);
            metal=Material(new Color(.10f,.15f,.20f),false);dark=Material(new Color(.025f,.045f,.065f),false);
            light=Material(new Color(.10f,.80f,1f),true);glass=Material(new Color(.03f,.09f,.14f),false);platformGlow=Material(new Color(.10f,.80f,1f),true);
            Box("Deck",new Vector3(HubLayout.CenterX,-.5f,0),new Vector3(HubLayout.Width,1f,60),metal);Box("Ceiling",new Vector3(HubLayout.CenterX,18.25f,0),new Vector3(HubLayout.Width,.5f,60),dark);
            Box("PortWall",new Vector3(HubLayout.Left,9,0),new Vector3(.5f,Height,60),metal);Box("StarboardWall",new Vector3(HubLayout.Right,9,0),new Vector3(.5f,Height,60),metal);
            Box("AftWall",new Vector3(HubLayout.CenterX,9,-HalfDepth),new Vector3(HubLayout.Width,Height,.5f),metal);Box("ForwardWall",new Vector3(HubLayout.CenterX,9,HalfDepth),new Vector3(HubLayout.Width,Height,.5f),metal);
            // Runs for x = -30, -24, -18, -12, -6 and 0, giving six seams and six beams.
            for(int x=-30;x<6;x+=6){Box("DeckSeam",new Vector3(x,.012f,0),new Vector3(.025f,.01f,59),dark);Box("CeilingBeam",new Vector3(x,17.7f,0),new Vector3(.18f,.5f,60),metal);}
            // Nine cross seams, from z -24 to 24 in steps of 6.
            for(int z=-24;z<=24;z+=6)Box("DeckSeam",new Vector3(HubLayout.CenterX,.013f,z),new Vector3(37f,.01f,.025f),dark);
            foreach(float x in new[]{-31.7f,5.7f}){Box("WallLight",new Vector3(x,1.1f,0),new Vector3(.03f,.05f,59),light);Box("WallLight",new Vector3(x,12,0),new Vector3(.03f,.06f,59),light);}
            foreach(float x in new[]{-24f,-14f})Box("WalkwayLight",new Vector3(x,.025f,-7f),new Vector3(.05f,.02f,32),light);

            AddStation(StationKind.Run,"MISSIONSKONTROLLE",HubLayout.Position(StationKind.Run));
            AddStation(StationKind.Survivor,"AUSRÜSTUNG",HubLayout.Position(StationKind.Survivor));
            AddStation(StationKind.Queue,"COMMAND QUEUE",HubLayout.Position(StationKind.Queue));
            AddStation(StationKind.Training,"TRAININGSBEREICH",HubLayout.Position(StationKind.Training));
            AddStation(StationKind.Items,"TESTINVENTAR",HubLayout.Position(StationKind.Items));
            // Must follow the Queue AddStation call, since Find returns null when no such station
            // exists yet.
            HubLocalUnlocks.BuildButton(Stations.Find(s=>s.Kind==StationKind.Queue));
            BuildTrainingRoom();
            // Added only after BuildTrainingRoom, and passed this hub through Initialize.
            Training=gameObject.AddComponent<HubTraining>();Training.Initialize(this);

            // Raised front launch platform with a continuous visible walkway and rails.
            buildingPlatform=true;
            Box("LaunchPlatform",new Vector3(0,.11f,-22),new Vector3(16,.22f,10),dark);
            Box("PlatformBridge",new Vector3(0,.055f,-14.5f),new Vector3(8f,.11f,5),metal);
            foreach(float x in new[]{-8f,8f})
            {
                Box("PlatformSideRail",new Vector3(x,.85f,-22),new Vector3(.14f,1.3f,10),metal);
                Box("PlatformRim",new Vector3(x,.25f,-22),new Vector3(.12f,.06f,10),platformGlow);
            }
            Box("PlatformBackRail",new Vector3(0,.85f,-27),new Vector3(16,1.3f,.14f),metal);
            Box("PlatformRim",new Vector3(0,.25f,-27),new Vector3(16,.06f,.12f),platformGlow);
            Box("PlatformRim",new Vector3(0,.25f,-17),new Vector3(16,.06f,.12f),platformGlow);
            foreach(float x in new[]{-4f,4f})Box("BridgeGuide",new Vector3(x,.15f,-14.5f),new Vector3(.05f,.035f,5),light);
            foreach(float x in new[]{-9f,9f})
            {
                Box("LaunchArch",new Vector3(x,2.5f,-27.3f),new Vector3(.5f,5,.6f),metal);
            }
            Box("LaunchArchHeader",new Vector3(0,5f,-27.3f),new Vector3(18.5f,1.2f,.6f),dark);
            Box("ArchLight",new Vector3(0,5.65f,-27.3f),new Vector3(18.5f,.06f,.6f),light);
            // A canvas is not built through Box, so the platform offset is added here by hand.
            Canvas banner=HubUI.WorldCanvas(root.transform,"LaunchPlatformBanner",new Vector3(0,5.0f,-26.95f)+HubLayout.PlatformOffset,Quaternion.Euler(0,180,0),16,1);
            banner.GetComponent<RectTransform>().sizeDelta=new Vector2(HubUI.W,100);
            // Scales the canvas so HubUI.W pixels span 16 world units, the width of the platform.
            banner.transform.localScale=Vector3.one*(16f/HubUI.W);
            platformStatus=HubUI.Text(banner.transform,"PlatformStatus","STARTPLATTFORM — ZUM START SAMMELN",0,0,HubUI.W,100,42,HubUI.White);
            buildingPlatform=false;

            BuildLobbyBoard();

            GameObject sun=new GameObject("RiskHubSunlight");sun.transform.SetParent(root.transform,false);sun.transform.rotation=Quaternion.Euler(55f,-25f,0f);
            Light directional=sun.AddComponent<Light>();directional.type=LightType.Directional;directional.intensity=1.2f;directional.color=new Color(.75f,.85f,1f);directional.shadows=LightShadows.None;
            // Must run after all static parts exist. HubExitDoor.Build comes afterwards, so
            // anything it creates is not merged.
            CombineStaticGeometry();
            HubExitDoor.Build(root.transform,metal,dark,light);
        }

        // Lobby information board on the interior starboard wall behind the spawn.
        private void BuildLobbyBoard()
        {
            const float wall=5.55f;
            Box("LobbyWallFrame",new Vector3(wall,5.1f,-15f),new Vector3(0.2f,7.2f,Height),dark);
            // The display faces the room by turning 90° about y. Root and Display are the same
            // transform because this station has no terminal model.
            Transform d=new GameObject("LobbyWallDisplay").transform;d.SetParent(root.transform,false);d.localPosition=new Vector3(wall-.15f,5.1f,-15f);d.localRotation=Quaternion.Euler(0,90,0);
            // Position is 3.5 units in from the wall, so Closest measures distance from the floor
            // in front of the board.
            Stations.Add(new Station{Kind=StationKind.Players,Name="LOBBY",Position=Plugin.Origin+new Vector3(3.5f,0,-15f),Root=d,Display=d});
        }

        // Large bluish-grey enclosed training room with an entrance from the deck and a clear glass wall.
        private void BuildTrainingRoom()
        {
            // Built from the UI default material instead of the cube material. The z-test is set
            // to LessEqual so it is hidden behind world geometry. Its AlphaTest queue stays below
            // Transparent, so CombineStaticGeometry still merges it.
            Material trainingFloor=new Material(UnityEngine.UI.Graphic.defaultGraphicMaterial);materials.Add(trainingFloor);trainingFloor.color=new Color(.52f,.54f,.56f,1f);trainingFloor.mainTexture=Texture2D.whiteTexture;trainingFloor.SetInt("unity_GUIZTestMode",(int)CompareFunction.LessEqual);trainingFloor.renderQueue=(int)RenderQueue.AlphaTest;trainingFloor.name="TrainingLightGrey";
            Material trainingWall=Material(new Color(.22f,.27f,.32f),false);
            Box("TrainingFloor",new Vector3(HubLayout.CenterX,.015f,HubLayout.TrainingCenterZ),new Vector3(37.5f,.06f,31.5f),trainingFloor);
            // Closed enclosure: no wide open front face. A glass band occupies nearly the whole
            // upper wall, so the room remains airy while its perimeter no longer looks like an opening.
            Box("TrainingBackWall",new Vector3(HubLayout.CenterX,9,29.4f),new Vector3(37.5f,Height,.5f),trainingWall);
            Box("TrainingRightWall",new Vector3(5.6f,9,13.75f),new Vector3(.3f,Height,31.5f),trainingWall);
            Box("TrainingLeftWall",new Vector3(-31.6f,9,13.75f),new Vector3(.3f,Height,31.5f),trainingWall);
            // Glass section from x -23.5 to 5.8: cx = -8.85, sw = 29.3.
            float right=5.8f,left=-23.5f,cx=(left+right)*.5f,sw=right-left;
            Box("TrainingPartitionBase",new Vector3(cx,.55f,HubLayout.TrainingFront),new Vector3(sw,1.1f,.25f),metal);Box("TrainingPartitionHeader",new Vector3(cx,17.5f,HubLayout.TrainingFront),new Vector3(sw,1f,.3f),metal);
            foreach(float x in new[]{left,cx,right})Box("TrainingGlassFrame",new Vector3(x,9,HubLayout.TrainingFront),new Vector3(.16f,16,.3f),metal);
            // Its bottom edge is at 11.25 - 6.75 = 4.5, the top of the 4.5-tall jambs, which
            // leaves an 8.2-wide, 4.5-high doorway.
            Box("TrainingEntryUpperWall",new Vector3(-27.75f,11.25f,HubLayout.TrainingFront),new Vector3(8.5f,13.5f,.3f),trainingWall);
            foreach(float x in new[]{-31.7f,-23.5f})Box("TrainingEntryJamb",new Vector3(x,2.25f,HubLayout.TrainingFront),new Vector3(.3f,4.5f,.3f),metal);
            // 6% greenish glass.
            Material glassMat=new Material(UnityEngine.UI.Graphic.defaultGraphicMaterial);materials.Add(glassMat);glassMat.color=new Color(.42f,.7f,.55f,.06f);glassMat.mainTexture=Texture2D.whiteTexture;glassMat.name="TrainingGlassSoftGreen";glassMat.SetInt("unity_GUIZTestMode",(int)CompareFunction.LessEqual);glassMat.renderQueue=(int)RenderQueue.Transparent;
            Box("TrainingGlass",new Vector3(cx,9.15f,HubLayout.TrainingFront),new Vector3(sw,16.1f,.05f),glassMat);
            // One thin floor line at the entrance. One glowing header carries the entrance name.
            foreach(float x in new[]{-27.6f})Box("TrainingEntryGuide",new Vector3(x,.08f,HubLayout.TrainingFront),new Vector3(7.8f,.04f,.12f),light);
            Box("TrainingEntryHeader",new Vector3(-27.6f,4.2f,HubLayout.TrainingFront),new Vector3(7.8f,.6f,.3f),dark);
            Canvas sign=HubUI.WorldCanvas(root.transform,"TrainingEntrySign",new Vector3(-27.6f,4.2f,-2.2f),Quaternion.identity,7,.5f);
            sign.GetComponent<RectTransform>().sizeDelta=new Vector2(1400,100);
            // 1400 canvas pixels map to 7 world units.
            sign.transform.localScale=Vector3.one*(7f/1400f);
            HubUI.Text(sign.transform,"TrainingEntryText","TRAINING  -  EINGANG",0,0,1400,100,64,HubUI.White);
        }

        /// <summary>
        /// True when the foot lies within ±7.75 on x and ±4.75 on z of PlatformCenter, and between
        /// 0.1 below and 0.04 above its height. Example: a foot at Origin + (-12, 0.22, -20) gives
        /// p = (7, 0, 3), which is inside.
        /// </summary>
        public static bool OnPlatform(Vector3 foot)
        {
            Vector3 p=foot-Plugin.Origin-PlatformCenter;
            return Mathf.Abs(p.x)<7.75f&&Mathf.Abs(p.z)<4.75f&&p.y>=-.1f&&p.y<=.26f;
        }

        /// <summary>
        /// Axis-aligned bounds relative to Plugin.Origin: x from -34 to 8, z within ±32, y from -8
        /// to 22, all borders excluded.
        /// </summary>
        public static bool InsideRoom(Vector3 point){Vector3 p=point-Plugin.Origin;return p.x>-34f&&p.x<8f&&Mathf.Abs(p.z)<32f&&p.y>-8f&&p.y<22f;}

        public void SetPlatformState(int ready,int total,bool launching)
        {
            // With total 0 the platform is never ready unless launching. Example: ready 3 and
            // total 3 gives ready, while 2 and 3 does not.
            bool now=launching||(total>0&&ready==total);
            // The glow material is only recolored when readiness changes. It is shared by all
            // platform rims, which keep their own renderers because CombineStaticGeometry skips
            // it.
            if(platformReady!=now){platformReady=now;Color c=now?new Color(.2f,1f,.35f):new Color(.1f,.8f,1f);platformGlow.color=c;platformGlow.SetColor("_EmissionColor",c*1.3f);}
            if(platformStatus)
            {
                string text=launching?"ALLE BEREIT — START":"STARTPLATTFORM  ·  "+ready+" / "+total+" BEREIT";
                // The if only guards the text assignment. The color is set on every call.
                if(platformStatus.text!=text)platformStatus.text=HubLoc.Tr(text);platformStatus.color=now?new Color(.6f,1f,.65f):HubUI.White;
            }
        }

        /// <summary>
        /// Skips disabled renderers, renderers without a mesh and renderers with more than one
        /// material. Groups the rest by material and by the 16×16 cell of their position relative
        /// to root. Example: a part at local (-20, y, -22) gets cells floor(-1.25) = -2 and
        /// floor(-1.375) = -2, so its key is id_-2_-2.
        /// </summary>
        private void CombineStaticGeometry()
        {
            Dictionary<string,List<CombineInstance>> groups=new Dictionary<string,List<CombineInstance>>();
            Dictionary<string,Material> mats=new Dictionary<string,Material>();
            foreach(MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter f=r.GetComponent<MeshFilter>();if(!r.enabled||!f||!f.sharedMesh||r.sharedMaterials.Length!=1)continue;
                // Shadows are turned off before the glow and transparent checks, so skipped
                // renderers lose them too.
                r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;
                if(r.sharedMaterial==platformGlow||r.sharedMaterial.renderQueue>=(int)RenderQueue.Transparent)continue;
                Vector3 localp=r.transform.position-root.transform.position;
                string key=r.sharedMaterial.GetInstanceID()+"_"+((r.name=="Star")?"sky":Mathf.FloorToInt(localp.x/16f)+"_"+Mathf.FloorToInt(localp.z/16f));
                List<CombineInstance> list;if(!groups.TryGetValue(key,out list)){list=new List<CombineInstance>();groups[key]=list;mats[key]=r.sharedMaterial;}
                // The matrix takes each part into root-local space, which matches the identity
                // local transform of the combined object created below.
                list.Add(new CombineInstance{mesh=f.sharedMesh,transform=root.transform.worldToLocalMatrix*r.transform.localToWorldMatrix});
                // Only the renderer and filter are removed. Each GameObject and any collider it
                // still has remain, so collisions are unchanged. Disabling first hides the part
                // right away, because Destroy is deferred.
                r.enabled=false;Destroy(r);Destroy(f);
            }
            foreach(var g in groups)
            {
                GameObject go=new GameObject("StaticGeometry_"+g.Key);go.layer=RoR2.LayerIndex.world.intVal;go.transform.SetParent(root.transform,false);
                // 32-bit indices allow a group with more than 65535 vertices. The second argument
                // merges all parts into one submesh.
                Mesh mesh=new Mesh();mesh.name="RiskHubCombined";mesh.indexFormat=IndexFormat.UInt32;mesh.CombineMeshes(g.Value.ToArray(),true,true);mesh.RecalculateBounds();
                combinedMeshes.Add(mesh);MeshFilter mf=go.AddComponent<MeshFilter>();mf.sharedMesh=mesh;
                MeshRenderer mr=go.AddComponent<MeshRenderer>();mr.sharedMaterial=mats[g.Key];mr.shadowCastingMode=ShadowCastingMode.Off;mr.receiveShadows=false;
            }
        }

        /// <summary>
        /// Copies the material a new cube primitive uses, then deletes the temporary cube at once.
        /// Properties are set only if the shader has them. Non-emissive colors still glow at 35% so
        /// dark surfaces stay visible.
        /// </summary>
        private Material Material(Color color,bool emissive)
        {
            GameObject temp=GameObject.CreatePrimitive(PrimitiveType.Cube);Material found=temp.GetComponent<Renderer>().sharedMaterial;Material m=new Material(found);Object.DestroyImmediate(temp);
            m.name="RiskHub_"+(emissive?"Light":"Metal");
            m.color=color;if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",emissive?0:.45f);
            if(m.HasProperty("_Glossiness"))m.SetFloat("_Glossiness",.3f);
            if(m.HasProperty("_EmissionColor")){m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",emissive?color*1.1f:color*.35f);}
            materials.Add(m);return m;
        }
        private GameObject Box(string name,Vector3 position,Vector3 scale,Material material)
        {
            GameObject go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name=name;go.layer=RoR2.LayerIndex.world.intVal;go.transform.SetParent(root.transform,false);
            go.transform.localPosition=position+(buildingPlatform?HubLayout.PlatformOffset:Vector3.zero);go.transform.localScale=scale;go.GetComponent<Renderer>().sharedMaterial=material;
            // These thin trim and light strips lose their collider. Any name ending in Light, such
            // as WallLight or ArchLight, matches.
            if(name=="DeckSeam"||name=="CeilingBeam"||name=="PlatformRim"||name.EndsWith("Light")||name=="BridgeGuide")Object.DestroyImmediate(go.GetComponent<Collider>());
            return go;
        }

        /// <summary>
        /// Builds terminal parts in the station's local space without the platform offset. Only
        /// Monitor, Pedestal and Deck keep colliders.
        /// </summary>
        private GameObject Part(Transform parent,string name,Vector3 pos,Vector3 size,Material mat,Quaternion? rotation=null)
        {
            GameObject go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name=name;go.layer=RoR2.LayerIndex.world.intVal;go.transform.SetParent(parent,false);
            go.transform.localPosition=pos;go.transform.localScale=size;go.transform.localRotation=rotation??Quaternion.identity;go.GetComponent<Renderer>().sharedMaterial=mat;
            if(name!="Monitor"&&name!="Pedestal"&&name!="Deck")Object.DestroyImmediate(go.GetComponent<Collider>());return go;
        }

        private void AddStation(StationKind kind,string name,Vector3 position)
        {
            // Station parts are under root, so they get merged along with the hull.
            Transform s=new GameObject("CommandStation_"+kind).transform;s.SetParent(root.transform,false);s.localPosition=position;s.localScale=Vector3.one*.9f;
            Vector3 toCenter=position-(kind==StationKind.Training||kind==StationKind.Items?new Vector3(0,0,16):HubLayout.WaitingCenter);
            // Items, Training and Queue get fixed yaws. Run, Survivor and Players get identity.
            // Only a kind not listed falls through to facing along toCenter.
            s.localRotation=kind==StationKind.Items?Quaternion.Euler(0,-30,0):kind==StationKind.Training?Quaternion.Euler(0,-60,0):kind==StationKind.Queue?Quaternion.Euler(0,90,0):(kind==StationKind.Run||kind==StationKind.Survivor||kind==StationKind.Players||kind==StationKind.Training||kind==StationKind.Items)?Quaternion.identity:Quaternion.LookRotation(toCenter.normalized,Vector3.up);
            Part(s,"Foot",new Vector3(0,.12f,.06f),new Vector3(2.2f,.24f,1.55f),dark);
            Part(s,"Pedestal",new Vector3(0,.48f,.1f),new Vector3(1.1f,.8f,.85f),metal);
            Part(s,"Deck",new Vector3(0,.92f,-.22f),new Vector3(3.12f,.18f,1.26f),metal,Quaternion.Euler(-10,0,0));
            Part(s,"KeyboardInset",new Vector3(-.3f,1.03f,-.53f),new Vector3(1.64f,.045f,.42f),dark,Quaternion.Euler(-10,0,0));
            // Three rows of 12 keys, 36 in all, each row a little higher and further back.
            for(int row=0;row<3;row++)for(int k=0;k<12;k++)Part(s,"Key",new Vector3(-1.03f+k*.13f,1.065f+row*.014f,-.67f+row*.13f),new Vector3(.1f,.025f,.075f),glass);
            Part(s,"Control",new Vector3(1.1f,1.09f,-.53f),new Vector3(.38f,.035f,.25f),light);
            Part(s,"Monitor",new Vector3(0,1.95f,.02f),new Vector3(3.06f,1.82f,.26f),dark);
            Part(s,"MonitorAccent",new Vector3(0,2.88f,.02f),new Vector3(3.08f,.035f,.26f),light);
            Part(s,"LeftBezel",new Vector3(-1.47f,1.95f,-.14f),new Vector3(.08f,1.76f,.055f),metal);Part(s,"RightBezel",new Vector3(1.47f,1.95f,-.14f),new Vector3(.08f,1.76f,.055f),metal);
            Part(s,"Nameplate",new Vector3(0,3.02f,.02f),new Vector3(2.92f,.22f,.16f),metal);
            Canvas name3d=HubUI.WorldCanvas(s,"TerminalName",new Vector3(0,3.02f,-.072f),Quaternion.identity,2.9f,.2f);
            name3d.GetComponent<RectTransform>().sizeDelta=new Vector2(HubUI.W,100);name3d.transform.localScale=Vector3.one*(2.9f/HubUI.W);
            HubUI.Text(name3d.transform,"StationName",name,12,2,1416,96,48,HubUI.White);
            Part(s,"PoweredOffScreen",new Vector3(0,1.95f,-.155f),new Vector3(2.8f,1.575f,.002f),screenOff);
            Transform d=new GameObject("DisplaySurface").transform;d.SetParent(s,false);d.localPosition=new Vector3(0,1.95f,-.16f);
            // Position is the world point Plugin.Origin + position, which Closest uses. Display is
            // the point just in front of the powered-off screen.
            Stations.Add(new Station{Kind=kind,Name=name,Position=Plugin.Origin+position,Root=s,Display=d});
        }

        public Station Closest(Vector3 point)
        {
            // 12.25 is a squared limit, so only stations within 3.5 horizontal units count, and
            // null is returned when none is. Height is ignored by ProjectOnPlane. Example: a point
            // 3 units away gives 9 < 12.25 and is a candidate. On equal distances the earlier
            // station wins, because the comparison is strict.
            Station best=null;float dist=12.25f;
            foreach(Station station in Stations){float d=Vector3.ProjectOnPlane(point-station.Position,Vector3.up).sqrMagnitude;if(d<dist){dist=d;best=station;}}
            return best;
        }

        /// <summary>
        /// Ignored unless this instance is the server. Turning immortality on also heals through
        /// Training.
        /// </summary>
        public void SetTrainingImmortal(bool value){if(!NetworkServer.active)return;TrainingImmortal=value;if(value&&Training)Training.Heal();}
        /// <summary>
        /// Resets only when Training exists and is not yet initialized.
        /// </summary>
        public void CreateDummy(){if(Training&&!Training.Initialized)Training.Reset();}
        public void DestroyDummy(){if(Training)Training.Clear();}

        public void Clear()
        {
            // The dummy is cleared while the Training component still exists, and the component is
            // destroyed before root.
            DestroyDummy();
            if(Training)Destroy(Training);
            if(root)Destroy(root);
            foreach(Material material in materials)if(material)Destroy(material);materials.Clear();
            foreach(Mesh mesh in combinedMeshes)if(mesh)Destroy(mesh);combinedMeshes.Clear();
            Stations.Clear();
            // Restores lighting and fog only if the scene active during Build is still active, so
            // a new scene's settings are left as they are.
            if(SceneManager.GetActiveScene().handle==oldScene){RenderSettings.ambientMode=oldAmbientMode;RenderSettings.ambientLight=oldAmbient;RenderSettings.ambientIntensity=oldIntensity;RenderSettings.fog=oldFog;}
        }
    }
}
