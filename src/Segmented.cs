/*
 * Keeps one button selected out of Buttons, showing the chosen one blue and the rest grey. It can
 * also report the choice through OnSelect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    public sealed class Segmented : MonoBehaviour
    {
        public readonly List<Button> Buttons = new List<Button>();
        public int Selected { get; private set; } = -1;
        public Action<int> OnSelect;

        public void Select(int index, bool notify)
        {
            // The index is stored without a range check. An index outside the list, such as the
            // initial -1, turns every button grey.
            Selected = index;
            for (int i = 0; i < Buttons.Count; i++)
            {
                bool on = i == index;
                UIKit.SetButtonColors(Buttons[i],
                    on ? UIKit.Blue : UIKit.Grey,
                    on ? UIKit.BlueDark : UIKit.GreyDark);
            }
            if (notify) OnSelect?.Invoke(index);
        }

        public void SetInteractable(bool interactable)
        {
            foreach (var b in Buttons) b.interactable = interactable;
        }
    }
}
