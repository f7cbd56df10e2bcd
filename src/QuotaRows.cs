using TMPro;
using UnityEngine;

namespace UltimateScan
{
    static partial class QuotaTracker
    {
        /// <summary>
        /// One HUD row: a copy of the template under the template's own parent, y units below or
        /// above it. The copy's local position is handed out as the base that Refresh adds the
        /// offsets to.
        /// </summary>
        static GameObject MakeRow(GameObject template, out TextMeshProUGUI text, float y, out Vector3 basePos)
        {
            var row = UnityEngine.Object.Instantiate(template, template.transform.parent);
            var p = template.transform.localPosition;
            basePos = new Vector3(p.x, p.y + y, p.z);
            row.transform.localPosition = basePos;
            // Null when the template holds no text; Tick then builds the pair again later.
            text = row.GetComponentInChildren<TextMeshProUGUI>();
            return row;
        }
    }
}
