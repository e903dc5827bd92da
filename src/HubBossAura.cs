/*
 * Builds a glowing particle cloud around a character's model. Attach picks the biggest visible
 * mesh, parents a new object with a ParticleSystem to it, and scales emission from that mesh's
 * surface by the mesh's size. All auras share one material, which Mat creates on first use with a
 * procedurally drawn soft round texture. The HubBossAura component on the new object marks the
 * model, so repeated Attach calls add nothing.
 */
using RoR2;
using UnityEngine;

namespace RiskHub
{
    // Weiche violette Partikel-Aura für Bosse; Material und Textur werden
    // zur Laufzeit erzeugt
    public sealed class HubBossAura : MonoBehaviour
    {
        /// <summary>
        /// Created on the first Mat call and reused by every aura afterwards.
        /// </summary>
        static Material mat;

        /// <summary>
        /// Copies the default material of a throwaway SpriteRenderer, then gives it a 64×64 radial
        /// falloff whose alpha is (1 − distance/32)^1.8 from the centre (31.5, 31.5). A pixel
        /// beside the centre gets about 0.96, one at the edge midline about 0.0006, and corners
        /// beyond distance 32 get 0.
        /// </summary>
        static Material Mat()
        {
            if (mat) return mat;
            var go = new GameObject("tmp");
            var sr = go.AddComponent<SpriteRenderer>();
            mat = new Material(sr.sharedMaterial);
            mat.name = "RiskHubBossAura";
            Object.Destroy(go);
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var cols = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 32f;
                    float v = Mathf.Pow(Mathf.Clamp01(1f - d), 1.8f);
                    cols[y * 64 + x] = new Color(1, 1, 1, v);
                }
            tex.SetPixels(cols);
            tex.Apply();
            mat.mainTexture = tex;
            return mat;
        }

        /// <summary>
        /// Returns early if the body has no model, the model already carries an aura, or no enabled
        /// MeshRenderer or SkinnedMeshRenderer exists. Otherwise the renderer with the largest
        /// bounds diagonal becomes the host, and that diagonal drives every size-dependent setting
        /// below.
        /// </summary>
        public static void Attach(CharacterBody body)
        {
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model || model.GetComponentInChildren<HubBossAura>()) return;
            Renderer host = null;
            float size = 0f;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer) || !renderer.enabled) continue;
                float s = renderer.bounds.size.magnitude;
                if (s > size) { size = s; host = renderer; }
            }
            if (!host) return;

            var aura = new GameObject("RiskHubBossAura");
            aura.transform.SetParent(host.transform, false); // folgt der Animation
            aura.AddComponent<HubBossAura>();
            var ps = aura.AddComponent<ParticleSystem>();
            // Stopped and cleared so the system first runs with the finished configuration when
            // Play is called at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // World simulation leaves particles behind as the boss moves instead of dragging them
            // along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            // A diagonal of 0.8 gives 1.5, and one of 60 gives 40.
            float boxSize = Mathf.Clamp(size, 1.5f, 40f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.15f * boxSize);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * boxSize, 0.11f * boxSize);
            main.gravityModifier = -0.08f;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.7f, 0.45f, 1f, 0.8f), new Color(0.55f, 0.35f, 1f, 0.7f));

            var emission = ps.emission;
            // 40 particles per second per unit of boxSize, limited to 80–500: boxSize 1.5 gives
            // 80, 5 gives 200, and 40 gives 500.
            emission.rateOverTime = Mathf.Clamp(40f * boxSize, 80f, 500f);

            var shape = ps.shape;
            shape.enabled = true;
            if (host is SkinnedMeshRenderer)
            {
                shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                shape.skinnedMeshRenderer = (SkinnedMeshRenderer)host;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = (MeshRenderer)host;
            }
            // Particles leave the host surface pushed out along the normals by 2% of boxSize. Mesh
            // colours are ignored so the start colours apply.
            shape.normalOffset = 0.02f * boxSize;
            shape.useMeshColors = false;

            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var grad = new Gradient();
            // Particles fade in to alpha 0.9 by 15% of their life and fade out to 0 at its end,
            // while shifting from pale to deep violet.
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.92f, 0.8f, 1f), 0f),
                    new GradientColorKey(new Color(0.7f, 0.5f, 1f), 0.4f),
                    new GradientColorKey(new Color(0.5f, 0.35f, 1f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.9f, 0.15f),
                    new GradientAlphaKey(0f, 1f),
                });
            colorOverLifetime.color = grad;

            var sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.2f));

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.08f * boxSize;
            noise.frequency = 1.2f;

            var psRenderer = aura.GetComponent<ParticleSystemRenderer>();
            psRenderer.sharedMaterial = Mat();
            psRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            psRenderer.sortingFudge = -10f;

            ps.Play();
        }
    }
}
