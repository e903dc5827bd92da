/*
 * Lets a queue row be dragged with the pointer and dropped beside another row, handing the reorder
 * to HubQueue.MoveEntry. Dragging lifts the row above its siblings and enlarges it. On release,
 * the nearest other row within 80 units decides the target and the side; otherwise the row returns
 * to where it started.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RiskHub
{
    /// <summary>
    /// Eintrag per Zug umsortieren: ziehen, an der Zielposition loslassen.
    /// </summary>
    public sealed class QueueDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public QueueDraft Entry;
        public RectTransform Area;
        /// <summary>
        /// Position and sibling index from before the drag, used to put the row back when no target
        /// is found.
        /// </summary>
        private Vector2 start;
        private int sibling;

        private RectTransform Rt { get { return (RectTransform)transform; } }

        public void OnBeginDrag(PointerEventData e)
        {
            start = Rt.anchoredPosition;
            sibling = transform.GetSiblingIndex();
            // The last sibling draws on top of the other rows while dragged.
            transform.SetAsLastSibling();
            transform.localScale = Vector3.one * 1.15f;
        }

        public void OnDrag(PointerEventData e)
        {
            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)transform.parent, e.position, e.pressEventCamera, out local))
            {
                // Centres the row on the pointer, treating the row's position as its top-left
                // corner.
                Rt.localPosition = new Vector3(local.x - Rt.rect.width * 0.5f,
                    local.y + Rt.rect.height * 0.5f, 0f);
            }
        }

        public void OnEndDrag(PointerEventData e)
        {
            transform.localScale = Vector3.one;

            Vector2 local;
            QueueDrag best = null;
            float bestDelta = float.MaxValue;
            bool after = false;

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)transform.parent, e.position, e.pressEventCamera, out local))
            {
                foreach (Transform row in transform.parent)
                {
                    QueueDrag other = row.GetComponent<QueueDrag>();
                    if (!other || other == this)
                    {
                        continue;
                    }

                    RectTransform r = (RectTransform)row;
                    // Centre of the other row under the same top-left convention.
                    Vector2 c = (Vector2)r.localPosition + new Vector2(r.rect.width * 0.5f, -r.rect.height * 0.5f);
                    Vector2 d = c - local;

                    if (d.sqrMagnitude < bestDelta)
                    {
                        bestDelta = d.sqrMagnitude;
                        best = other;
                        // Dropping right of the nearest row's centre places the entry after it,
                        // otherwise before it.
                        after = local.x > c.x;
                    }
                }
            }

            // 6400 is 80 squared: a pointer 50 units from the nearest centre gives 2500 and moves
            // the entry, while one 90 units away gives 8100 and snaps back.
            if (best != null && bestDelta < 6400f)
            {
                HubQueue.MoveEntry(Entry, best.Entry, after);
            }
            else
            {
                Rt.anchoredPosition = start;
                transform.SetSiblingIndex(sibling);
            }
        }
    }
}
