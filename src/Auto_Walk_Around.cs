using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AutoWalkAround
{
    /// <summary>
    /// Early probes LookAhead metres ahead. WhenClose probes 0.7 m.
    /// </summary>
    public enum TurnStart
    {
        WhenClose, // keep running until you're close, then go around
        Early      // start turning while there's still plenty of room
    }

    /// <summary>
    /// Auto-run keeps going straight ahead, so trees, rocks, fences and walls in the
    /// way stop the run. This plugin steers the run direction around obstacles.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dalvolin.AutoWalkAround";
        public const string NAME = "Auto Walk Around";
        public const string VERSION = "1.0.4";

        internal static ManualLogSource Log;

        // 1 - General
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;

        // 2 - Steering
        internal static ConfigEntry<TurnStart> StartTurning;
        internal static ConfigEntry<float> LookAhead;
        internal static ConfigEntry<float> MaxTurn;
        internal static ConfigEntry<bool> PauseWhileStrafing;
        internal static ConfigEntry<bool> AvoidCreatures;
        internal static ConfigEntry<bool> AutoJump;
        internal static ConfigEntry<bool> JumpWhenStuck;
        internal static ConfigEntry<float> MaxJumpHeight;

        // 4 - Sprint
        internal static ConfigEntry<bool> AutoSprint;
        internal static ConfigEntry<float> SprintStartPercent;
        internal static ConfigEntry<float> SprintStopPercent;

        // 9 - Debug
        internal static ConfigEntry<bool> DetailedLog;

        internal static ConfigEntry<bool> IgnorePlants;

        // a jump only stays an auto-run when Improved Auto-run and Jump is installed
        private static int _survives = -1;
        internal static bool AutoRunSurvivesJump
        {
            get
            {
                // -1 means not checked yet. The plugin list is read on the first use and the
                // answer is kept for the rest of the session.
                if (_survives < 0)
                    _survives = BepInEx.Bootstrap.Chainloader.PluginInfos
                        .ContainsKey("Pip.ImprovedAutoRunAndJump") ? 1 : 0;
                return _survives == 1;
            }
        }

        private void Awake()
        {
            Log = Logger;
            const string General = "1 - General";
            const string Steering = "2 - Steering";

            Enabled = Config.Bind(General, "Enabled", true,
                "While auto-running, steer around trees, rocks, fences and walls in your way, " +
                "then carry on in the same direction.");
            ToggleKey = Config.Bind(General, "ToggleKey",
                new KeyboardShortcut(KeyCode.None),
                "Optional key that turns the steering on and off in game. None = no key.");

            StartTurning = Config.Bind(Steering, "StartTurning", TurnStart.WhenClose,
                "WhenClose: keep running until you're right at the obstacle, then go along it " +
                "until the auto-run direction is clear again. Early: start turning LookAhead " +
                "metres before the obstacle.");
            LookAhead = Config.Bind(Steering, "LookAhead", 3f,
                new ConfigDescription("How far ahead to look for obstacles, in metres, when StartTurning is Early.",
                    new AcceptableValueRange<float>(1.5f, 8f)));
            MaxTurn = Config.Bind(Steering, "MaxTurn", 90f,
                new ConfigDescription("The widest turn used to get around something, in degrees.",
                    new AcceptableValueRange<float>(30f, 120f)));
            PauseWhileStrafing = Config.Bind("3 - Compatibility", "PauseWhileStrafing", true,
                "Stop steering while you strafe by hand (with Improved Auto-run and Jump, strafing " +
                "doesn't end auto-run). Turn off if you never strafe during auto-run.");
            AvoidCreatures = Config.Bind(Steering, "AvoidCreatures", false,
                "Also steer around creatures and other players. Off by default because moving " +
                "creatures make the path wobble.");
            IgnorePlants = Config.Bind(Steering, "IgnorePlants", true,
                "Run straight through bushes, saplings (young trees still growing) and berry or crop " +
                "plants instead of steering around them.");

            AutoJump = Config.Bind(Steering, "AutoJump", false,
                "Jump over low obstacles (fallen logs, small rocks) instead of going around them. " +
                "Keep this off unless auto-run survives a jump (Improved Auto-run and Jump does that).");
            JumpWhenStuck = Config.Bind(Steering, "JumpWhenStuck", true,
                "When you get stuck on something low (a fallen log), jump over it. Only used with " +
                "Improved Auto-run and Jump installed, since a jump ends the game's own auto-run.");
            MaxJumpHeight = Config.Bind(Steering, "MaxJumpHeight", 1.1f,
                new ConfigDescription("The tallest obstacle, in metres, that is jumped over. Anything " +
                    "taller is steered around. A jump is only made when the obstacle is taller than a " +
                    "step, there's room above it and ground behind it, and getting around it would " +
                    "take a wide turn.",
                    new AcceptableValueRange<float>(0.6f, 1.8f)));

            AutoSprint = Config.Bind("4 - Sprint", "AutoSprint", true,
                "While auto-running, sprint whenever your stamina is full, stop when it runs out, " +
                "wait for it to fill up again, and repeat.");
            SprintStartPercent = Config.Bind("4 - Sprint", "StartAtPercent", 100f,
                new ConfigDescription("Stamina (in % of max) needed to start sprinting again.",
                    new AcceptableValueRange<float>(10f, 100f)));
            SprintStopPercent = Config.Bind("4 - Sprint", "StopAtPercent", 0f,
                new ConfigDescription("Stamina (in % of max) at which sprinting stops. 0 = run until it's empty.",
                    new AcceptableValueRange<float>(0f, 90f)));

            DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false,
                "Writes details to the BepInEx log.");

            // Entries are bound before patching, because the patches read them from their first
            // call.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void Update()
        {
            if (ToggleKey.Value.MainKey == KeyCode.None || !ToggleKey.Value.IsDown()) return;
            // Typing in chat, the console or a text box must not flip steering.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || TextInput.IsVisible()) return;

            Enabled.Value = !Enabled.Value;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Auto-run steering " + (Enabled.Value ? "on" : "off"));
        }

        internal static void Debug(string msg)
        {
            if (DetailedLog.Value) Log.LogInfo(msg);
        }
    }

    /// <summary>
    /// Keeps the sprint going while auto-running: sprints once stamina is back up, stops
    /// when it runs low, and a press of the run key toggles it by hand.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class SprintCycle
    {
        private static bool _sprinting;
        private static bool _wasAuto;
        private static bool _heldOff;
        private static bool _keyWasDown;

        /// <summary>
        /// Runs after the other auto-run plugin's prefix, so the run value written here is the one
        /// SetControls gets.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("Pip.ImprovedAutoRunAndJump")]
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref bool run, bool ___m_autoRun)
        {
            if (__instance != Player.m_localPlayer) return;

            // edge detect the run key
            bool keyDown = RunKeyDown();
            bool pressed = keyDown && !_keyWasDown;
            _keyWasDown = keyDown;

            // sprint only while auto-running, not in water, not attached, not dead
            if (!Plugin.Enabled.Value || !Plugin.AutoSprint.Value || !___m_autoRun
                || __instance.IsAttached() || __instance.IsSwimming() || __instance.IsDead())
            {
                // Clears state only on the first frame after auto-run ends, so the next run starts
                // from the automatic rules. Any earlier hold-off is forgotten.
                if (_wasAuto)
                {
                    _wasAuto = false;
                    _sprinting = false;
                    _heldOff = false;
                }
                return;
            }
            _wasAuto = true;

            float max = __instance.GetMaxStamina();
            // A zero max would divide by zero. The frame is skipped and run is left as the game
            // passed it.
            if (max <= 0f) return;
            float pct = __instance.GetStamina() / max * 100f;

            // A press always wins, and at most one change happens per frame. With 100 and 0,
            // sprinting runs from full to empty, then rests until full again.
            if (pressed)
            {
                _sprinting = !_sprinting;
                _heldOff = !_sprinting; // toggled off: hold until the next toggle
                Plugin.Debug(_sprinting ? "[sprint] your key: sprinting" : "[sprint] your key: stopped, waiting for you");
            }
            else if (!_sprinting && !_heldOff && pct >= Plugin.SprintStartPercent.Value - 0.5f)
            {
                // The 0.5 slack lets 99.6% count as full when StartAtPercent is 100.
                _sprinting = true;
                Plugin.Debug("[sprint] stamina full, sprinting");
            }
            else if (_sprinting && (pct <= Plugin.SprintStopPercent.Value + 0.5f || pct < 1f))
            {
                // With StopAtPercent 0, sprinting stops at or under 0.5%. Under 1% it always
                // stops, whatever the setting.
                _sprinting = false;
                Plugin.Debug("[sprint] out of stamina, resting");
            }

            // run is overwritten every frame while auto-running, so the run key only acts through
            // the toggle above.
            run = _sprinting;
        }

        private static bool RunKeyDown()
        {
            // A key used for typing or in a menu must not toggle sprinting.
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
                || InventoryGui.IsVisible()) return false;
            return ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        }
    }

    /// <summary>
    /// The steering itself: reads the move direction after it is set and sends the
    /// player around whatever it is about to hit.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class Steering
    {
        // how far ahead to look when turning late, and the tallest step climbed on its own
        private const float CloseDistance = 0.7f;
        private const float StepHeight = 0.45f;

        // a detour this shallow is taken instead of a jump
        private const float CheapDetour = 45f;

        // anything above this slope along the ground is a wall to go around, not ground to stand on
        private const float WalkableNormalY = 0.6f;

        private static float _angle;        // degrees of turn currently applied
        private static int _side;           // 1 = right, -1 = left
        private static float _holdUntil;    // keep turning this long before checking for a gap
        private static float _slowSince = -1f; // when we first noticed we weren't really moving
        private static float _lastJump;           // when we last jumped, for the air steering below
        private static float _lastStuck = -100f;
        private static bool _wasSteering;   // log once per obstacle, not every frame
        private static int _lastSide;           // the side we last went around an obstacle on
        private static float _lastSideUntil;    // keep using it for a while afterwards
        private static int _stuckCount;     // consecutive short stucks, escalates the turn
        /// <summary>
        /// 0 means the masks are not built yet. Layer names are looked up once.
        /// </summary>
        private static int _mask;
        private static int _maskWithCreatures;

        // reused for every scan, never resized
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// Keyed by collider instance id. It holds only the plant test result.
        /// </summary>
        private static readonly Dictionary<int, bool> PassCache = new Dictionary<int, bool>();
        private static float _lastNoJumpLog; // the not-jumping line is logged at most every second

        private static int Mask()
        {
            if (_mask == 0)
            {
                // creature layers only count when creatures are meant to be avoided
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "viewblock");
                _maskWithCreatures = _mask | LayerMask.GetMask("character", "character_net", "character_noenv");
            }
            return Plugin.AvoidCreatures.Value ? _maskWithCreatures : _mask;
        }

        /// <summary>
        /// A postfix, ordered after the other auto-run plugin, so it changes the move direction
        /// that SetControls finally wrote.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("Pip.ImprovedAutoRunAndJump")]
        [HarmonyPostfix]
        private static void Postfix(Player __instance, Vector3 movedir, bool ___m_autoRun,
                                    ref Vector3 ___m_moveDir)
        {
            // The local player only, and only while auto-running.
            if (__instance != Player.m_localPlayer) return;
            if (!Plugin.Enabled.Value || !___m_autoRun || __instance.IsAttached()
                || __instance.IsSwimming() || __instance.IsDead() || __instance.IsTeleporting())
            {
                Reset();
                return;
            }
            if (Plugin.PauseWhileStrafing.Value && Mathf.Abs(movedir.x) > 0.1f)
            {
                // strafing by hand
                Reset();
                return;
            }

            // Only the flat direction is steered. The length is kept as speed and the vertical
            // part is added back afterwards, so turning never changes speed or falling.
            Vector3 heading = ___m_moveDir;
            heading.y = 0f;
            float speed = heading.magnitude;
            // With no horizontal input there is no heading to steer around anything.
            if (speed < 0.01f) { Reset(); return; }
            Vector3 dir = heading / speed;

            Vector3 pos = __instance.transform.position;

            float now = Time.time;
            bool early = Plugin.StartTurning.Value == TurnStart.Early;
            float look = early ? Plugin.LookAhead.Value : CloseDistance;

            // once we've jumped and left the ground, hold the angle
            if (now - _lastJump < 0.9f && !__instance.IsOnGround())
            {
                // An angle of 0 leaves the game's own direction untouched. Otherwise the turn is
                // held with no probing until landing or 0.9 s after the jump.
                if (_angle != 0f)
                    ___m_moveDir = Turn(dir, _angle) * speed + Vector3.up * ___m_moveDir.y;
                return;
            }

            // A jump clears the turn, so the player goes straight over.
            if (Plugin.AutoJump.Value && TryJump(__instance, pos, dir, now))
            {
                _angle = 0f;
                _side = 0;
                _wasSteering = false;
                return;
            }
            // Order matters. An existing turn that is still clear is kept first, a new opening is
            // searched only when it is not, and easing back happens only once nothing is ahead and
            // the 0.35 s hold has passed. That hold stops the angle from changing every frame.
            if (Blocked(pos, dir, look) && _angle != 0f && !Blocked(pos, Turn(dir, _angle), look))
            {
                // still blocked straight ahead but the current turn is clear - keep it
                _holdUntil = now + 0.35f;
            }
            else if (Blocked(pos, dir, look))
            {
                float angle = FindOpening(pos, dir, look);
                if (!_wasSteering) Plugin.Debug("[steer] obstacle ahead, turning " + angle.ToString("0") + " degrees");
                _angle = angle;
                // A positive angle about Vector3.up turns clockwise seen from above, which is to
                // the right.
                _side = angle >= 0 ? 1 : -1;
                _holdUntil = now + 0.35f;
                _wasSteering = true;
            }
            else if (now > _holdUntil && _angle != 0f)
            {
                // slide back towards straight ahead, but not into what we just passed
                float back = Mathf.MoveTowards(_angle, 0f, 120f * Time.fixedDeltaTime);
                // The angle eases back by 120 degrees per second of fixed step, for example 2.4
                // degrees at 0.02 s. It only moves when the less-turned direction is clear, so the
                // turn holds while the obstacle is still alongside.
                if (!Blocked(pos, Turn(dir, back), early ? look * 0.6f : look)) _angle = back;
                if (_angle == 0f)
                {
                    if (_wasSteering) Plugin.Debug("[steer] back on course");
                    // The side is remembered for 3 s so that the next obstacle soon after is
                    // passed on the same side.
                    if (_side != 0) { _lastSide = _side; _lastSideUntil = now + 3f; }
                    _side = 0;
                    _wasSteering = false;
                }
            }

            // Gets the direction actually being steered, so a stuck check and its jump probe look
            // where the player is going. It runs every frame, not only while turning.
            Unstick(__instance, now, pos, Turn(dir, _angle));

            if (_angle != 0f)
                ___m_moveDir = Turn(dir, _angle) * speed + Vector3.up * ___m_moveDir.y;
        }

        private static float FindOpening(Vector3 pos, Vector3 heading, float ahead)
        {
            float max = Plugin.MaxTurn.Value;
            // an obstacle we're already going around keeps its side, or we rattle
            // between two equally open sides
            int preferred = _side != 0 ? _side : Time.time < _lastSideUntil ? _lastSide : 0;
            // Tries 15-degree steps. MaxTurn 90 tests 15, 30, ..., 90. MaxTurn 100 stops at 90,
            // because 105 is past it. The 0.1 keeps float error from skipping the last step.
            for (float a = 15f; a <= max + 0.1f; a += 15f)
            {
                if (preferred != 0)
                {
                    if (!Blocked(pos, Turn(heading, a * preferred), ahead)) return a * preferred;
                }
                else
                {
                    bool right = !Blocked(pos, Turn(heading, a), ahead);
                    bool left = !Blocked(pos, Turn(heading, -a), ahead);
                    if (right && left) return Clearer(pos, heading, a, ahead);
                    if (right) return a;
                    if (left) return -a;
                }
            }
            // nothing open within MaxTurn on our side - try the other side before
            // settling for the widest turn
            if (preferred != 0)
            {
                for (float a = 15f; a <= max + 0.1f; a += 15f)
                    if (!Blocked(pos, Turn(heading, -a * preferred), ahead))
                        return -a * preferred;
            }
            // Nothing open on either side: take the full MaxTurn on the preferred side, or to the
            // right when there is none.
            return (preferred != 0 ? preferred : 1) * max;
        }

        // both sides open: pick the one with more room behind it
        private static float Clearer(Vector3 pos, Vector3 heading, float a, float ahead)
        {
            // Looks one step beyond the open angle, at 1.5 times LookAhead in both modes. For
            // example, LookAhead 3 checks 4.5 m. A tie goes right.
            float right = Room(pos, Turn(heading, a + 15f), Plugin.LookAhead.Value * 1.5f);
            float left = Room(pos, Turn(heading, -a - 15f), Plugin.LookAhead.Value * 1.5f);
            return right >= left ? a : -a;
        }

        /// <summary>
        /// Jumps over a low obstacle ahead instead of steering around it, when the player
        /// is moving fast enough, has the stamina, and no shallow detour gets around it.
        /// </summary>
        private static bool TryJump(Player p, Vector3 pos, Vector3 heading, float now)
        {
            // At most one jump per second. _lastJump is shared with the stuck jump in Unstick.
            if (now - _lastJump < 1f) return false;
            if (!p.IsOnGround()) return false;
            if (p.InAttack() || p.IsEncumbered()) return false;
            if (!p.HaveStamina(p.m_jumpStaminaUsage)) return false;

            var body = p.GetComponent<Rigidbody>();
            float speed = 0f;
            if (body != null)
            {
                Vector3 h = body.linearVelocity;
                h.y = 0f;
                speed = h.magnitude;
            }
            // too slow for a jump to carry over it
            if (speed < 1.5f) return false;

            // look further ahead the faster we go
            float look = Mathf.Clamp(0.5f + speed * 0.15f, 0.8f, 1.8f);
            if (!Jumpable(pos, heading, look, out float dist, out float height, out string why))
            {
                // logged at most once a second so it can't fill the log
                if (why != null && now - _lastNoJumpLog > 1f)
                {
                    _lastNoJumpLog = now;
                    Plugin.Debug("[jump] not jumping: " + why);
                }
                return false;
            }
            // too close to make the distance - the stuck handling deals with that instead
            if (dist < 0.3f) return false;
            // a shallow detour is preferred over a jump
            float detour = DetourAngle(pos, heading, dist);
            // DetourAngle returns 999 when no turn up to CheapDetour is open, so only then is a
            // jump made.
            if (detour <= CheapDetour)
            {
                if (now - _lastNoJumpLog > 1f)
                {
                    _lastNoJumpLog = now;
                    Plugin.Debug("[jump] not jumping: a " + detour.ToString("0") + " degree turn gets around it");
                }
                return false;
            }

            // Set before jumping so that both the one-second cooldown and the airborne hold in
            // Postfix count from now.
            _lastJump = now;
            p.Jump(false);
            Plugin.Debug("[jump] jumping over something " + height.ToString("0.00") + " m tall, "
                + dist.ToString("0.0") + " m ahead");
            return true;
        }

        /// <summary>True when something is ahead at knee height, it's no taller than
        /// MaxJumpHeight, there's room above it and ground behind it. Sets dist to how far
        /// ahead it is and height to how high it reaches.</summary>
        private static bool Jumpable(Vector3 pos, Vector3 dir, float range, out float dist,
                                     out float height, out string why)
        {
            dist = 0f;
            height = 0f;
            why = null;

            // what's in the way at knee height; creatures are never jumped over
            if (!Cast(pos + Vector3.up * 0.57f, dir, range, 0.12f, out dist, out Collider blocker))
                return false;
            if (IsCreature(blocker))
            {
                why = "it's a creature";
                return false;
            }

            // something above the jump height means it's too tall
            float max = Plugin.MaxJumpHeight.Value;
            // With MaxJumpHeight 1.1, anything found at 1.4 m within dist + 0.6 is too tall.
            if (Cast(pos + Vector3.up * (max + 0.3f), dir, dist + 0.6f, 0.2f, out _, out _))
            {
                why = "too tall";
                return false;
            }

            // the lowest height at which it's clear again
            height = max;
            // Steps up in 0.15 m from 0.72 m. With MaxJumpHeight 1.1 it tests 0.72, 0.87 and 1.02.
            // If none of them is clear, height stays at max.
            for (float h = 0.72f; h <= max + 0.01f; h += 0.15f)
            {
                if (!Cast(pos + Vector3.up * h, dir, dist + 0.5f, 0.1f, out _, out _))
                {
                    height = h;
                    break;
                }
            }

            // the top of the thing, looking down from above it
            Vector3 over = pos + dir * (dist + 0.35f);
            over.y = pos.y + max + 0.25f;
            if (Physics.Raycast(over, Vector3.down, out RaycastHit slopeHit, max + 0.25f, Mask(), QueryTriggerInteraction.Ignore)
                && !Passable(slopeHit.collider))
                height = Mathf.Max(height - 0.15f, slopeHit.point.y - pos.y);
            if (height <= StepHeight)
            {
                // A null reason is never logged by TryJump, so plain steps add nothing to the log.
                why = null; // a step climbs on its own, nothing to jump
                return false;
            }
            if (height > max)
            {
                why = "too tall (" + height.ToString("0.00") + " m)";
                return false;
            }

            // headroom over the obstacle
            if (Cast(pos + Vector3.up * (height + 0.9f), dir, dist + 1.5f, 0.3f, out _, out _))
            {
                why = "no headroom over it";
                return false;
            }

            // ground to land on behind it, flat enough to stand on
            Vector3 ahead = pos + dir * (dist + 1.4f);
            ahead.y = pos.y + height + 0.4f;
            // Lands 1.4 m past the obstacle. The ray starts height + 0.4 up and reaches 2.5 m
            // below the player's own level.
            if (!Physics.Raycast(ahead, Vector3.down, out RaycastHit land, height + 0.4f + 2.5f,
                                 Mask(), QueryTriggerInteraction.Ignore))
            {
                why = "no ground to land on behind it";
                return false;
            }
            if (land.normal.y < WalkableNormalY)
            {
                why = "the other side is too steep";
                return false;
            }
            // don't jump into water
            if (ZoneSystem.instance != null && land.point.y < ZoneSystem.instance.m_waterLevel - 0.4f)
            {
                why = "water behind it";
                return false;
            }
            return true;
        }

        /// <summary>The smallest detour, in degrees, that gets around an obstacle within
        /// reach, or a large number when none does.</summary>
        private static float DetourAngle(Vector3 pos, Vector3 dir, float dist)
        {
            // Tries 15, 30 and 45 degrees on either side, out to 1.5 m past the obstacle.
            for (float a = 15f; a <= CheapDetour + 0.1f; a += 15f)
                if (!Blocked(pos, Turn(dir, a), dist + 1.5f) || !Blocked(pos, Turn(dir, -a), dist + 1.5f))
                    return a;
            return 999f;
        }

        private static bool IsCreature(Collider col)
        {
            if (col == null) return false;
            // Any collider under a Character counts, which covers creatures and players.
            return col.GetComponentInParent<Character>() != null;
        }

        private static bool Cast(Vector3 from, Vector3 dir, float dist, float radius,
                                 out float at, out Collider col)
        {
            // With nothing solid hit, at stays at the full dist and the result is false.
            at = dist;
            col = null;
            // Always uses the creature layers, whatever AvoidCreatures says, so a creature at knee
            // height is found and then refused as a jump target.
            int n = Physics.SphereCastNonAlloc(from, radius, dir, Hits, dist, MaskWithCreatures(),
                                               QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].distance <= 0f || Passable(Hits[i].collider)) continue;
                if (Hits[i].normal.y >= WalkableNormalY) continue; // ground you walk on is not a wall
                if (Hits[i].distance < at) { at = Hits[i].distance; col = Hits[i].collider; }
            }
            return col != null;
        }

        private static int MaskWithCreatures()
        {
            Mask();
            return _maskWithCreatures;
        }

        private static bool Blocked(Vector3 pos, Vector3 dir, float dist)
        {
            // chest height catches the edge of a low building while the feet are clear
            return Probe(pos + Vector3.up * 0.7f, dir, dist)
                || Probe(pos + Vector3.up * 1.4f, dir, dist);
        }

        // A cast that starts inside a collider reports distance 0, which would read as
        // the player's own feet being a wall.
        private static bool Probe(Vector3 from, Vector3 dir, float dist)
        {
            int n = Physics.SphereCastNonAlloc(from, 0.35f, dir, Hits, dist, Mask(),
                                               QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].distance <= 0f) continue;
                if (Passable(Hits[i].collider)) continue;
                if (Hits[i].normal.y >= WalkableNormalY) continue; // ground you walk on is not a wall
                return true;
            }
            return false;
        }

        /// <summary>How far along <paramref name="dir"/> there's nothing solid, up to
        /// <paramref name="dist"/>.</summary>
        private static float Room(Vector3 pos, Vector3 dir, float dist)
        {
            int n = Physics.SphereCastNonAlloc(pos + Vector3.up * 1f, 0.35f, dir, Hits, dist, Mask(),
                                               QueryTriggerInteraction.Ignore);
            // Returns dist when nothing solid is hit in range.
            float open = dist;
            for (int i = 0; i < n; i++)
                if (!Passable(Hits[i].collider) && Hits[i].distance < open)
                    open = Hits[i].distance;
            return open;
        }

        private static bool Passable(Collider col)
        {
            // layers the player doesn't collide with are passable
            if (col == null) return true;
            var p = Player.m_localPlayer;
            if (p != null && Physics.GetIgnoreLayerCollision(p.gameObject.layer, col.gameObject.layer))
                return true;

            // plants, pickables and anything named like a bush or sapling
            if (!Plugin.IgnorePlants.Value) return false;
            int id = col.GetInstanceID();
            if (PassCache.TryGetValue(id, out bool cached)) return cached;

            bool plant = col.GetComponentInParent<Plant>() != null
                      || col.GetComponentInParent<Pickable>() != null;
            if (!plant)
            {
                var root = col.transform.root;
                // The whole object's root name is used, falling back to the collider's own name.
                string n = (root != null ? root.name : col.name).ToLowerInvariant();
                if (n.Contains("bush") || n.Contains("shrub") || n.Contains("sapling"))
                    plant = true;
            }
            // cache so the per-frame scan doesn't do GetComponentInParent on every obstacle
            if (PassCache.Count > 4000) PassCache.Clear();
            PassCache[id] = plant;
            if (plant) Plugin.Debug("[steer] ignoring " + ((col.transform.root != null)
                ? col.transform.root.name : col.name));
            return plant;
        }

        private static Vector3 Turn(Vector3 dir, float degrees)
        {
            return Quaternion.AngleAxis(degrees, Vector3.up) * dir;
        }

        /// <summary>Ending auto-run gets the steering dropped too, instead of carrying the
        /// angle into the next run.</summary>
        private static void Reset()
        {
            // _lastSide, _holdUntil and _stuckCount are kept, so a side remembered within 3 s
            // still applies to the next run.
            if (_wasSteering) Plugin.Debug("[steer] stopped");
            _angle = 0f;
            _side = 0;
            _slowSince = -1f;
            _wasSteering = false;
        }

        /// <summary>
        /// When the player has barely moved on the ground for a while, something the probes
        /// missed is in the way: jump it if it's low, otherwise turn harder, and after
        /// repeated stucks try the other side.
        /// </summary>
        private static void Unstick(Player p, float now, Vector3 pos, Vector3 moving)
        {
            var body = p.GetComponent<Rigidbody>();
            if (body == null) return;
            Vector3 v = body.linearVelocity;
            v.y = 0f;

            // Horizontal speed at or under 0.6 m/s on the ground counts as slow. Leaving the
            // ground or moving faster restarts the clock.
            if (v.magnitude > 0.6f || !p.IsOnGround()) { _slowSince = -1f; return; }
            // The first slow frame only starts the clock. The player must stay slow for 0.6 s to
            // count as stuck, and the clock is cleared again after each stuck.
            if (_slowSince < 0f) { _slowSince = now; return; }
            if (now - _slowSince < 0.6f) return;
            _slowSince = -1f;

            // Marks it as steering so that "back on course" is logged once the angle eases back to
            // 0.
            _wasSteering = true;

            // Stucks less than 5 s apart count up. A longer gap starts again at 1.
            _stuckCount = now - _lastStuck < 5f ? _stuckCount + 1 : 1;
            _lastStuck = now;

            // on the first stuck, hop over something low when a jump keeps the auto-run
            if (_stuckCount == 1 && Plugin.JumpWhenStuck.Value && Plugin.AutoRunSurvivesJump
                && now - _lastJump > 1f
                && p.HaveStamina(p.m_jumpStaminaUsage)
                && IsLow(pos, moving))
            {
                _lastJump = now;
                p.Jump(false);
                Plugin.Debug("[steer] stuck on something low, jumping over it");
                return;
            }

            // pick the side with more room
            if (_side == 0)
                _side = Room(pos, Turn(moving, 90f), 6f) >= Room(pos, Turn(moving, -90f), 6f) ? 1 : -1;
            if (_stuckCount <= 2)
            {
                // first or second stuck: turn 30 degrees wider than MaxTurn, at most 120
                _angle = _side * Mathf.Min(Plugin.MaxTurn.Value + 30f, 120f);
                _holdUntil = now + 0.8f;
                Plugin.Debug("[steer] stuck, turning harder to the " + (_side > 0 ? "right" : "left"));
            }
            else
            {
                // third stuck in a row: swing to the other side
                _side = -_side;
                // MaxTurn 90 gives 75 on the new side, held for 1.2 s. The count resets so the
                // next stuck starts the cycle over.
                _angle = _side * Mathf.Min(75f, Plugin.MaxTurn.Value);
                _holdUntil = now + 1.2f;
                _stuckCount = 0;
                Plugin.Debug("[steer] still stuck, trying the " + (_side > 0 ? "right" : "left"));
            }
        }

        /// <summary>Whether something just ahead is low enough to jump over.</summary>
        private static bool IsLow(Vector3 pos, Vector3 dir)
            => Jumpable(pos, dir, 1.4f, out _, out _, out _);
    }
}
