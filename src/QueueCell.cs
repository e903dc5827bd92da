using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RiskHub
{
    /// <summary>A queue-panel cell that reports clicks with the pressed button.</summary>
    public sealed class QueueCell : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Receives the button of each click; while it is null, clicks are ignored.
        /// </summary>
        public System.Action<PointerEventData.InputButton> Click;

        public void OnPointerClick(PointerEventData e)
        {
            if (Click != null)
            {
                Click(e.button);
            }
        }
    }

}
