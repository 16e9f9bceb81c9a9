/*
 * Harmony patches that record and replay avatar scale with Timeline's rig recorder. During
 * capture, the prefix rebinds bones when the rig's avatar instance has changed, as happens after
 * each resize swap. The postfix then appends the avatar's world scale to that recorder's
 * ScaleTrack. On save the track is encoded into recorder metadata. On playback the track is
 * decoded from metadata once and the scale it gives for the scene time is applied to the playback
 * avatar.
 */
using HarmonyLib;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineScaleFix
{
    [HarmonyPatch(typeof(RigmanagerRecorder), nameof(RigmanagerRecorder.Capture))]
    internal static class CapturePatch
    {
        private static void Prefix(RigmanagerRecorder __instance)
        {
            try
            {
                var rig = __instance.recordingRigManager;
                if (rig == null) return;
                var cur = rig.avatar;
                if (!cur) return;
                var prev = __instance.currentRecordingAvatar;
                // Compares native pointers; with no previous avatar the pointer is zero, so the
                // first capture with an avatar also retargets.
                var prevPtr = prev != null ? prev.Pointer : System.IntPtr.Zero;
                if (cur.Pointer == prevPtr) return;
                __instance.AssignAvatarBones(cur);
                __instance.currentRecordingAvatar = cur;
                Main.Log.Msg("Avatar instance changed mid-recording, retargeted bones");
            }
            catch (System.Exception e) { Main.Log.Error($"Retarget failed: {e}"); }
        }

        private static void Postfix(RigmanagerRecorder __instance, float sceneTime)
        {
            var rig = __instance.recordingRigManager;
            if (rig == null) return;
            var avatar = rig.avatar;
            if (!avatar) return;
            // The x component of the world scale stands for the uniform scale; zero or negative
            // readings are skipped.
            float s = avatar.transform.lossyScale.x;
            if (s <= 0.0001f) return;
            var track = Main.Tracks.GetValue(__instance, _ => new());
            track.Add(sceneTime, s);
        }
    }

    [HarmonyPatch(typeof(RigmanagerRecorder), nameof(RigmanagerRecorder.OnSave))]
    internal static class SavePatch
    {
        private static void Postfix(RigmanagerRecorder __instance)
        {
            // Nothing is written for a recorder that never captured a scale.
            if (Main.Tracks.TryGetValue(__instance, out var track) && track.Times.Count > 0)
                Meta.Set(__instance, Main.MetaKey, track.Encode());
        }
    }

    [HarmonyPatch(typeof(RigmanagerRecorder), nameof(RigmanagerRecorder.Playback))]
    internal static class PlaybackPatch
    {
        private static void Prefix(RigmanagerRecorder __instance, float sceneTime)
        {
            var avatar = __instance.currentPlaybackAvatar;
            if (!avatar) return;
            var track = Main.Tracks.GetValue(__instance, _ => new());
            if (!track.LoadAttempted)
            {
                track.LoadAttempted = true;
                if (Meta.TryGet(__instance, Main.MetaKey, out var enc)) track.Decode(enc);
            }
            if (!track.TryEvaluate(sceneTime, out float target) || target <= 0.0001f) return;
            var tr = avatar.transform;
            // Local scale is chosen so the world scale equals the target, e.g. target 1.5 under a
            // parent of 0.5 gives local 3; an unusable parent scale counts as 1.
            float parentX = tr.parent ? tr.parent.lossyScale.x : 1f;
            if (parentX <= 0.0001f) parentX = 1f;
            tr.localScale = Vector3.one * (target / parentX);
        }
    }
}
