// Stand-in for the Timeline mod's rig recorder (not to be had here): bone binding and metadata,
// with the three methods that the mod patches kept from being inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace Timeline.WorldRecording.Recorders
{
    public class RigmanagerRecorder
    {
        public RigManager recordingRigManager;
        public Avatar currentRecordingAvatar;
        public Avatar currentPlaybackAvatar;
        // Root of the avatar whose bones are bound.
        public Transform bones;
        public readonly Dictionary<string, string> metadata = new();

        public void AssignAvatarBones(Avatar avatar) => bones = avatar.transform;

        // Poses are not recorded by this stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Capture(float sceneTime) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSave() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Playback(float sceneTime) { }

        public bool TryGetMetadata(string key, out string value) => metadata.TryGetValue(key, out value);
        public void SetMetadata(string key, string value) => metadata[key] = value;
    }
}
