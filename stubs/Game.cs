// Stand-in for the game's own assemblies (Il2CppSLZ.*, a host, not to be had here): the rig, its
// body gear, the asset warehouse and the avatar, with only the members the mod calls.
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace Il2CppSLZ.Bonelab
{
    public class PullCordDevice : Component { }

    public class PlayerRefs
    {
        public static PlayerRefs Instance;
        public BodyVitals _bodyVitals;
    }

    public class BodyVitals
    {
        // The game hands the avatar's measurements on to the rig here; nothing in these stand-ins reads them.
        public void PROPEGATE() { }
    }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : Component
    {
        public Avatar avatar;
        public AvatarCrate _avatarCrate;
        public Inventory inventory;
        public PhysicsRig physicsRig;

        public void SwitchAvatar(Avatar newAvatar)
        {
            avatar = newAvatar;
            BoneLib.Hooking.OnSwitchAvatarPostfix?.Invoke(newAvatar);
        }
    }

    public class PhysicsRig : Component { }

    public class Inventory
    {
        public SlotContainer[] bodySlots;
    }

    public class SlotContainer : Component { }

    public class InventoryAmmoReceiver : Component
    {
        public readonly List<GameObject> _magazineArts = new();
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public record Barcode(string ID);

    public class Crate : Il2CppObjectBase
    {
        public Barcode Barcode;
    }

    public class AvatarCrate : Crate
    {
        public GameObject prefab;

        // Loads finish on a later frame, as the game's asset loads do.
        public void LoadAsset(Il2CppSystem.Action<GameObject> loaded) => PlayerLoop.Post(() => loaded.Invoke(prefab));
    }

    public class AssetWarehouse
    {
        public static readonly AssetWarehouse Instance = new();
        public readonly Dictionary<Barcode, Crate> _crateRegistry = new();
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : Component
    {
        public SkinnedMeshRenderer[] hairMeshes = { };

        // The game measures the body here; nothing in these stand-ins reads the measurements.
        public void PrecomputeAvatar() { }
        public void RefreshBodyMeasurements() { }

        internal override Component CloneTo(GameObject owner)
        {
            var copy = (Avatar)base.CloneTo(owner);
            copy.hairMeshes = System.Array.ConvertAll(hairMeshes, h => new SkinnedMeshRenderer { enabled = h.enabled });
            return copy;
        }
    }
}
