using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace WeTank
{
    // A grid of tappable colour cells, one per palette colour. A cell that another player has
    // taken shows that player's initial. Tapping a cell raises Picked. Pure UI: the owner tells
    // the grid what to show.
    public sealed class ColorPickerGrid : MonoBehaviour
    {
        public System.Action<int> Picked;

        ColorPickerCell[] m_Cells = new ColorPickerCell[0];
        /// <summary>
        /// -1 means no cell is selected.
        /// </summary>
        public int Selected { get; private set; } = -1;

        // The grid sizes itself, so it also fits a parent that isn't auto-laid-out; columns sets
        // how many cells go in each row.
        public static ColorPickerGrid Create(Transform parent, float cellSize, float swatchSize, float spacing,
            int columns = 5, string name = "Colours")
        {
            // At least one column is kept, which avoids a division by zero in the row count.
            columns = Mathf.Max(1, columns);
            var gridRect = UIKit.Rect(name, parent);
            // Ceiling division. For example, 12 colours in 5 columns gives 3 rows.
            int rows = (Palette.Count + columns - 1) / columns;
            // Cells plus the gaps between them. For example, 5 cells of 80 with spacing 10 gives
            // 440.
            float width = columns * cellSize + (columns - 1) * spacing;
            float height = rows * cellSize + (rows - 1) * spacing;
            gridRect.sizeDelta = new Vector2(width, height);
            UIKit.Size(gridRect, width, height);
            var grid = gridRect.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(cellSize, cellSize);
            grid.spacing = new Vector2(spacing, spacing);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperLeft;
            var picker = gridRect.gameObject.AddComponent<ColorPickerGrid>();
            picker.m_Cells = new ColorPickerCell[Palette.Count];
            for (int i = 0; i < Palette.Count; i++)
            {
                picker.m_Cells[i] = ColorPickerCell.Create(gridRect, picker, i, cellSize, swatchSize);
            }
            return picker;
        }

        public void SetSelected(int index)
        {
            Selected = index;
            for (int i = 0; i < m_Cells.Length; i++)
            {
                // An index that matches no cell, such as -1, clears the highlight on every cell.
                m_Cells[i].SetSelected(i == index);
            }
        }

        public void SetTaken(int index, string ownerInitial)
        {
            // Out-of-range indices are ignored rather than throwing.
            if (index < 0 || index >= m_Cells.Length) return;
            m_Cells[index].SetTaken(ownerInitial);
        }

        public void ClearTaken()
        {
            for (int i = 0; i < m_Cells.Length; i++)
            {
                // Passing null marks the cell as free.
                m_Cells[i].SetTaken(null);
            }
        }

        public bool IsTaken(int index)
        {
            return index >= 0 && index < m_Cells.Length && m_Cells[index].Taken;
        }

        internal void OnCellClicked(int index)
        {
            // Taken cells are not filtered out here; the owner can check IsTaken before acting on
            // the pick.
            Picked?.Invoke(index);
        }
    }
}
