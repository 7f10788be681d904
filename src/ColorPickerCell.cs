using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// One tappable colour of a ColorPickerGrid: a rounded swatch, a white ring when it is the
    /// pick, and the owner's initial over it when another player holds it.
    /// </summary>
    public sealed class ColorPickerCell : MonoBehaviour
    {
        Image m_Swatch;
        GameObject m_Ring;
        TextMeshProUGUI m_Initial;
        Color m_Color;

        /// <summary>True while another player holds this colour.</summary>
        public bool Taken { get; private set; }

        public static ColorPickerCell Create(Transform parent, ColorPickerGrid grid, int index, float cellSize,
            float swatchSize)
        {
            var root = UIKit.Rect("Colour " + index, parent);
            root.sizeDelta = new Vector2(cellSize, cellSize);
            // A clear hit area the size of the cell, so the gap around the swatch still counts.
            var hit = root.gameObject.AddComponent<Image>();
            hit.color = new Color(1f, 1f, 1f, 0f);
            var cell = root.gameObject.AddComponent<ColorPickerCell>();

            var ring = UIKit.Fill(root, Color.white, "Ring");
            ring.sprite = UIKit.RoundedSprite(Mathf.RoundToInt(cellSize * 0.25f), 4);
            ring.type = Image.Type.Sliced;
            HudStyle.AddOutline(ring, UIKit.Ink, 2f);
            UIKit.Stretch(ring.rectTransform);
            cell.m_Ring = ring.gameObject;
            cell.m_Ring.SetActive(false);

            cell.m_Color = Palette.Get(index);
            cell.m_Swatch = UIKit.Fill(root, cell.m_Color, "Swatch");
            cell.m_Swatch.sprite = UIKit.RoundedSprite(Mathf.RoundToInt(swatchSize * 0.22f));
            cell.m_Swatch.type = Image.Type.Sliced;
            HudStyle.AddOutline(cell.m_Swatch, UIKit.Ink, 2f);
            UIKit.Place(cell.m_Swatch.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(swatchSize, swatchSize));

            cell.m_Initial = UIKit.Title(cell.m_Swatch.transform, "", swatchSize * 0.55f, Color.white,
                TextAlignmentOptions.Center, 0.25f, "Initial");
            UIKit.Stretch(cell.m_Initial.rectTransform);
            cell.m_Initial.gameObject.SetActive(false);

            var button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = hit;
            button.onClick.AddListener(() =>
            {
                Sfx.Play(cell.Taken ? SfxId.Blocked : SfxId.UiClick);
                grid.OnCellClicked(index);
            });
            return cell;
        }

        public void SetSelected(bool selected)
        {
            HudStyle.SetActive(m_Ring, selected);
        }

        /// <summary>Shows the holder's initial over a faded swatch; null frees the cell.</summary>
        public void SetTaken(string ownerInitial)
        {
            Taken = ownerInitial != null;
            MenuWidgets.SetText(m_Initial, ownerInitial ?? "");
            HudStyle.SetActive(m_Initial.gameObject, Taken);
            m_Swatch.color = Taken ? Color.Lerp(m_Color, UIKit.GreyDark, 0.45f) : m_Color;
        }
    }
}
