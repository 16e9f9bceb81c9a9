// Stand-in for BoneLib, a library mod (not to be had here): the player's rig, the level and avatar
// hooks, and BoneMenu pages whose elements call the mod's callbacks when used.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        // Set by the game when a level has loaded.
        public static RigManager RigManager;
        public static PhysicsRig GetPhysicsRig() => RigManager.physicsRig;
    }

    public static class Hooking
    {
        // Raised by the game with the level's name once it has loaded.
        public static Action<string> OnLevelLoaded;
        // Raised after every RigManager.SwitchAvatar.
        public static Action<Avatar> OnSwitchAvatarPostfix;
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        // What the player's click does; the value is read by float elements only.
        public virtual void Use(float value) { }
    }

    public class Page : Element
    {
        public static readonly Page Root = new();
        public readonly Dictionary<string, Element> Elements = new();

        private T Add<T>(string name, T element) where T : Element => (T)(Elements[name] = element);

        public Page CreatePage(string name, Color color) => Add(name, new Page());
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(name, new BoolElement(value, callback));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) => Add(name, new FloatElement(value, min, max, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(name, new FunctionElement(callback));
    }

    public class BoolElement(bool value, Action<bool> callback) : Element
    {
        public bool Value = value;
        public override void Use(float _) => callback(Value = !Value);
    }

    public class FloatElement(float value, float min, float max, Action<float> callback) : Element
    {
        public float Value = value;
        public override void Use(float value) => callback(Value = Math.Clamp(value, min, max));
    }

    public class FunctionElement(Action callback) : Element
    {
        public override void Use(float _) => callback();
    }
}
