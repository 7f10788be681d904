// Stand-in for UnityEngine.EventSystems' input modules (no Unity here): BaseInput over UnityEngine.Input and the
// standalone module turning the mouse into enter/exit, down/up/click, drag and scroll events.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    // What an input module reads; override it (inputOverride) to drive the UI from another pointer.
    public class BaseInput : UIBehaviour
    {
        public virtual Vector2 mousePosition => Input.mousePosition;
        public virtual Vector2 mouseScrollDelta => Input.mouseScrollDelta;
        public virtual bool mousePresent => Input.mousePresent;
        public virtual bool touchSupported => Input.touchSupported;
        public virtual int touchCount => Input.touchCount;
        public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
        public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        BaseInput m_DefaultInput;

        public BaseInput inputOverride { get; set; }
        public BaseInput input
        {
            get
            {
                if (inputOverride != null) return inputOverride;
                if (m_DefaultInput == null)
                {
                    foreach (var b in GetComponents<BaseInput>())
                        if (b != null && b.GetType() == typeof(BaseInput)) { m_DefaultInput = b; break; }
                    if (m_DefaultInput == null) m_DefaultInput = gameObject.AddComponent<BaseInput>();
                }
                return m_DefaultInput;
            }
        }
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => false;

        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (var r in candidates) if (r.gameObject != null) return r;
            return new RaycastResult();
        }

        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (var t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (var t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }

        // Exit events up from the old hovered object and enter events up to the new one, below their common root.
        protected void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnterTarget == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newEnterTarget && newEnterTarget) return;
            var commonRoot = FindCommonRoot(data.pointerEnter, newEnterTarget);
            if (data.pointerEnter != null)
            {
                for (var t = data.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = newEnterTarget;
            for (var t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(t.gameObject);
            }
        }
    }

    // Mouse only (no touch, no keyboard navigation): left, right and middle buttons share one raycast per frame.
    public class StandaloneInputModule : BaseInputModule
    {
        readonly PointerEventData[] m_Mouse = new PointerEventData[3];

        /// <summary>
        /// Only the mouse ids -1 to -3 are answered here; Unity's module also looks up touch
        /// pointers by finger id, which always give false in this stub.
        /// </summary>
        public override bool IsPointerOverGameObject(int pointerId)
        {
            int i = -1 - pointerId;
            return i >= 0 && i < 3 && m_Mouse[i] != null && m_Mouse[i].pointerEnter != null;
        }

        public override void DeactivateModule()
        {
            var left = m_Mouse[0];
            if (left != null) HandlePointerExitAndEnter(left, null);
            var es = eventSystem;
            if (es != null && es.currentSelectedGameObject != null) es.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Unity's module returns early when the application lacks focus on platforms that ignore
        /// events then; this stub always processes.
        /// </summary>
        public override void Process()
        {
            var es = eventSystem;
            bool fresh = m_Mouse[0] == null;
            for (int i = 0; i < 3; i++)
                if (m_Mouse[i] == null)
                    m_Mouse[i] = new PointerEventData(es) { pointerId = -1 - i, button = (PointerEventData.InputButton)i };

            var left = m_Mouse[0];
            left.Reset();
            Vector2 pos = input.mousePosition;
            if (fresh) left.position = pos;
            if (Cursor.lockState == CursorLockMode.Locked) { left.position = new Vector2(-1f, -1f); left.delta = Vector2.zero; }
            else { left.delta = pos - left.position; left.position = pos; }
            left.scrollDelta = input.mouseScrollDelta;
            es.RaycastAll(left, m_RaycastResultCache);
            left.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
            m_RaycastResultCache.Clear();
            for (int i = 1; i < 3; i++)
            {
                var d = m_Mouse[i];
                d.Reset();
                // pointerEnter is not copied from the left button here, unlike Unity's CopyFromTo,
                // so the right and middle pointers never report a hovered object and
                // IsPointerOverGameObject(-2) and (-3) give false.
                d.position = left.position; d.delta = left.delta; d.scrollDelta = left.scrollDelta;
                d.pointerCurrentRaycast = left.pointerCurrentRaycast;
            }

            for (int i = 0; i < 3; i++)
            {
                ProcessPress(m_Mouse[i], input.GetMouseButtonDown(i), input.GetMouseButtonUp(i));
                if (i == 0) HandlePointerExitAndEnter(left, Cursor.lockState == CursorLockMode.Locked ? null : left.pointerCurrentRaycast.gameObject);
                ProcessDrag(m_Mouse[i]);
            }

            if (left.IsScrolling())
            {
                var scrollHandler = ExecuteEvents.GetEventHandler<IScrollHandler>(left.pointerCurrentRaycast.gameObject);
                ExecuteEvents.ExecuteHierarchy(scrollHandler, left, ExecuteEvents.scrollHandler);
            }
        }

        void ProcessPress(PointerEventData data, bool pressed, bool released)
        {
            var currentOverGo = data.pointerCurrentRaycast.gameObject;
            if (pressed)
            {
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.useDragThreshold = true;
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;

                // A press on anything that cannot take the selection clears the current one.
                var es = eventSystem;
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo) != es.currentSelectedGameObject)
                    es.SetSelectedGameObject(null, data);

                var newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, data, ExecuteEvents.pointerDownHandler);
                var newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (newPressed == null) newPressed = newClick;
                float time = Time.unscaledTime;
                if (newPressed == data.lastPress) data.clickCount = time - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
                else data.clickCount = 1;
                data.pointerPress = newPressed;
                data.rawPointerPress = currentOverGo;
                data.pointerClick = newClick;
                data.clickTime = time;
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
                if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            }
            if (released)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                // A click only when released over the object that took the press.
                if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
                    ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
                if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.ExecuteHierarchy(currentOverGo, data, ExecuteEvents.dropHandler);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
                data.pointerClick = null;
                if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                data.dragging = false;
                data.pointerDrag = null;
                // Only the left button's data refreshes hover on release here; Unity runs this
                // refresh for every button's data.
                if (data.button == PointerEventData.InputButton.Left && currentOverGo != data.pointerEnter)
                {
                    HandlePointerExitAndEnter(data, null);
                    HandlePointerExitAndEnter(data, currentOverGo);
                }
            }
        }

        void ProcessDrag(PointerEventData data)
        {
            if (!data.IsPointerMoving() || Cursor.lockState == CursorLockMode.Locked || data.pointerDrag == null) return;
            if (!data.dragging)
            {
                float threshold = eventSystem.pixelDragThreshold;
                if (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= threshold * threshold)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
            }
            if (data.dragging)
            {
                // Once dragging, the press is over: its up event goes out and no click follows.
                if (data.pointerPress != data.pointerDrag)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                    data.rawPointerPress = null;
                }
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
        }
    }
}
