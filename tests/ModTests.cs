/*
 * xUnit tests that load the mod once through a shared Game host and drive it with menu elements,
 * key presses and frame waits. Every test starts from a fresh level with the resizer enabled. The
 * tests then check the rig's avatar instance and world scale, the gear scales, hair visibility and
 * slider value, plus the recorder's bones, metadata and the mod's ScaleTrack. Time advances only
 * through Game.Wait, 1/60 s a frame, so each wait below is a frame count: 0.1 s is 6 frames and
 * 0.5 s is 30.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Timeline.WorldRecording.Recorders;
using TimelineScaleFix;
using UnityEngine;
using Xunit;

// The mod keeps static state and is loaded once, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModTests
{
    /// <summary>
    /// Static so that the patches and OnInitializeMelon run once for all tests; an instance field
    /// would load the mod again for every test.
    /// </summary>
    private static readonly Game Game = new();

    // Each test starts in a new level, past the level's gear reset and any own-swap window.
    public ModTests()
    {
        // Using the bool element flips it, so it is used only when off, for example after
        // DisablingResizer left it disabled.
        if (!AvatarResizer.Enabled) Game.Menu("Resizer Enabled");
        Game.Level();
        Game.Wait(0.6f);
    }

    /// <summary>
    /// World scale, so any scale the mod puts on a parent counts too.
    /// </summary>
    private static float AvatarScale => Game.Rig.avatar.transform.lossyScale.x;

    /// <summary>
    /// Seven values in order: four body slots, the pull cord, then the two magazines in the first
    /// slot.
    /// </summary>
    private static float[] Gear() => Game.Rig.inventory.bodySlots.Select(s => s.transform.localScale.x)
        .Append(Game.Rig.physicsRig.GetComponentInChildren<PullCordDevice>().transform.localScale.x)
        .Concat(Game.Rig.inventory.bodySlots[0].GetComponentInChildren<InventoryAmmoReceiver>()._magazineArts.Select(m => m.transform.localScale.x))
        .ToArray();

    private static void Resize(string scale)
    {
        Game.Menu("Avatar Scale " + scale);
        Game.Menu("Apply");
        // Six frames, enough for a load posted by Apply to finish on the next frame.
        Game.Wait(0.1f);
    }

    [Fact]
    public void Load_CreatesPageWithItsFourElements()
    {
        Assert.Equal(new[] { "Resizer Enabled", "Avatar Scale", "Apply", "Reset to 1.0 (F12)" }, Game.ResizerPage.Elements.Keys);
    }

    [Fact]
    public void Resize_ScalesNewAvatarInstanceAndGearAndHidesHair()
    {
        var before = Game.Rig.avatar;
        Resize("1.5");
        // Resizing puts a new avatar instance on the rig instead of scaling the old one.
        Assert.NotSame(before, Game.Rig.avatar);
        Assert.Equal(1.5f, AvatarScale);
        Assert.All(Gear(), s => Assert.Equal(1.5f, s));
        Assert.Equal(7, Gear().Length);
        Assert.All(Game.Rig.avatar.hairMeshes, h => Assert.False(h.enabled));
        // The old avatar's hair stays enabled because Instantiate gave the new avatar its own
        // renderers.
        Assert.All(before.hairMeshes, h => Assert.True(h.enabled));
    }

    [Fact]
    public void DisablingResizer_ReturnsAvatarToOneButKeepsSlider()
    {
        Resize("1.5");
        Game.Menu("Resizer Enabled");
        Game.Wait(0.1f);
        Assert.Equal(1f, AvatarScale);
        // Disabling the resizer returns the avatar to 1, but the slider keeps the chosen value.
        Assert.Equal(1.5f, Game.Slider);
    }

    [Theory]
    [InlineData("menu")]
    [InlineData("F12")]
    public void EmergencyReset_ReloadsAtOneAndResetsSlider(string from)
    {
        Resize("1.5");
        var scaled = Game.Rig.avatar;
        if (from == "menu") Game.Menu("Reset to 1.0 (F12)");
        else PlayerLoop.Press(KeyCode.F12);
        Game.Wait(0.1f);
        Assert.NotSame(scaled, Game.Rig.avatar);
        Assert.Equal(1f, AvatarScale);
        Assert.Equal(1f, Game.Slider);
        Assert.All(Gear(), s => Assert.Equal(1f, s));
    }

    [Fact]
    public void LevelLoad_ResetsScaleAndSlider()
    {
        Resize("1.5");
        Game.Level();
        Assert.Equal(1f, Game.Slider);
        var avatar = Game.Rig.avatar;
        Game.Menu("Apply");
        Game.Wait(0.1f);
        // After a level load the slider reads 1, and Apply at 1 keeps the same avatar instance.
        Assert.Same(avatar, Game.Rig.avatar);
    }

    [Fact]
    public void ForeignSwitch_ResetsSliderAndGearLater_OwnSwitchDoesNot()
    {
        Resize("1.5");
        // Within half a second of the mod's own swap: taken for its own.
        Game.Switch();
        Game.Wait(0.3f);
        Assert.Equal(1.5f, Game.Slider);
        Assert.All(Gear(), s => Assert.Equal(1.5f, s));

        // About 0.7 s now separates this switch from the mod's swap, so it counts as foreign; the
        // gear still reads 1.5 after 0.2 s and 1 after 0.3 s.
        Game.Wait(0.3f);
        Game.Switch();
        Assert.Equal(1f, AvatarScale);
        Assert.Equal(1f, Game.Slider);
        Game.Wait(0.2f);
        Assert.All(Gear(), s => Assert.Equal(1.5f, s));
        Game.Wait(0.1f);
        Assert.All(Gear(), s => Assert.Equal(1f, s));
    }

    private static RigmanagerRecorder RecordResize()
    {
        // Kept in a local because Save clears Game.Recorder; recording runs 30 frames at scale 1,
        // then 36 frames after the resize to 2.
        Game.Record();
        var recorder = Game.Recorder;
        Game.Wait(0.5f);
        Resize("2");
        Game.Wait(0.5f);
        return recorder;
    }

    [Fact]
    public void Capture_RetargetsBonesAndKeepsOneSamplePerChange()
    {
        var recorder = RecordResize();
        Assert.Same(Game.Rig.avatar, recorder.currentRecordingAvatar);
        Assert.Same(Game.Rig.avatar.transform, recorder.bones);
        Assert.True(Main.Tracks.TryGetValue(recorder, out var track));
        // Two samples, one for each distinct scale, however many frames were captured.
        Assert.Equal(new[] { 1f, 2f }, track.Values);
    }

    [Fact]
    public void Save_WritesTrackIntoMetadata_OnlyWhenCaptured()
    {
        RecordResize();
        Game.Save();
        // The first sample is one frame (1/60 s) after Record; the second is just past 0.5 s, when
        // the resize lands. Values have four decimals, pairs use ':' and samples use ';'.
        Assert.Matches(@"^0\.017:1\.0000;0\.5\d\d:2\.0000$", Game.Saved[Main.MetaKey]);

        var empty = new RigmanagerRecorder();
        empty.OnSave();
        // A recorder with no captured track adds no metadata.
        Assert.Empty(empty.metadata);
    }

    [Fact]
    public void Playback_SetsWorldScaleAtSceneTimeUnderScaledParent()
    {
        var parent = new GameObject("Playback");
        parent.transform.localScale = Vector3.one * 0.5f;
        var recorder = new RigmanagerRecorder { currentPlaybackAvatar = Game.Spawn(Game.Crates[0], parent.transform) };
        recorder.SetMetadata(Main.MetaKey, "0.000:1.0000;1.000:2.0000");
        recorder.Playback(1.5f);
        Assert.Equal(2f, recorder.currentPlaybackAvatar.transform.lossyScale.x);
        // At 1.5 s, past the last sample, the value holds at 2; under a parent at 0.5, a world
        // scale of 2 needs a local scale of 4.
        Assert.Equal(4f, recorder.currentPlaybackAvatar.transform.localScale.x);
    }

    [Fact]
    public void ScaleTrack_AddDropsTimesThatDoNotRiseAndTinyChanges()
    {
        var track = new ScaleTrack();
        track.Add(1f, 1f);
        track.Add(1f, 2f);
        track.Add(0.5f, 2f);
        track.Add(2f, 1.0005f);
        track.Add(3f, 2f);
        // Traced: (1,1) kept; (1,2) and (0.5,2) dropped because their times do not rise;
        // (2,1.0005) dropped as too small a change; (3,2) kept.
        Assert.Equal(new[] { 1f, 3f }, track.Times);
        Assert.Equal(new[] { 1f, 2f }, track.Values);
    }

    [Fact]
    public void ScaleTrack_EvaluatesBeforeFirstAndBetweenSamples()
    {
        var track = new ScaleTrack();
        Assert.False(track.TryEvaluate(0f, out _));
        track.Add(1f, 1.5f);
        track.Add(2f, 2f);
        Assert.True(track.TryEvaluate(0f, out var before));
        Assert.Equal(1.5f, before);
        // Samples step rather than interpolate: at 1.9 the earlier value 1.5 holds until time 2.
        track.TryEvaluate(1.9f, out var between);
        Assert.Equal(1.5f, between);
        track.TryEvaluate(2f, out var at);
        Assert.Equal(2f, at);
    }

    [Fact]
    public void ScaleTrack_DecodeSkipsMalformedPairs()
    {
        var track = new ScaleTrack();
        track.Decode("0.000:1.0000;bad;1:x;2.500:2.0000;1:2:3");
        // "bad" has no colon, "1:x" has no number and "1:2:3" has three parts, so only two pairs
        // survive.
        Assert.Equal(new[] { 0f, 2.5f }, track.Times);
        Assert.Equal(new[] { 1f, 2f }, track.Values);
    }

    [Fact]
    public void FailedLoad_IsRetriedTwoSecondsLaterAndNotBefore()
    {
        var good = Game.Rig._avatarCrate;
        // This prefab has no Avatar component.
        var broken = new AvatarCrate { Barcode = new Barcode("Broken"), prefab = new GameObject("Broken") };
        AssetWarehouse.Instance._crateRegistry[broken.Barcode] = broken;
        Game.Rig._avatarCrate = broken;
        Resize("1.5");
        Game.Rig._avatarCrate = good;
        Game.Wait(1.8f);
        Assert.Equal(1f, AvatarScale);
        Game.Wait(0.2f);
        // Resize used 0.1 s, so the retry has not come at 1.9 s but has by 2.1 s.
        Assert.Equal(1.5f, AvatarScale);

        // A failed reset is retried as a reset, though the applied scale reads 1.
        Game.Level();
        Game.Wait(0.6f);
        var avatar = Game.Rig.avatar;
        Game.Rig._avatarCrate = broken;
        Game.Menu("Reset to 1.0 (F12)");
        Game.Wait(0.1f);
        Game.Rig._avatarCrate = good;
        Game.Wait(2f);
        Assert.NotSame(avatar, Game.Rig.avatar);

        // A load that finds the rig gone is retried once the rig is back.
        Game.Menu("Avatar Scale 2");
        Game.Menu("Apply");
        // One frame runs before the rig is removed; the scale must still reach 2 once the rig is
        // back.
        Game.Wait(1 / 60f);
        Player.RigManager = null;
        Game.Wait(0.1f);
        Player.RigManager = Game.Rig;
        Game.Wait(0.1f);
        Assert.Equal(2f, AvatarScale);
    }

    [Fact]
    public void Apply_AtScaleAlreadyAppliedLoadsNothing()
    {
        Resize("1.5");
        var avatar = Game.Rig.avatar;
        // Rounded to 1.5 by the slider.
        Resize("1.504");
        Assert.Same(avatar, Game.Rig.avatar);
    }
}
