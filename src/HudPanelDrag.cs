/*
 * Passes Unity EventSystem drag callbacks on to the assigned HudPanel: begin, move, and end with a
 * quiet click. Each callback does nothing while Panel is unassigned.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeTank
{
    /// <summary>Drag handle that moves its HUD panel.</summary>
    public sealed class HudPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IPointerDownHandler, IEndDragHandler
    {
        public HudPanel Panel;

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        /// <summary>
        /// OnBeginDrag runs only after the pointer has passed the drag threshold, so the drag is
        /// anchored at the press point and then catches up to where the pointer is now.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (Panel != null)
            { Panel.BeginDrag(eventData.pressPosition); Panel.DragTo(eventData.position); }
        }

        public void OnDrag(PointerEventData eventData) { if (Panel != null) Panel.DragTo(eventData.position); }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (Panel != null)
            { Panel.EndDrag(); Sfx.Play(SfxId.UiClick, null, 0.5f); }
        }
    }
}
