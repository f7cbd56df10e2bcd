using System;
using UnityEngine;

namespace UltimateScan
{
    public partial class UltimateScanPlugin
    {
        /// <summary>
        /// Reads the screen behind a row into _probe, centred on (sx, sy), and averages the pixels
        /// that are not the row's own colour. False when every pixel is the row's own colour.
        /// </summary>
        private bool AverageBehind(float sx, float sy, Color own, out Color behind)
        {
            behind = new Color(0f, 0f, 0f, 1f);
            _probe.ReadPixels(new Rect(sx - _probe.width / 2f, sy - _probe.height / 2f, _probe.width, _probe.height), 0, 0);
            Color[] pixels = _probe.GetPixels();
            float r = 0f, g = 0f, b = 0f;
            int n = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                // The row's own text would pull the average toward its own colour.
                if (Math.Abs(c.r - own.r) + Math.Abs(c.g - own.g) + Math.Abs(c.b - own.b) < 0.03f) continue;
                r += c.r; g += c.g; b += c.b;
                n++;
            }
            if (n == 0) return false;
            behind = new Color(r / n, g / n, b / n, 1f);
            return true;
        }
    }
}
