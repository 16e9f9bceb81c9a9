/*
 * Mod entry point that stores the logger, builds the resizer menu, runs the resizer every frame
 * and holds scale tracks weakly keyed by recorder.
 */
using System.Runtime.CompilerServices;
using Timeline.WorldRecording.Recorders;

namespace TimelineScaleFix
{
    public class Main : MelonLoader.MelonMod
    {
        internal const string MetaKey = "avatarscale";
        internal static readonly ConditionalWeakTable<RigmanagerRecorder, ScaleTrack> Tracks = new();
        internal static MelonLoader.MelonLogger.Instance Log;
        public override void OnInitializeMelon() { Log = LoggerInstance; AvatarResizer.Init(); }
        public override void OnUpdate() => AvatarResizer.Tick();
    }
}
