using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using AutoVerk.Engine;

namespace AutoVerk.Game
{
    /// <summary>
    /// What the local character is asked to do this frame. Skills write these
    /// and the patches below turn them into the game's own calls.
    /// </summary>
    public static class Body
    {
        /// <summary>
        /// Null means nothing is asked. Clear resets every request field.
        /// </summary>
        internal static Vector3? WalkTarget;
        internal static Vector3? LookTarget;
        // Pitch the head toward the look target as well as turning to it.
        internal static bool Tilt;
        internal static bool JumpPressed;
        internal static Vector3? PlaceAim;

        /// <summary>Head toward a point, looking at it unless something else is already being looked at.</summary>
        public static void WalkToward(Vector3 point, bool run = false)
            { WalkTarget = point; Running = run; LookTarget = LookTarget ?? point; }
        /// <summary>Look at a point. The body turns by the horizontal direction alone; tilt also pitches the head toward it.</summary>
        public static void LookAt(Vector3 point, bool tilt = false) { LookTarget = point; Tilt = tilt; }

        /// <summary>Press jump once.</summary>
        public static void Jump() { JumpPressed = true; }

        /// <summary>Press the use button at a target: the game's own activation path, <c>Player.Interact</c>, so a chair, cart, workbench or fire is used exactly as by hand.</summary>
        public static void Use(GameObject target) { GameApi.Interact(Senses.Player, target); }

        /// <summary>Press the attack button: the game's own swing, charge and all. The caller checks in hand and stamina first.</summary>
        public static bool Attack() => Senses.Player.StartAttack(null, false);

        /// <summary>Equip an item through the game's own call. False is a refusal.</summary>
        public static bool Equip(ItemDrop.ItemData item) => Senses.Player.EquipItem(item);

        /// <summary>Aim placement at a spot, so the ghost sits there rather than where the player looks.</summary>
        public static void AimPlacement(Vector3 spot) => PlaceAim = spot;

        /// <summary>Press the place button: records what a press in play would record, so the game places the piece as by hand.</summary>
        public static void Place() => GameApi.PlacePressedTime(Senses.Player) = Time.time;

        /// <summary>Anything asked of the man this pass.</summary>
        public static bool Active => WalkTarget != null || LookTarget != null || JumpPressed;

        /// <summary>
        /// Also resets Pitch and Running, which are declared further down. A request field left out
        /// of this reset carries over into the next pass.
        /// </summary>
        internal static void Clear()
        {
            WalkTarget = LookTarget = null;
            Tilt = false;
            Pitch = null;
            Running = false;
            JumpPressed = false;
            PlaceAim = null;
        }

        /// <summary>Look at a point with the head held at the given pitch in degrees.</summary>
        public static void LookAt(Vector3 point, float pitch) { LookTarget = point; Pitch = pitch; }
        internal static float? Pitch;
        internal static bool Running;
    }

    /// <summary>
    /// Drives the local character the way the player drives him: after the
    /// controller's physics step, turns him toward the look or walk target
    /// and hands the game's own SetControls the move, jump and run.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class PlayerControllerPatch
    {
        /// <summary>
        /// Runs after the controller's own FixedUpdate, so the controls set here come after
        /// whatever it set this step.
        /// </summary>
        static void Postfix(PlayerController __instance)
        {
            var player = Player.m_localPlayer;
            // With nothing asked, the player's own input is left as the controller set it. Other
            // players' controllers are never touched.
            if (!Body.Active || player == null ||
                __instance.gameObject != player.gameObject) return;

            // While walking, the heading follows the walk target, so the look target only steers a
            // character standing still.
            if (Body.LookTarget != null && Body.WalkTarget == null)
                Face(player, Body.LookTarget.Value, Body.Tilt, Body.Pitch);

            Vector3 dir = Vector3.zero;
            bool jump = Body.JumpPressed;
            // Consumed here, so each call to Jump gives exactly one press.
            Body.JumpPressed = false;
            if (Body.WalkTarget is Vector3 to)
            {
                var delta = to - player.transform.position;
                // Flattened so a height difference never keeps him walking. A target straight
                // above or below counts as reached.
                delta.y = 0;
                // 0.0001 is 1 cm squared. Within a centimetre horizontally, dir stays zero and he
                // stands.
                if (delta.sqrMagnitude > 0.0001f)
                {
                    // Turn to the heading and walk forward along it.
                    player.SetLookDir(delta.normalized);
                    dir = Vector3.forward;
                }
            }

            // Sent even with a zero move, so looking or jumping alone stands him still rather than
            // leaving the controller's move in place.
            player.SetControls(dir, false, false, false, false, false, false,
                jump, false, Body.Running, false, false);
        }

        // Yaw by the horizontal direction to the point; the head's pitch is
        // either the one asked for or, when tilting, the angle from the eye,
        // clamped. A point straight above or below is left alone.
        static void Face(Player player, Vector3 point, bool tilt, float? pitch)
        {
            // Measured from the eye rather than the feet, so the pitch matches what he sees.
            var delta = point - player.m_eye.position;
            var flat = new Vector3(delta.x, 0, delta.z);
            if (flat.sqrMagnitude < 0.0001f) return;
            player.SetLookDir(flat.normalized);
            player.FaceLookDirection();
            // An explicit pitch wins over tilt. For tilt, a point 2 m above the eye and 2 m away
            // gives -45 degrees, and one 3 m up at 1 m gives -71.6, clamped to -45.
            if (pitch != null) GameApi.LookPitch(player) = pitch.Value;
            else if (tilt)
                GameApi.LookPitch(player) = Mathf.Clamp(
                    -Mathf.Atan2(delta.y, flat.magnitude) * Mathf.Rad2Deg,
                    -45f, 45f);
        }
    }

