using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimDeepWaters
{
    // The tackle panel can be dragged by any part of it that is not a slot or a button.
    // The position it is dropped at is kept as the panel's custom position.
    internal sealed class TacklePanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        private RectTransform _panel;
        private Transform     _slots;
        private bool          _dragging;
        private Vector2       _grab;

        // True while the panel is being dragged.
        public static bool Dragging { get; private set; }

        public void Init(RectTransform panel, Transform slots)
        {
            _panel = panel;
            _slots = slots;
        }

        // Drags that start on the slots or on a button keep their normal job.
        private bool OnSlots(PointerEventData e)
        {
            GameObject hit = e.pointerPressRaycast.gameObject ?? e.pointerCurrentRaycast.gameObject;
            if (hit == null) return false;
            return (_slots != null && hit.transform.IsChildOf(_slots)) || hit.GetComponentInParent<Button>() != null;
        }

        private bool Local(PointerEventData e, out Vector2 p)
        {
            p = Vector2.zero;
            if (_panel == null || !(_panel.parent is RectTransform area)) return false;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out p);
        }

        public void OnBeginDrag(PointerEventData e)
        {
            _dragging = _panel != null && !OnSlots(e) && Local(e, out _);
            if (_dragging && Local(e, out var p)) _grab = p - _panel.anchoredPosition;
            Dragging = _dragging;
        }

        public void OnDrag(PointerEventData e)
        {
            if (_dragging && Local(e, out var p)) _panel.anchoredPosition = p - _grab;
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (!_dragging || _panel == null) return;
            Dragging = _dragging = false;
            TackleUi.CustomPosition = _panel.anchoredPosition;
            Plugin.Log.LogDebug($"Tackle panel moved to {_panel.anchoredPosition}.");
        }

        // Double click clears the custom position.
        public void OnPointerClick(PointerEventData e)
        {
            if (e.clickCount == 2 && !OnSlots(e)) TackleUi.CustomPosition = null;
        }
    }
}
