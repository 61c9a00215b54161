/*
 * Keeps one locally recorded marker in static state. Set takes a surface hit point and its normal,
 * derives a point lifted off the surface, and stores both with the capture time and a running
 * count. It then logs and raises Captured. Clear forgets the point but keeps CaptureCount, and the
 * text properties format the stored values for display.
 */
using System;
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// 本地标点：记录一个悬空坐标及其所在的表面坐标。
    /// 这里不会发包，也不会修改游戏世界。
    /// </summary>
    internal static class PingMarker
    {
        /// <summary>
        /// Set catches and logs a handler's exception. However, a throwing handler stops the
        /// handlers after it in the same multicast call.
        /// </summary>
        internal static event Action Captured;
        internal static bool HasPoint { get; private set; }
        internal static Vector3 Point { get; private set; }
        internal static Vector3 SurfacePoint { get; private set; }
        internal static float CapturedAt { get; private set; }
        /// <summary>
        /// This keeps counting across Clear, so a new capture can be told apart from an older one
        /// at the same spot.
        /// </summary>
        internal static int CaptureCount { get; private set; }

        internal static void Set(Vector3 point, Vector3 hitNormal)
        {
            // A zero vector is treated as "no point" and ignored, so a point exactly at the origin
            // cannot be recorded.
            if (!IsFinite(point) || point == Vector3.zero)
            {
                return;
            }
            // A near-zero normal falls back to straight up. Example: point (10,0,0) with normal
            // (0,0,2) normalizes to (0,0,1), giving a floating point of (10, 0.25, 1.1).
            Vector3 normal = hitNormal.sqrMagnitude > 0.001f ? hitNormal.normalized : Vector3.up;
            Vector3 floating = point + normal * 1.1f + Vector3.up * 0.25f;
            if (!IsFinite(floating))
            {
                floating = point + Vector3.up * 1.2f;
            }
            SurfacePoint = point;
            Point = floating;
            HasPoint = true;
            CapturedAt = Time.unscaledTime;
            CaptureCount++;
            Plugin.LogInfo("[标点] 已记录位置 (" + CoordText + ")。");
            Action invoke = Captured;
            if (invoke != null)
            {
                try
                {
                    invoke();
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning("标点回调异常：" + ex.Message);
                }
            }
        }

        internal static void Clear()
        {
            HasPoint = false;
            Point = Vector3.zero;
            SurfacePoint = Vector3.zero;
            CapturedAt = 0f;
        }

        internal static string CoordText
        {
            // The "0.0" format uses the current culture, so the decimal separator can differ
            // between machines.
            get { return Point.x.ToString("0.0") + ", " + Point.y.ToString("0.0") + ", " + Point.z.ToString("0.0"); }
        }

        internal static string SurfaceCoordText
        {
            get { return SurfacePoint.x.ToString("0.0") + ", " + SurfacePoint.y.ToString("0.0") + ", " + SurfacePoint.z.ToString("0.0"); }
        }

        internal static string AgeText
        {
            get
            {
                if (!HasPoint)
                {
                    return "—";
                }
                // The age is clamped at zero and rounded per unit. 59.6 s is still under 60, so it
                // shows as 60 in seconds, and 90 s shows as 2 in minutes.
                float seconds = Mathf.Max(0f, Time.unscaledTime - CapturedAt);
                if (seconds < 60f)
                {
                    return Mathf.RoundToInt(seconds) + " 秒前";
                }
                if (seconds < 3600f)
                {
                    return Mathf.RoundToInt(seconds / 60f) + " 分钟前";
                }
                return Mathf.RoundToInt(seconds / 3600f) + " 小时前";
            }
        }

        internal static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
