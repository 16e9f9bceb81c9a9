/*
 * ScaleTrack holds a step function of scale over time as parallel lists with strictly increasing
 * times. Add keeps only changes, and TryEvaluate returns the value of the last sample at or before
 * a time. Encode and Decode turn the track into "time:value" pairs joined by ';' using invariant
 * culture. Meta reaches the recorder's metadata methods by reflection and treats an empty or
 * "NONE" value as absent.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineScaleFix
{
    internal class ScaleTrack
    {
        public readonly List<float> Times = new();
        public readonly List<float> Values = new();
        public bool LoadAttempted;

        public void Add(float t, float v)
        {
            if (Times.Count > 0)
            {
                // Non-increasing times are dropped to keep the lists sorted for BinarySearch;
                // values within 0.001 of the last one are dropped as unchanged.
                if (t <= Times[^1]) return;
                if (Mathf.Abs(Values[^1] - v) < 0.001f) return;
            }
            Times.Add(t);
            Values.Add(v);
        }

        public bool TryEvaluate(float t, out float v)
        {
            v = 1f;
            if (Times.Count == 0) return false;
            int i = Times.BinarySearch(t);
            // E.g. times [0, 2, 5] and t = 3: BinarySearch returns ~2, so i becomes 1 and the
            // value from time 2 is used; a t before the first sample clamps to index 0.
            if (i < 0) i = ~i - 1;
            if (i < 0) i = 0;
            v = Values[i];
            return true;
        }

        public string Encode()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Times.Count; i++)
            {
                if (i > 0) sb.Append(';');
                // E.g. time 1.5 and value 1.2 become "1.500:1.2000".
                sb.Append(Times[i].ToString("0.000", CultureInfo.InvariantCulture)).Append(':').Append(Values[i].ToString("0.0000", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the track contents and skips malformed pairs; times are not re-sorted or
        /// checked.
        /// </summary>
        public void Decode(string s)
        {
            Times.Clear(); Values.Clear();
            foreach (var pair in s.Split(';'))
            {
                var parts = pair.Split(':');
                if (parts.Length != 2) continue;
                if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float t)
                 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                { Times.Add(t); Values.Add(v); }
            }
        }
    }

    internal static class Meta
    {
        private static readonly MethodInfo GetM = AccessTools.Method(typeof(RigmanagerRecorder), "TryGetMetadata");
        private static readonly MethodInfo SetM = AccessTools.Method(typeof(RigmanagerRecorder), "SetMetadata");

        public static bool TryGet(RigmanagerRecorder r, string key, out string value)
        {
            value = null;
            if (GetM == null) return false;
            // The null slot receives the out parameter, which Invoke writes back into args.
            var args = new object[] { key, null };
            GetM.Invoke(r, args);
            value = args[1] as string;
            return !string.IsNullOrEmpty(value) && value != "NONE";
        }

        public static void Set(RigmanagerRecorder r, string key, string value)
        {
            // Log may still be null if this runs before the mod is initialised.
            if (SetM == null) { Main.Log?.Error("SetMetadata not found"); return; }
            SetM.Invoke(r, new object[] { key, value });
        }
    }
}
