/*
 * Lets the player pick an avatar scale from a BoneMenu page and applies it by reloading the
 * current avatar's crate, instantiating a scaled copy and switching the rig to it. Menu callbacks,
 * game hooks, Tick and the asynchronous load callback talk only through the static flags below.
 * _applyPending and _forceReset request work, _loading pauses Tick while a load runs, _retryAt
 * delays a retry after a failure, and _bodyResetAt schedules putting inventory pieces back to
 * scale 1. Swaps made by this class are told apart from other avatar switches so that they do not
 * reset the state.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;

namespace TimelineScaleFix
{
    internal static class AvatarResizer
    {
        /// <summary>
        /// When false, Tick aims at 1.0 instead of _scale; switching it off raises a pending apply
        /// so the avatar reverts.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Requested scale, rounded to hundredths; _applied is the scale of the last successful
        /// swap, and the two are compared with a 0.001 tolerance.
        /// </summary>
        private static float _scale = 1f;
        private static float _applied = 1f;
        /// <summary>
        /// Starts far in the past so the 0.5 s own-swap window in the switch hook cannot match
        /// before the first resize.
        /// </summary>
        private static float _lastOwnSwap = -10f;
        private static bool _applyPending;
        private static bool _forceReset;
        /// <summary>
        /// Realtime before which Tick does nothing after a failed load; 0 means no wait.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Realtime at which inventory pieces are reset to scale 1; 0 means none is scheduled.
        /// </summary>
        private static float _bodyResetAt;
        private static bool _applying;
        private static bool _loading;
        private static float _loadStarted;
        private static bool _inputBroken;
        private static FloatElement _slider;

        public static void Init()
        {
            var page = Page.Root.CreatePage("Timeline Resizer", Color.cyan);
            page.CreateBool("Resizer Enabled", Color.green, Enabled, v =>
            {
                Enabled = v;
                if (!v) _applyPending = true;
            });
            // Slider starts at 1.0 with step 0.1 over 0.1 to 5.0; the value is rounded to two
            // decimals, e.g. 1.2345 gives 123.45, rounds to 123, and so 1.23. Moving the slider
            // only stores the scale; nothing loads until Apply.
            _slider = page.CreateFloat("Avatar Scale", Color.white, 1.0f, 0.1f, 0.1f, 5.0f, v => { _scale = Mathf.Round(v * 100f) / 100f; });
            page.CreateFunction("Apply", Color.green, () => { _applyPending = true; });
            page.CreateFunction("Reset to 1.0 (F12)", Color.yellow, EmergencyReset);
            Hooking.OnLevelLoaded += _ => ResetState();
            // SwitchAvatar inside the load callback fires this hook too, so it is ignored while
            // _applying is set or within 0.5 s of the last own swap; any other switch means a new
            // avatar at natural size.
            Hooking.OnSwitchAvatarPostfix += _ =>
            {
                if (_applying || Time.realtimeSinceStartup - _lastOwnSwap < 0.5f) return;
                ResetState();
            };
            MelonLogger.Msg("Timeline Resizer menu created (v1.5)");
        }

        /// <summary>
        /// Assumes the avatar is back at natural size and schedules the inventory reset 0.25 s
        /// later; _loading and _retryAt are left as they are.
        /// </summary>
        private static void ResetState()
        {
            _scale = 1f;
            _applied = 1f;
            _forceReset = false;
            _applyPending = false;
            _bodyResetAt = Time.realtimeSinceStartup + 0.25f;
            if (_slider != null) _slider.Value = 1.0f;
        }

        private static void EmergencyReset()
        {
            _scale = 1f;
            // Forces a reload at 1.0 even if the applied scale already reads 1.0, and cancels any
            // pending apply and any wait for a failed load's retry.
            _forceReset = true;
            _applyPending = false;
            _retryAt = 0f;
            if (_slider != null) _slider.Value = 1.0f;
            MelonLogger.Msg("Resizer: reset requested");
        }

        /// <summary>
        /// After the first exception the key is never polled again, so a broken input API logs once
        /// instead of every frame.
        /// </summary>
        private static void CheckHotkey()
        {
            if (_inputBroken) return;
            try
            {
                if (Input.GetKeyDown(KeyCode.F12))
                {
                    MelonLogger.Msg("Resizer: F12 pressed");
                    EmergencyReset();
                }
            }
            catch (System.Exception e) { _inputBroken = true; MelonLogger.Error("F12 hotkey unavailable: " + e.Message); }
        }

        /// <summary>
        /// Sets the pull cord, every body slot and the magazine art in the "BeltLf1" slot to
        /// uniform scale s; a missing receiver only skips that slot's magazines.
        /// </summary>
        private static void ApplyBodyScale(RigManager rigManager, float s)
        {
            var cord = Player.GetPhysicsRig().GetComponentInChildren<PullCordDevice>();
            if (cord != null) cord.transform.localScale = new Vector3(s, s, s);

            foreach (var slot in rigManager.inventory.bodySlots)
            {
                slot.transform.localScale = new Vector3(s, s, s);
                if (slot.name.Equals("BeltLf1"))
                {
                    var receiver = slot.GetComponentInChildren<InventoryAmmoReceiver>();
                    if (receiver == null) continue;
                    foreach (var mag in receiver._magazineArts)
                        mag.transform.localScale = new Vector3(s, s, s);
                }
            }
        }

        public static void Tick()
        {
            CheckHotkey();

            // While a load is running Tick waits; after 5 s without a callback it gives up waiting
            // and carries on.
            if (_loading)
            {
                if (Time.realtimeSinceStartup - _loadStarted < 5f) return;
                _loading = false;
            }

            if (_bodyResetAt > 0f && Time.realtimeSinceStartup >= _bodyResetAt)
            {
                var rigManager = Player.RigManager;
                if (rigManager == null) { _bodyResetAt = Time.realtimeSinceStartup + 0.5f; }
                else
                {
                    _bodyResetAt = 0f;
                    // Only resets inventory pieces when no resize is in effect, so a scaled avatar
                    // keeps its scaled slots; with no rig it tries again in 0.5 s.
                    if (Mathf.Abs(_applied - 1.0f) < 0.001f)
                    {
                        try { ApplyBodyScale(rigManager, 1.0f); }
                        catch (System.Exception e) { MelonLogger.Error($"Body reset failed: {e}"); }
                    }
                }
            }

            // A failed load holds back both a reset and an apply until its retry time.
            if (Time.realtimeSinceStartup < _retryAt) return;
            // A forced reset wins over a pending apply and loads at 1.0 whatever Enabled or
            // _applied say.
            if (_forceReset)
            {
                if (ScaleTo(1.0f)) _forceReset = false;
                return;
            }
            if (!_applyPending) return;
            // E.g. _scale 1.5 with Enabled off gives target 1.0; if _applied is already 1.0 the
            // request is dropped without a load.
            var target = Enabled ? _scale : 1.0f;
            if (Mathf.Abs(target - _applied) < 0.001f)
            {
                _applyPending = false;
                return;
            }
            // False means no rig or crate yet, so the request stays pending and is tried on the
            // next tick.
            if (ScaleTo(target)) _applyPending = false;
        }

        /// <summary>
        /// Returns true once the load is started, not when it finishes; the outcome is handled in
        /// the callback.
        /// </summary>
        private static bool ScaleTo(float s)
        {
            var rigManager = Player.RigManager;
            if (rigManager == null) return false;
            var crateRef = new Barcode(rigManager._avatarCrate.Barcode.ID);
            if (!AssetWarehouse.Instance._crateRegistry.ContainsKey(crateRef)) return false;
            var crate = AssetWarehouse.Instance._crateRegistry[crateRef].TryCast<AvatarCrate>();
            if (crate == null) return false;

            // Tick clears the flag that started this load; a failed load sets it again.
            var forced = _forceReset;
            // Set before LoadAsset so Tick is paused even if the callback arrives frames later.
            _loading = true;
            _loadStarted = Time.realtimeSinceStartup;
            crate.LoadAsset((Il2CppSystem.Action<GameObject>)(System.Action<GameObject>)(obj =>
            {
                // Raised first so the avatar switch hook fired by SwitchAvatar below does not call
                // ResetState.
                _applying = true;
                _lastOwnSwap = Time.realtimeSinceStartup;
                try
                {
                    var rm = Player.RigManager;
                    // If the rig is gone by the time the asset arrives, the request that started
                    // this load is raised again with no retry delay.
                    if (rm == null) { if (forced) _forceReset = true; else _applyPending = true; return; }

                    var newAvatarObj = UnityEngine.Object.Instantiate(obj);
                    // The copy is scaled before it is parented under the rig and placed at the
                    // rig's origin.
                    newAvatarObj.transform.localScale = new Vector3(s, s, s);
                    newAvatarObj.transform.parent = rm.transform;
                    newAvatarObj.transform.localPosition = Vector3.zero;

                    var newAvatar = newAvatarObj.GetComponentInChildren<Il2CppSLZ.VRMK.Avatar>();
                    foreach (var hair in newAvatar.hairMeshes) hair.enabled = false;

                    // Measurements are taken on the scaled instance before the rig switches to it.
                    newAvatar.PrecomputeAvatar();
                    newAvatar.RefreshBodyMeasurements();
                    rm.SwitchAvatar(newAvatar);

                    PlayerRefs.Instance._bodyVitals.PROPEGATE();
                    ApplyBodyScale(rm, s);

                    _applied = s;
                    // Cancels a pending inventory reset, which would otherwise see _applied and
                    // decide on it, since the slots were just scaled to s.
                    _bodyResetAt = 0f;
                }
                catch (System.Exception e)
                {
                    MelonLogger.Error($"Resize failed: {e}");
                    // Waits 2 s, then raises again whichever request started this load.
                    _retryAt = Time.realtimeSinceStartup + 2f;
                    if (forced) _forceReset = true; else _applyPending = true;
                }
                finally
                {
                    // Refreshed here so the 0.5 s window counts from the end of the callback;
                    // clearing _loading lets Tick resume at once.
                    _lastOwnSwap = Time.realtimeSinceStartup;
                    _applying = false;
                    _loading = false;
                }
            }));
            return true;
        }
    }
}