    /// <summary>
    /// While a placement is aimed, the game's placement ray is replaced by one
    /// cast straight down onto the aimed spot from a few metres above it. The
    /// reach is still the game's, measured from the eye, and the hit reports
    /// the piece, heightmap and water surface as the game's own test would.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class PieceRayTestPatch
    {
        /// <summary>
        /// Returning false skips the game's own PieceRayTest. Returning true lets it run unchanged.
        /// </summary>
        static bool Prefix(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal,
            ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface, bool water)
        {
            if (Body.PlaceAim == null || __instance != Player.m_localPlayer)
                return true;
            // All outputs are cleared first, so every early false return leaves no stale hit
            // behind.
            point = Vector3.zero;
            normal = Vector3.zero;
            piece = null;
            heightmap = null;
            waterSurface = null;
            __result = false;
            int mask = water ? GameApi.PlaceWaterRayMask(__instance) : GameApi.PlaceRayMask(__instance);
            // Starting 3 m above the aim and reaching 10 m, the ray finds a surface anywhere from
            // 3 m above to 7 m below the aimed spot.
            if (!Physics.Raycast(Body.PlaceAim.Value + Vector3.up * 3f, Vector3.down,
                    out var hit, 10f, mask)) return false;
            // The same reach that Place checks before aiming, compared with the same >=.
            float reach = __instance.m_maxPlaceDistance;
            var ghost = GameApi.PlacementGhost(__instance);
            var placed = ghost ? ghost.GetComponent<Piece>() : null;
            if (placed != null) reach += placed.m_extraPlacementDistance;
            // A hit on anything with a rigidbody counts as no surface.
            if (!hit.collider || hit.collider.attachedRigidbody ||
                Vector3.Distance(__instance.m_eye.position, hit.point) >= reach)
                return false;
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
            __result = true;
            return false;
        }
    }

    /// <summary>The game's own private calls and fields, resolved once each.</summary>
    internal static class GameApi
    {
        /// <summary>
        /// Each field is bound by name once, when GameApi is first touched.
        /// </summary>
        public static readonly AccessTools.FieldRef<Player, int> PlaceRayMask =
            AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        public static readonly AccessTools.FieldRef<Player, int> PlaceWaterRayMask =
            AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
        public static readonly AccessTools.FieldRef<Player, float> PlacePressedTime =
            AccessTools.FieldRefAccess<Player, float>("m_placePressedTime");
        public static readonly AccessTools.FieldRef<Player, float> LastToolUseTime =
            AccessTools.FieldRefAccess<Player, float>("m_lastToolUseTime");
        public static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost =
            AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
        public static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        public static readonly AccessTools.FieldRef<Player, float> LookPitch =
            AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        // Resolved by name and signature: Interact(go, hold, alt).
        static readonly System.Action<Player, GameObject, bool, bool> InteractCall =
            AccessTools.MethodDelegate<System.Action<Player, GameObject, bool, bool>>(
                AccessTools.Method(typeof(Player), "Interact",
                    new[] { typeof(GameObject), typeof(bool), typeof(bool) }));

