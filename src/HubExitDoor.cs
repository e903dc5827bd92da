/*
 * Builds a door from primitive cubes with a world-space sign, tells whether the local body stands
 * in front of the door and faces it, and leaves the session. Build must run before Targeted can
 * return true, because it stores the panel transform that Targeted measures against; a later Build
 * replaces that reference. Activate submits the disconnect console command.
 */
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RiskHub
{
    /// <summary>
    /// Die Tür zurück ins Hauptmenü.
    /// </summary>
    public static class HubExitDoor
    {
        /// <summary>
        /// The only part of the door that keeps a collider; once it is destroyed Unity's null check
        /// turns false and Targeted returns false.
        /// </summary>
        private static Transform panel;

        public static void Build(Transform root, Material frameMat, Material darkMat, Material lightMat)
        {
            GameObject anchor = new GameObject("RiskHubExitDoor");
            anchor.transform.SetParent(root, false);
            // Positions are local to root, so the door moves with whatever root is passed in.
            anchor.transform.localPosition = new Vector3(-1.5f, 0f, -29.72f);

            // Only the panel keeps its collider; frame, seam and header are visual only.
            Cube(anchor.transform, "Frame", new Vector3(0f, 1.7f, 0f), new Vector3(2.6f, 3.4f, 0.12f), frameMat, false);
            panel = Cube(anchor.transform, "Panel", new Vector3(0f, 1.6f, 0.05f), new Vector3(2.1f, 3.1f, 0.12f), darkMat, true);
            Cube(anchor.transform, "Seam", new Vector3(0f, 1.6f, 0.115f), new Vector3(0.03f, 3.0f, 0.01f), lightMat, false);
            Cube(anchor.transform, "Header", new Vector3(0f, 3.5f, 0.07f), new Vector3(2.6f, 0.06f, 0.06f), lightMat, false);

            Canvas sign = HubUI.WorldCanvas(anchor.transform, "ExitSign", new Vector3(0f, 3.85f, 0.08f),
                Quaternion.Euler(0f, 180f, 0f), 2.4f, 0.4f);
            sign.GetComponent<RectTransform>().sizeDelta = new Vector2(HubUI.W, 240f);
            // The canvas is 240 units tall and scaled by 1/600, giving a sign 0.4 world units
            // high.
            sign.transform.localScale = Vector3.one / 600f;
            HubUI.Text(sign.transform, "Label", "HAUPTMENÜ", 0f, 0f, HubUI.W, 240f, 150,
                HubUI.White, TMPro.TextAlignmentOptions.Center);
        }

        private static Transform Cube(Transform parent, string name, Vector3 pos, Vector3 size, Material mat, bool collider)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // Every part is put on the game's world layer.
            go.layer = RoR2.LayerIndex.world.intVal;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            if (!collider)
            {
                // Decorative parts lose the collider that CreatePrimitive adds.
                Object.Destroy(go.GetComponent<Collider>());
            }

            return go.transform;
        }

        /// <summary>
        /// Schaut der eigene Körper die Tür an und steht davor?
        /// </summary>
        public static bool Targeted()
        {
            Plugin plugin = Plugin.Instance;
            if (!Plugin.Active || !plugin || !plugin.Body || !panel)
            {
                return false;
            }

            CharacterBody body = plugin.Body;
            Vector3 to = panel.position - body.corePosition;
            // Height is dropped, so only horizontal distance and direction count.
            to.y = 0f;
            // Beyond 3.6 units horizontally the door is not targeted regardless of aim.
            if (to.magnitude > 3.6f)
            {
                return false;
            }

            // Without an input bank the body's facing is used as the aim.
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            aim.y = 0f;
            // A dot above 0.55 between unit vectors means the aim lies within about 57 degrees of
            // the direction to the panel; a nearly vertical aim has almost no horizontal part and
            // fails the length check.
            return aim.sqrMagnitude > 0.0001f && Vector3.Dot(aim.normalized, to.normalized) > 0.55f;
        }

        public static void Activate()
        {
            // Die normale Trennung, ohne Nachfrage.
            Console.instance.SubmitCmd(null, "disconnect", false);
        }
    }
}
