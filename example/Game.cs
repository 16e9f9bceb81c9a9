// The host: stands in for MelonLoader loading the mod and for the game and the player driving it,
// on the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using MelonLoader;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

public class Game
{
    /// <summary>
    /// The single MelonMod subclass found in the loaded assembly; Wait calls its OnUpdate once per
    /// frame.
    /// </summary>
    public readonly MelonMod Mod;
    /// <summary>
    /// Field initializers run before the constructor body, so both crates are in the warehouse
    /// registry before the mod is patched and initialized; Switch alternates between them.
    /// </summary>
    public readonly AvatarCrate[] Crates = { AddCrate("Avatar.A"), AddCrate("Avatar.B") };
    public RigManager Rig;
    /// <summary>
    /// Non-null only from Record until Save; while set, each Wait frame captures into it.
    /// </summary>
    public RigmanagerRecorder Recorder;
    public Dictionary<string, string> Saved;
    /// <summary>
    /// Clock value at Record, so Capture receives seconds since recording began: 30 frames after
    /// Record it gets 0.5.
    /// </summary>
    private float _recordStart;

    // Loads the mod as MelonLoader does: its Harmony patches, then OnInitializeMelon.
    public Game()
    {
        var assembly = Assembly.Load("TimelineScaleFix");
        // The patches go in before the mod is created, so patched methods are already hooked when
        // OnInitializeMelon runs.
        new Harmony(assembly.GetName().Name).PatchAll(assembly);
        // Single throws if the assembly has no MelonMod subclass or more than one.
        Mod = (MelonMod)Activator.CreateInstance(assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(MelonMod))));
        Mod.OnInitializeMelon();
    }

    /// <summary>
    /// Looked up by display name, so this throws if the mod has not created the page, and the cast
    /// fails if the element is not a page.
    /// </summary>
    public static Page ResizerPage => (Page)Page.Root.Elements["Timeline Resizer"];
    /// <summary>
    /// Reads the slider's current value, which FloatElement.Use has already clamped to its range.
    /// </summary>
    public static float Slider => ((FloatElement)ResizerPage.Elements["Avatar Scale"]).Value;

    private static AvatarCrate AddCrate(string id)
    {
        var prefab = new GameObject(id);
        // Two hair renderers, so Show and the tests can tell shown hair from hidden.
        prefab.AddComponent<Avatar>().hairMeshes = new[] { new SkinnedMeshRenderer(), new SkinnedMeshRenderer() };
        var crate = new AvatarCrate { Barcode = new Barcode(id), prefab = prefab };
        // Barcode is a record, so a lookup by a barcode with the same ID finds this crate.
        AssetWarehouse.Instance._crateRegistry[crate.Barcode] = crate;
        return crate;
    }

    public static Avatar Spawn(AvatarCrate crate, Transform parent)
    {
        // Instantiate gives new components and hair renderers. The parent is attached afterwards
        // with local scale kept, so the avatar's world scale is the parent's times the prefab's.
        var obj = UnityEngine.Object.Instantiate(crate.prefab);
        obj.transform.parent = parent;
        return obj.GetComponentInChildren<Avatar>();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var obj = new GameObject(name);
        obj.transform.parent = parent?.transform;
        return obj;
    }

    // A new rig with the first crate's avatar, body slots (BeltLf1 holding two magazines), a pull
    // cord and body vitals; then the level-loaded hook.
    public void Level()
    {
        var rigObj = Child(null, "RigManager");
        Rig = rigObj.AddComponent<RigManager>();
        Rig._avatarCrate = Crates[0];
        Rig.avatar = Spawn(Crates[0], rigObj.transform);
        Rig.physicsRig = Child(rigObj, "PhysicsRig").AddComponent<PhysicsRig>();
        Child(Rig.physicsRig.gameObject, "PullCord").AddComponent<PullCordDevice>();
        // Four slots in this order; only the first gets the ammo receiver below, and Show and the
        // tests read it from there.
        Rig.inventory = new Inventory { bodySlots = new[] { "BeltLf1", "BeltRt1", "SideLf", "BackLf" }.Select(n => Child(rigObj, n).AddComponent<SlotContainer>()).ToArray() };
        var receiver = Child(Rig.inventory.bodySlots[0].gameObject, "AmmoReceiver").AddComponent<InventoryAmmoReceiver>();
        receiver._magazineArts.Add(new GameObject("Magazine"));
        receiver._magazineArts.Add(new GameObject("Magazine"));
        PlayerRefs.Instance = new PlayerRefs { _bodyVitals = new BodyVitals() };
        Player.RigManager = Rig;
        // All of the rig, inventory, vitals and Player.RigManager are set before the hook fires,
        // so a handler sees the complete level.
        Hooking.OnLevelLoaded?.Invoke("Level");
    }

    // Uses an element of the mod's page: "Apply", or "Avatar Scale 1.5" for a float element.
    public bool Menu(string text)
    {
        var elements = ResizerPage.Elements;
        // An exact name match is tried first. Float elements are skipped so that "Avatar Scale"
        // alone is not used with 0; a bool element such as "Resizer Enabled" flips on each use.
        if (elements.TryGetValue(text, out var element) && element is not FloatElement)
        {
            element.Use(0f);
            return true;
        }
        // The split is at the last space, so element names may contain spaces: "Avatar Scale 1.5"
        // gives "Avatar Scale" and 1.5. A false return makes Program print its usage line.
        int cut = text.LastIndexOf(' ');
        if (cut < 0 || !elements.TryGetValue(text[..cut], out element) || !TryParse(text[(cut + 1)..], out float value)) return false;
        element.Use(value);
        return true;
    }

    public void Wait(float seconds)
    {
        // Whole frames at 60 a second: 0.1 s is 6 frames and 0.6 s is 36; any time under 1/120 s
        // runs no frame.
        for (int frames = (int)MathF.Round(seconds * 60f); frames > 0; frames--)
            PlayerLoop.Frame(() =>
            {
                Mod.OnUpdate();
                Recorder?.Capture(Time.realtimeSinceStartup - _recordStart);
            });
    }

    // The game puts the rig into the other crate's avatar, as when the player picks one.
    public void Switch()
    {
        // Any crate other than the first maps to the first, so repeated calls alternate.
        Rig._avatarCrate = Crates[Rig._avatarCrate == Crates[0] ? 1 : 0];
        // SwitchAvatar raises OnSwitchAvatarPostfix, just as a player's pick does.
        Rig.SwitchAvatar(Spawn(Rig._avatarCrate, Rig.transform));
    }

    public void Record()
    {
        Recorder = new RigmanagerRecorder { recordingRigManager = Rig, currentRecordingAvatar = Rig.avatar };
        Recorder.AssignAvatarBones(Rig.avatar);
        _recordStart = Time.realtimeSinceStartup;
    }

    public string Save()
    {
        // OnSave runs before the copy, so whatever it writes into the metadata is saved. Clearing
        // the recorder stops the per-frame capture, and a second Save without Record throws.
        Recorder.OnSave();
        Saved = new(Recorder.metadata);
        Recorder = null;
        return string.Join(" ", Saved.Select(e => e.Key + "=" + e.Value));
    }

    // Plays the saved recording as a reopened one: a new recorder with its own playback avatar.
    public float Play(float sceneTime)
    {
        // With no parent, the avatar's world scale equals whatever local scale playback sets, so
        // the returned value is that scale.
        var player = new RigmanagerRecorder { currentPlaybackAvatar = Spawn(Rig._avatarCrate, null) };
        foreach (var entry in Saved) player.SetMetadata(entry.Key, entry.Value);
        player.Playback(sceneTime);
        return player.currentPlaybackAvatar.transform.lossyScale.x;
    }

    public string Show()
    {
        // Invariant culture with up to three decimals: 1.5 prints "1.5" and 1.0005 prints "1".
        static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        var slots = Rig.inventory.bodySlots;
        var mags = slots[0].GetComponentInChildren<InventoryAmmoReceiver>()._magazineArts;
        var cord = Rig.physicsRig.GetComponentInChildren<PullCordDevice>();
        return $"avatar {F(Rig.avatar.transform.lossyScale.x)}"
            + $" slots {string.Join(" ", slots.Select(s => F(s.transform.localScale.x)))}"
            + $" cord {F(cord.transform.localScale.x)}"
            + $" mags {string.Join(" ", mags.Select(m => F(m.transform.localScale.x)))}"
            + $" hair {(Rig.avatar.hairMeshes.All(h => h.enabled) ? "shown" : "hidden")}"
            + $" slider {F(Slider)}";
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses in any locale; "1,5" fails because NumberStyles.Float
    /// allows no group separators.
    /// </summary>
    public static bool TryParse(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
