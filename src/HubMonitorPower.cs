/*
 * Animates a monitor turning on and off. Initialize must run first: it hides the canvas, content
 * and beam and disables the component. SetPower sets a target, and Update then moves amount toward
 * it, taking 0.28 s to turn on and 0.20 s to turn off. Apply squashes the content vertically with
 * a smoothstep curve and fades a thin horizontal beam. Once fully off, Off hides everything and
 * invokes OffCompleted.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RiskHub
{
    /// <summary>Physical monitor power-on/off illusion for non-interactive terminals.</summary>
    public sealed class HubMonitorPower : MonoBehaviour
    {
        Canvas screen;
        RectTransform content;
        Image beam;
        float amount, target;
        bool firstTick;
        /// <summary>
        /// IsOn reports the requested state, not the progress of the animation.
        /// </summary>
        public bool IsOn { get { return target > 0f; } }
        public float Reveal { get { return amount; } }
        public System.Action OffCompleted;

        public void Initialize(Canvas canvas, RectTransform panel)
        {
            screen = canvas; content = panel;
            // A centered pivot makes the vertical squash collapse toward the panel's middle line.
            content.pivot = new Vector2(.5f, .5f);
            content.anchoredPosition = new Vector2(720f, -405f);
            beam = HubUI.Fill(canvas.transform, "PowerBeam", 20f, 403f, 1400f, 4f, new Color(.65f, .95f, 1f, 1f));
            beam.raycastTarget = false;
            beam.gameObject.SetActive(false);
            content.gameObject.SetActive(false);
            canvas.enabled = false;
            amount = target = 0f;
            enabled = false;
        }

        public void SetPower(bool on)
        {
            target = on ? 1f : 0f;
            RestartClock();
            // Switching off while already fully off skips the animation and fires OffCompleted at
            // once.
            if (!on && amount <= 0f)
            {
                Off();
                return;
            }
            screen.enabled = true;
            content.gameObject.SetActive(true);
            beam.transform.SetAsLastSibling();
            enabled = true;
            Apply();
        }

        public void RestartClock() { firstTick = true; }

        void Apply()
        {
            // Smoothstep easing: for example, 0.25 gives 0.15625 and 0.5 gives 0.5. The 0.002
            // minimum keeps the scale above zero.
            float eased = amount * amount * (3f - 2f * amount);
            content.localScale = new Vector3(1f, Mathf.Max(.002f, eased), 1f);
            beam.gameObject.SetActive(amount < .98f);
            // The beam stays fully opaque until amount reaches 2/3, fades to zero at 1, and is
            // hidden from 0.98.
            beam.color = new Color(.65f, .95f, 1f, Mathf.Clamp01((1f - amount) * 3f));
        }

        void Update()
        {
            // The first frame after RestartClock advances by zero, and later frames by at most
            // 0.05 s, so a long frame does not skip the animation.
            float delta = firstTick ? 0f : Mathf.Min(Time.unscaledDeltaTime, .05f);
            firstTick = false;
            amount = Mathf.MoveTowards(amount, target, delta / (target > 0f ? .28f : .20f));
            Apply();
            if (Mathf.Approximately(amount, target))
            {
                enabled = false;
                if (target <= 0f) Off();
                else beam.gameObject.SetActive(false);
            }
        }

        void Off()
        {
            amount = 0f;
            content.gameObject.SetActive(false);
            beam.gameObject.SetActive(false);
            screen.enabled = false;
            enabled = false;
            if (OffCompleted != null) OffCompleted();
        }
    }
}
