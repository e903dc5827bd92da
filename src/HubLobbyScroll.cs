/*
 * Scrolls a clipped list upward at 18 units per second. It pauses 2 seconds at the top and 1
 * second at the bottom, then jumps back to the top.
 */
using UnityEngine;

namespace RiskHub
{
    /// <summary>Steadily reveals lobby cards by moving their clipped list upward.</summary>
    public sealed class HubLobbyScroll : MonoBehaviour
    {
        RectTransform content, viewport;
        bool bottom;
        float pause = 2f;

        public void Initialize(RectTransform list, RectTransform mask)
        {
            content = list; viewport = mask; pause = 2f; bottom = false;
            // Stays disabled unless the list is more than half a unit taller than its mask.
            enabled = content.rect.height > viewport.rect.height + .5f;
        }

        public void Advance(float delta)
        {
            if (!content || !viewport) return;
            float range = Mathf.Max(0f, content.rect.height - viewport.rect.height);
            // The range is checked again on every step, because the content may shrink after
            // Initialize.
            if (range <= .5f) return;
            if (pause > 0f) { pause = Mathf.Max(0f, pause - delta); return; }
            if (bottom)
            {
                content.anchoredPosition = new Vector2(0f, 0f);
                bottom = false;
                pause = 2f;
                return;
            }
            // Example: with a 90-unit range, the list reaches the bottom after 5 seconds of
            // movement.
            float position = Mathf.Min(range, content.anchoredPosition.y + delta * 18f);
            content.anchoredPosition = new Vector2(0f, position);
            if (position >= range)
            {
                bottom = true;
                pause = 1f;
            }
        }

        /// <summary>
        /// Caps each frame at 0.1 s, so a stall does not jump the list.
        /// </summary>
        void Update() { Advance(Mathf.Min(Time.unscaledDeltaTime, .1f)); }
    }
}
