/*
 * Converts a Unity colour to HSV and sorts it into a Chinese colour-name label. Brightness is
 * tested first, then saturation, then hue bands, and the label is returned together with the
 * colour's #RRGGBB text.
 */
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// 按 HSV 的明度、饱和度与色相区间把颜色归入一个语义色名，并附带 #RRGGBB 文本，用来筛选/标注玩家。
    /// </summary>
    internal static class ColorCategory
    {
        /// <summary>
        /// The order of the branches matters: darkness wins over everything, and low saturation
        /// wins over hue, so a strongly saturated red with value 0.1 is still labelled black. Pure
        /// red (1,0,0) gives saturation 1 and value 1, so it reaches the hue bands with hue 0.
        /// </summary>
        internal static Info Describe(Color color)
        {
            float hue;
            float saturation;
            float value;
            Color.RGBToHSV(color, out hue, out saturation, out value);
            string category;
            if (value < 0.16f)
            {
                category = "黑色";
            }
            else if (saturation < 0.12f)
            {
                category = value > 0.85f ? "白色" : (value > 0.55f ? "灰色" : "深灰");
            }
            else if (saturation < 0.35f && value > 0.65f)
            {
                category = "浅灰";
            }
            else
            {
                // RGBToHSV reports hue in 0..1, so it is scaled to degrees. Red wraps around both
                // ends of the circle: hue 0.97 becomes 349.2°, which is red.
                float hueDeg = hue * 360f;
                if (hueDeg < 16f || hueDeg >= 340f)
                {
                    category = "红色";
                }
                else if (hueDeg < 42f)
                {
                    category = "橙色";
                }
                else if (hueDeg < 68f)
                {
                    category = "黄色";
                }
                else if (hueDeg < 160f)
                {
                    category = "绿色";
                }
                else if (hueDeg < 195f)
                {
                    category = "青色";
                }
                else if (hueDeg < 255f)
                {
                    category = "蓝色";
                }
                else if (hueDeg < 290f)
                {
                    category = "紫色";
                }
                else
                {
                    category = "粉色";
                }
            }

            // ToHtmlStringRGB leaves out alpha, so two colours that differ only in alpha get the
            // same Hex text.
            return new Info
            {
                Name = category,
                Hex = "#" + ColorUtility.ToHtmlStringRGB(color)
            };
        }

        internal sealed class Info
        {
            internal string Name;
            internal string Hex;
        }
    }
}
