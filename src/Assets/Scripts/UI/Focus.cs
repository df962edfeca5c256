/*
 * Moves the EventSystem selection for keyboard and controller players. Tick checks whether the
 * current selection is missing, inactive or no longer usable, and only on a navigation or submit
 * key press hands off to First. First is scoped to the transform of the ModalGuard with the
 * highest Order. First picks the highest, then leftmost, usable control by a weighted position
 * score, using the same interactability test as Tick. Clear drops the selection; ModalGuard calls
 * it when a modal is destroyed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlsaTor
{
    //  Keyboard and controller input for a tap-first UI.
    //  On touch devices, no focus highlight ever appears.
    public static class Focus
    {
        /// <summary>
        /// A control must be active, enabled and interactable, and every CanvasGroup from its own
        /// object upward must be interactable; the walk stops after a group that ignores parent
        /// groups, because groups above it no longer apply.
        /// </summary>
        static bool Usable(Selectable s)
        {
            if (s == null || !s.isActiveAndEnabled || !s.IsInteractable()) return false;
            foreach (var g in s.GetComponentsInParent<CanvasGroup>())
            {
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        /// <summary>First usable control, top-to-bottom then left-to-right.</summary>
        public static void First(Transform root = null)
        {
            var es = EventSystem.current;
            if (es == null) return;
            Selectable best = null;
            float bestScore = float.MaxValue;
            foreach (var s in Selectable.allSelectablesArray)
            {
                if (!Usable(s)) continue;
                if (root != null && !s.transform.IsChildOf(root)) continue;
                // Typing fields are skipped, so when the only usable controls are fields, nothing
                // gets selected and the old selection stays.
                if (s is InputField) continue;  //  typing fields aren't menu stops
                var p = s.transform.position;
                // A higher y lowers the score, and y counts four times as much as x, so a control
                // one unit higher wins unless it is more than four units further right. For
                // example, (0,2) scores -8 and (5,1) scores 1, so the upper one is chosen.
                float score = -p.y * 4 + p.x;
                if (score < bestScore) { bestScore = score; best = s; }
            }
            if (best != null) es.SetSelectedGameObject(best.gameObject, new BaseEventData(es));
        }

        public static void Clear()
        {
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(null);
        }

        /// <summary>When focus is lost and a navigation key is pressed, focus the first control of the front modal.</summary>
        public static void Tick()
        {
            var es = EventSystem.current;
            if (es == null) return;
            var sel = es.currentSelectedGameObject;
            bool lost;
            if (sel != null && sel.activeInHierarchy)
            {
                var s = sel.GetComponent<Selectable>();
                // An object without a Selectable still counts as held; only a Selectable that
                // stopped being usable counts as lost.
                lost = s != null && !Usable(s);
            }
            else lost = true;
            if (!lost) return;
            if (!(Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
                || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
                || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0)
                || Input.GetKeyDown(KeyCode.Tab))) return;
            // Guard orders start at 1, so with no ModalGuard present root stays null and First
            // searches every selectable. Ties keep the guard found first.
            Transform root = null;
            int order = 0;
            foreach (var g in Object.FindObjectsByType<ModalGuard>(FindObjectsSortMode.None))
                if (g.Order > order) { order = g.Order; root = g.transform; }
            First(root);
        }
    }
}