        /// <summary>
        /// Bound with no argument types, so the name alone must pick the method.
        /// </summary>
        static readonly System.Func<Plant, bool> HaveGrowSpaceCall =
            AccessTools.MethodDelegate<System.Func<Plant, bool>>(
                AccessTools.Method(typeof(Plant), "HaveGrowSpace"));

        /// <summary>
        /// Player.Interact with hold and alt false: the ordinary single use,
        /// through the game's own path.
        /// </summary>
        public static void Interact(Player player, GameObject target) =>
            InteractCall(player, target, false, false);

        /// <summary>The game's own grow-space test for a plant.</summary>
        public static bool HaveGrowSpace(Plant plant) => HaveGrowSpaceCall(plant);
    }

    /// <summary>Watches for the character leaving the world or dying.</summary>
    sealed class PlayerGuard : IGuard
    {
        /// <summary>
        /// Ends rather than pauses, since neither case can be resumed.
        /// </summary>
        public GuardHit Check()
        {
            var player = Senses.Player;
            if (player == null) return GuardHit.End("left_world", "the character left the world");
            if (player.IsDead()) return GuardHit.End("died", "the character died");
            return null;
        }
    }

    /// <summary>Watches for a game menu opening, where the character is untouchable.</summary>
    sealed class MenuGuard : IGuard
    {
        public GuardHit Check()
        {
            string menu = Senses.OpenMenu();
            return menu == null ? null : GuardHit.Pause(menu + " open");
        }
    }

    /// <summary>
    /// Turns a keypress, mouse click or gamepad button into a pause, so the
    /// player can always take the wheel back. The window key's own chord is
    /// let through.
    /// </summary>
    sealed class HumanInputGuard : IGuard
    {
        readonly ConfigEntry<KeyboardShortcut> _windowKey;

        public HumanInputGuard(ConfigEntry<KeyboardShortcut> windowKey)
        {
            _windowKey = windowKey;
        }

        public GuardHit Check()
        {
            string pressed = Pressed();
            return pressed == null ? null : GuardHit.Pause(pressed);
        }

        string Pressed()
        {
            // Every key pressed this frame is collected. When the window key
            // is going down, its modifiers are passed over and the key itself
            // is allowed, so opening or closing the window never pauses.
            var kb = Keyboard.current;
            // The anyKey test spares walking every key on frames with no press.
            if (kb != null && kb.anyKey.wasPressedThisFrame)
            {
                // With no window key set, toggling stays false and every key pauses.
                var window = _windowKey?.Value.MainKey ?? KeyCode.None;
                // The window key is read through the game's ZInput by KeyCode, while the keys
                // themselves are collected from the Input System.
                bool toggling = window != KeyCode.None && ZInput.GetKeyDown(window);
                var pressed = new System.Collections.Generic.List<string>();
                foreach (var key in kb.allKeys)
                    if (key != null && key.wasPressedThisFrame &&
                        !(toggling && IsModifier(key.keyCode)))
                        pressed.Add(key.displayName);
                // While toggling, one key is allowed: the window key itself. If the window key is
                // F8, Ctrl+F8 skips Ctrl, counts one key and doesn't pause. F8 with W counts two
                // and pauses.
                if (pressed.Count > (toggling ? 1 : 0))
                    return "you pressed " + string.Join(" + ", pressed);
            }

            var mouse = Mouse.current;
            if (mouse != null &&
                (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame ||
                 mouse.middleButton.wasPressedThisFrame || mouse.forwardButton.wasPressedThisFrame ||
                 mouse.backButton.wasPressedThisFrame))
                return "you clicked";

            var pad = Gamepad.current;
            if (pad != null)
                foreach (var control in pad.allControls)
                    if (control is ButtonControl button && button.wasPressedThisFrame)
                        return "gamepad input";

            return null;
        }

        // The modifiers that may be part of the window key's chord.
        static bool IsModifier(Key k) =>
            k == Key.LeftCtrl || k == Key.RightCtrl || k == Key.LeftShift || k == Key.RightShift ||
            k == Key.LeftAlt  || k == Key.RightAlt  || k == Key.LeftMeta  || k == Key.RightMeta;
    }
}
