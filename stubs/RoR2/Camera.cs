// Stand-in for RoR2's camera rig (follows its target, kept in front of walls, or an override state provider, creates the HUD), the damage indicator and the ramp fog effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;

        public static CameraState Lerp(ref CameraState a, ref CameraState b, float t) => new CameraState
        {
            position = Vector3.Lerp(a.position, b.position, t),
            rotation = Quaternion.Slerp(a.rotation, b.rotation, t),
            fov = Mathf.Lerp(a.fov, b.fov, t),
        };
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam, uiCam, skyboxCam;
        public bool createHud;
        public HUD hud;
        public GameObject nextTarget;
        /// <summary>
        /// Every target is followed at this one fixed offset and the base field of view. In the
        /// game, the body's CameraTargetParams set the camera's distance and field of view.
        /// </summary>
        public Vector3 followOffset = new Vector3(0f, 2f, -8f);
        public float baseFov = 60f;
        public CameraState currentCameraState;
        NetworkUser _viewer;
        ICameraStateProvider overrideCam;
        CameraState blendFrom;
        float blendDuration, blendTime, pitch, yaw;
        // Rewired look actions, in degrees per frame.
        public const int LookHorizontal = 2, LookVertical = 3;

        public GameObject target { get; private set; }
        public LocalUser localUserViewer { get; private set; }

        public NetworkUser viewer
        {
            get => _viewer;
            set { _viewer = value; localUserViewer = value ? value.localUser : null; }
        }

        public bool isHudAllowed => target && (overrideCam == null || overrideCam.IsHudAllowed(this));
        public bool isControlAllowed => target && (overrideCam == null || overrideCam.IsUserControlAllowed(this));

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            if (newOverrideCam == overrideCam) return;
            overrideCam = newOverrideCam;
            blendFrom = currentCameraState;
            blendDuration = lerpDuration;
            blendTime = 0f;
        }

        public bool IsOverrideCam(ICameraStateProvider testOverrideCam) => overrideCam == testOverrideCam;

        void Start()
        {
            if (createHud && !hud) hud = HUD.Create(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (nextTarget != target) target = nextTarget;
            CameraState desired = currentCameraState;
            if (target)
            {
                // A body riding a vehicle is viewed from outside the vehicle; look input turns the view around what it follows.
                CharacterBody body = target.GetComponent<CharacterBody>();
                Transform follow = body && body.currentVehicle ? body.currentVehicle.transform : target.transform;
                Rewired.Player input = localUserViewer?.inputPlayer;
                if (input != null)
                {
                    yaw += input.GetAxis(LookHorizontal);
                    pitch = Mathf.Clamp(pitch - input.GetAxis(LookVertical), -70f, 70f);
                }
                desired.rotation = follow.rotation * Quaternion.Euler(pitch, yaw, 0f);
                desired.position = follow.position + desired.rotation * followOffset;
                // World geometry between what it follows and the camera pulls the camera in front of it.
                Vector3 back = desired.position - follow.position;
                if (Physics.Raycast(new Ray(follow.position, back), out RaycastHit wall, back.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    desired.position = follow.position + back.normalized * Mathf.Max(0f, wall.distance - .1f);
                desired.fov = baseFov;
            }
            if (overrideCam != null) overrideCam.GetCameraState(this, ref desired);
            blendTime += Time.unscaledDeltaTime;
            currentCameraState = blendDuration > 0f ? CameraState.Lerp(ref blendFrom, ref desired, blendTime / blendDuration) : desired;
            if (sceneCam)
            {
                sceneCam.transform.position = currentCameraState.position;
                sceneCam.transform.rotation = currentCameraState.rotation;
                sceneCam.fieldOfView = currentCameraState.fov;
            }
        }

        void OnDestroy()
        {
            if (hud) Destroy(hud.gameObject);
        }
    }

    public sealed class RampFog : PostProcessEffectSettings
    {
        public FloatParameter fogIntensity = new FloatParameter(), fogPower = new FloatParameter(), fogZero = new FloatParameter(), fogOne = new FloatParameter();
        public FloatParameter fogHeightIntensity = new FloatParameter(), skyboxStrength = new FloatParameter();
        public ColorParameter fogColorStart = new ColorParameter(), fogColorMid = new ColorParameter(), fogColorEnd = new ColorParameter();
    }
}

namespace RoR2.PostProcessing
{
    public class DamageIndicator : MonoBehaviour
    {
        static readonly List<DamageIndicator> instancesList = new List<DamageIndicator>();
        public CameraRigController cameraRigController;
        public float fadeDuration = 0.5f;
        // 1 right after the viewed body is hit, fading to 0.
        public float intensity;

        // Host: damage reported to the client for this victim.
        public static void ClientDamageNotified(GameObject victim)
        {
            foreach (var indicator in instancesList.ToArray()) indicator.OnClientDamage(victim);
        }

        void Awake() => cameraRigController = GetComponentInParent<CameraRigController>();
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        void Update() => intensity = Mathf.MoveTowards(intensity, 0f, Time.unscaledDeltaTime / fadeDuration);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClientDamage(GameObject victim)
        {
            if (cameraRigController && victim && victim == cameraRigController.target) intensity = 1f;
        }
    }
}
