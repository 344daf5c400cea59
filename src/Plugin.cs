/*
 * Adds two things to Valheim's auto-run as a BepInEx plugin: obstacle steering, and a
 * stamina-driven sprint cycle. Awake binds the settings and applies both Harmony patches to
 * Player.SetControls, and Update flips the Enabled setting from an optional hotkey. The
 * SprintCycle prefix rewrites the run flag each frame from stamina and the run key. The Steering
 * postfix reads the heading already written to m_moveDir, sphere-casts ahead, and keeps a yaw
 * offset in static fields; the offset grows when blocked and eases back to zero once the straight
 * path clears. Both patches act only for the local player and reset their state when auto-run
 * stops.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

// Builds on Valheim's auto-run. While auto-run is going, this mod looks ahead and, if the
// way is blocked, adds a sideways turn until the path is clear, then turns back, so you keep
// going the same way around trees, rocks, fences and walls instead of stopping. It also has an
// optional toggle key (none by default) and a sprint cycle that runs with auto-run.
namespace AutoWalkAround
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "dalvolin.AutoWalkAround";
        public const string NAME = "Auto Walk Around";
        public const string VERSION = "1.0.3";

        /// <summary>
        /// Static so the patch classes can read settings directly; all are assigned in Awake,
        /// before any patched SetControls call can reach them.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<TurnStart> StartTurning;
        internal static ConfigEntry<float> LookAhead;
        internal static ConfigEntry<float> MaxTurn;
        internal static ConfigEntry<bool> PauseWhileStrafing;
        internal static ConfigEntry<bool> AvoidCreatures;
        internal static ConfigEntry<bool> AutoJump;
        internal static ConfigEntry<bool> JumpWhenStuck;
        internal static ConfigEntry<bool> AutoSprint;
        internal static ConfigEntry<float> SprintStartPercent;
        internal static ConfigEntry<float> SprintStopPercent;
        internal static ConfigEntry<bool> DetailedLog;
        internal static ConfigEntry<bool> IgnorePlants;

        /// <summary>
        /// Cache for AutoRunSurvivesJump: -1 means not looked up yet, 0 absent, 1 present.
        /// </summary>
        private static int _survives = -1;

        // true when Improved Auto-run and Jump is installed: the only setup where a jump
        // leaves auto-run going. Without it, jumping stops auto-run and ends the walk.
        internal static bool AutoRunSurvivesJump
        {
            get
            {
                // Looked up on first read and then cached, so the loaded-plugin table is searched
                // only once.
                if (_survives < 0) _survives = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Pip.ImprovedAutoRunAndJump") ? 1 : 0;
                return _survives == 1;
            }
        }

        private void Awake()
        {
            Log = Logger;
            // The numbered section names set the order of the groups in the config file;
            // AcceptableValueRange entries clamp out-of-range values to their limits.
            Enabled = Config.Bind("1 - General", "Enabled", true, "While auto-running, steer around trees, rocks, fences and walls in your way, then carry on in the same direction.");
            ToggleKey = Config.Bind("1 - General", "ToggleKey", new KeyboardShortcut(KeyCode.None), "Optional key that turns the steering on and off in game. None = no key.");
            StartTurning = Config.Bind("2 - Steering", "StartTurning", TurnStart.WhenClose, "WhenClose: keep running until you're right at the obstacle, then go along it until the auto-run direction is clear again. Early: start turning LookAhead metres before the obstacle.");
            LookAhead = Config.Bind("2 - Steering", "LookAhead", 3f, new ConfigDescription("How far ahead to look for obstacles, in metres, when StartTurning is Early.", new AcceptableValueRange<float>(1.5f, 8f)));
            MaxTurn = Config.Bind("2 - Steering", "MaxTurn", 90f, new ConfigDescription("The widest turn used to get around something, in degrees.", new AcceptableValueRange<float>(30f, 120f)));
            PauseWhileStrafing = Config.Bind("3 - Compatibility", "PauseWhileStrafing", true, "Stop steering while you strafe by hand (with Improved Auto-run and Jump, strafing doesn't end auto-run). Turn off if you never strafe during auto-run.");
            AvoidCreatures = Config.Bind("2 - Steering", "AvoidCreatures", false, "Also steer around creatures and other players. Off by default because moving creatures make the path wobble.");
            IgnorePlants = Config.Bind("2 - Steering", "IgnorePlants", true, "Run straight through bushes, saplings (young trees still growing) and berry or crop plants instead of steering around them.");
            AutoJump = Config.Bind("2 - Steering", "AutoJump", false, "Jump over low obstacles (fallen logs, small rocks) instead of going around them. Keep this off unless auto-run survives a jump (Improved Auto-run and Jump does that).");
            JumpWhenStuck = Config.Bind("2 - Steering", "JumpWhenStuck", true, "When you get stuck on something low (a fallen log), jump over it. Only used with Improved Auto-run and Jump installed, since a jump ends the game's own auto-run.");
            AutoSprint = Config.Bind("4 - Sprint", "AutoSprint", true, "While auto-running, sprint whenever your stamina is full, stop when it runs out, wait for it to fill up again, and repeat.");
            SprintStartPercent = Config.Bind("4 - Sprint", "StartAtPercent", 100f, new ConfigDescription("Stamina (in % of max) needed to start sprinting again.", new AcceptableValueRange<float>(10f, 100f)));
            SprintStopPercent = Config.Bind("4 - Sprint", "StopAtPercent", 0f, new ConfigDescription("Stamina (in % of max) at which sprinting stops. 0 = run until it's empty.", new AcceptableValueRange<float>(0f, 90f)));
            DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false, "Writes details to the BepInEx log.");
            // PatchAll applies every Harmony-attributed class in this assembly, here SprintCycle
            // and Steering.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void Update()
        {
            KeyboardShortcut key = ToggleKey.Value;
            // A shortcut of None means no key is set, so the method returns before checking any
            // input.
            if (key.MainKey == KeyCode.None || !ToggleKey.Value.IsDown()) return;
            // ignore the key while you're typing in chat, the console or a text box
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (global::Console.IsVisible() || global::TextInput.IsVisible()) return;
            // Both patches read Enabled every frame, so the toggle takes effect on the next
            // SetControls call.
            Enabled.Value = !Enabled.Value;
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Auto-run steering " + (Enabled.Value ? "on" : "off"));
        }

        internal static void Debug(string msg)
        {
            // The message string is still built by callers even when detailed logging is off.
            if (DetailedLog.Value) Log.LogInfo(msg);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class SprintCycle
    {
        /// <summary>
        /// True while this class asks the game to sprint.
        /// </summary>
        static bool _sprinting;
        /// <summary>
        /// Whether the last frame was in active auto-run, so leaving it clears state once instead
        /// of every frame.
        /// </summary>
        static bool _wasAuto;
        /// <summary>
        /// Set when the player stops sprinting with the run key; it blocks the stamina rule from
        /// restarting sprint until the key is pressed again or auto-run ends.
        /// </summary>
        static bool _heldOff;
        /// <summary>
        /// Key state from the previous frame, used to turn a held key into a single press.
        /// </summary>
        static bool _keyWasDown;

        // the run key: press it to stop or resume sprinting
        static bool RunKeyDown()
        {
            // While a chat, console, menu, text box or inventory has focus, the key reads as up,
            // so typing never toggles sprint.
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (global::Console.IsVisible() || Menu.IsVisible() || global::TextInput.IsVisible() || InventoryGui.IsVisible()) return false;
            return ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        }

        // Prefix, low priority: runs after Improved Auto-run and Jump's patch,
        // so the run value set here is what the game gets this frame.
        [HarmonyPriority(Priority.Low)]
        [HarmonyPrefix]
        [HarmonyAfter("Pip.ImprovedAutoRunAndJump")]
        static void Prefix(Player __instance, ref bool run, bool ___m_autoRun)
        {
            if (__instance != Player.m_localPlayer) return;

            // detect the run key every frame (even if this class is off) so a keypress isn't missed
            bool keyDown = RunKeyDown();
            // A press counts only on the frame the key goes from up to down, so holding it toggles
            // once.
            bool keyPressed = keyDown && !_keyWasDown;
            _keyWasDown = keyDown;

            // Any reason to stop (feature off, no auto-run, attached, swimming, dead) drops sprint
            // and the hold-off, so the next auto-run starts fresh.
            if (!Plugin.Enabled.Value || !Plugin.AutoSprint.Value || !___m_autoRun || __instance.IsAttached() || __instance.IsSwimming() || __instance.IsDead())
            {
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
            // Guards the percentage division below against a zero or negative maximum.
            if (max <= 0f) return;
            float percent = __instance.GetStamina() / max * 100f;

            if (keyPressed)
            {
                // Pressing the key flips sprint; stopping it this way sets _heldOff, and pressing
                // again clears it.
                _sprinting = !_sprinting;
                _heldOff = !_sprinting;
                Plugin.Debug(_sprinting ? "[sprint] your key: sprinting" : "[sprint] your key: stopped, waiting for you");
            }
            else if (!_sprinting && !_heldOff && percent >= Plugin.SprintStartPercent.Value - 0.5f)
            {
                // The 0.5 tolerance lets stamina count as full just short of the target: with
                // StartAtPercent 100, 99.6% already starts sprinting.
                _sprinting = true;
                Plugin.Debug("[sprint] stamina full, sprinting");
            }
            else if (_sprinting && ((percent <= Plugin.SprintStopPercent.Value + 0.5f) || percent < 1f))
            {
                // With StopAtPercent 0 the threshold is 0.5%; below 1% sprint always stops,
                // whatever the setting.
                _sprinting = false;
                Plugin.Debug("[sprint] out of stamina, resting");
            }

            // Written on every active frame, so while auto-run lasts this replaces the game's own
            // run input.
            run = _sprinting;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class Steering
    {
        /// <summary>
        /// Used both as the look-ahead distance in WhenClose mode and as the height of the lower
        /// probe in Blocked.
        /// </summary>
        const float CloseDistance = 0.7f;
        /// <summary>
        /// Hits whose normal.y is at least 0.6 count as slopes; the same value is reused as 0.6 m/s
        /// and 0.6 s in Unstick and as a distance factor when easing back.
        /// </summary>
        const float WalkableNormalY = 0.6f;

        /// <summary>
        /// Current yaw offset in degrees added to the auto-run heading; positive turns right, 0
        /// means going straight.
        /// </summary>
        static float _angle;
        /// <summary>
        /// Side of the current detour: 1 right, -1 left, 0 none.
        /// </summary>
        static int _side;
        /// <summary>
        /// Until this time the offset is held and not eased back toward straight.
        /// </summary>
        static float _holdUntil;
        static float _lastJump;
        static bool _wasSteering;
        /// <summary>
        /// The side of the last finished detour, preferred by FindOpening until _lastSideUntil, 3 s
        /// after it ends.
        /// </summary>
        static int _lastSide;
        static float _lastSideUntil;
        /// <summary>
        /// How many stuck events came within 5 s of each other; it picks the response in Unstick.
        /// </summary>
        static int _stuckCount;
        static int _mask;
        static int _maskWithCreatures;
        /// <summary>
        /// Start time of the current slow spell, or -1 when not timing.
        /// </summary>
        static float _slowSince = -1f;
        /// <summary>
        /// Starts far in the past, so the first stuck event can never count as a repeat.
        /// </summary>
        static float _lastStuck = -100f;
        /// <summary>
        /// One buffer shared by Probe and Room; each reads its results before the next cast, and
        /// hits beyond 16 are dropped.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// Result of the plant test, keyed by collider instance id.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, bool> PassCache = new System.Collections.Generic.Dictionary<int, bool>();

        static int Mask()
        {
            // 0 marks the masks as not built yet; they are built on first use and then reused.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "viewblock");
                _maskWithCreatures = _mask | LayerMask.GetMask("character", "character_net", "character_noenv");
            }
            return Plugin.AvoidCreatures.Value ? _maskWithCreatures : _mask;
        }

        // Postfix, low priority: runs after Improved Auto-run and Jump's patch and the game's own
        // heading code have set the heading this frame, so the fixed heading is what moves the character.
        [HarmonyAfter("Pip.ImprovedAutoRunAndJump")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        static void Postfix(Player __instance, Vector3 movedir, bool ___m_autoRun, ref Vector3 ___m_moveDir)
        {
            // The patch returns here for other players because all state below is static and
            // belongs to the local player alone.
            if (__instance != Player.m_localPlayer) return;
            if (!Plugin.Enabled.Value || !___m_autoRun || __instance.IsAttached() || __instance.IsSwimming() || __instance.IsDead() || __instance.IsTeleporting())
            {
                Reset();
                return;
            }

            // a strafe key held this frame means the player took over sideways movement
            if (Plugin.PauseWhileStrafing.Value && Mathf.Abs(movedir.x) > 0.1f)
            {
                Reset();
                return;
            }

            // Only horizontal direction is steered; the vertical part is put back when the heading
            // is rewritten.
            Vector3 heading = ___m_moveDir;
            heading.y = 0f;
            float speed = heading.magnitude;
            if (speed < 0.01f)
            {
                Reset();
                return;
            }
            Vector3 dir = heading / speed;

            Vector3 pos = __instance.transform.position;
            float now = Time.time;
            bool early = Plugin.StartTurning.Value == TurnStart.Early;
            // WhenClose looks just 0.7 m ahead, so turning starts only right at the obstacle.
            float lookAhead = early ? Plugin.LookAhead.Value : CloseDistance;

            if (Plugin.AutoJump.Value) TryJump(__instance, pos, dir, now);

            // Blocked straight on but the current turn is clear: only the hold is extended, so no
            // new angle is picked while going round.
            if (Blocked(pos, dir, lookAhead) && _angle != 0f && !Blocked(pos, Turn(dir, _angle), lookAhead))
            {
                // we are part way through coming round and that way is clear: keep going with
                // the same turn rather than swinging back into the obstacle
                _holdUntil = now + 0.35f;
            }
            else if (Blocked(pos, dir, lookAhead))
            {
                // FindOpening never returns 0 (at least 15 degrees or MaxTurn), so _side always
                // ends up 1 or -1.
                float angle = FindOpening(pos, dir, lookAhead);
                if (!_wasSteering) Plugin.Debug("[steer] obstacle ahead, turning " + angle.ToString("0") + " degrees");
                _angle = angle;
                _side = angle >= 0f ? 1 : -1;
                _holdUntil = now + 0.35f;
                _wasSteering = true;
            }
            else if (now > _holdUntil && _angle != 0f)
            {
                // Eases back by 120 degrees per second of fixed timestep: with a 0.02 s step that
                // is 2.4 degrees per call, so 90 degrees takes about 38 calls.
                float next = Mathf.MoveTowards(_angle, 0f, 120f * Time.fixedDeltaTime);
                // The step is taken only if that direction is clear; in Early mode it checks 0.6
                // of LookAhead (3 m gives 1.8 m), so straightening can begin sooner.
                if (!Blocked(pos, Turn(dir, next), early ? lookAhead * WalkableNormalY : lookAhead)) _angle = next;
                if (_angle == 0f)
                {
                    if (_wasSteering) Plugin.Debug("[steer] back on course");
                    if (_side != 0)
                    {
                        _lastSide = _side;
                        // The finished detour's side is remembered for 3 s, so a nearby next
                        // obstacle is passed on the same side.
                        _lastSideUntil = now + 3f;
                    }
                    _side = 0;
                    _wasSteering = false;
                }
            }

            // not making headway: get off whatever is in the way
            Unstick(__instance, now, pos, Turn(dir, _angle));

            // Rewritten only while turning; horizontal speed is kept, and the game's vertical
            // component is added back.
            if (_angle != 0f) ___m_moveDir = Turn(dir, _angle) * speed + Vector3.up * ___m_moveDir.y;
        }

        // Prefers to keep going the way we were already going (or the way we came round last
        // time), and only changes sides if that way is properly blocked.
        static float FindOpening(Vector3 pos, Vector3 heading, float ahead)
        {
            // Angles go in 15 degree steps up to MaxTurn; the 0.1 margin keeps the last step
            // despite float sums, so 90 checks 15, 30, 45, 60, 75 and 90.
            float max = Plugin.MaxTurn.Value;
            // The current detour side wins, then the last side if still within its 3 s, else no
            // preference and both sides are tried at each step.
            int prefer = _side != 0 ? _side : (Time.time < _lastSideUntil ? _lastSide : 0);
            for (float a = 15f; a <= max + 0.1f; a += 15f)
            {
                if (prefer != 0)
                {
                    if (!Blocked(pos, Turn(heading, a * prefer), ahead)) return a * prefer;
                    continue;
                }
                bool right = !Blocked(pos, Turn(heading, a), ahead);
                bool left = !Blocked(pos, Turn(heading, -a), ahead);
                if (right && left) return Clearer(pos, heading, a, ahead);
                if (right) return a;
                if (left) return -a;
            }
            // nothing on the preferred side was clear: try the other side before giving up
            if (prefer != 0)
                for (float a = 15f; a <= max + 0.1f; a += 15f)
                    if (!Blocked(pos, Turn(heading, -a * prefer), ahead)) return -a * prefer;
            // Nothing was clear on either side: the full MaxTurn is used on the preferred side, or
            // to the right when there is none.
            return (prefer != 0 ? prefer : 1) * max;
        }

        static float Clearer(Vector3 pos, Vector3 heading, float a, float ahead)
        {
            // Room is measured 15 degrees past the candidate on each side over 1.5 × LookAhead
            // (4.5 m by default), even in WhenClose mode; a tie goes right.
            float rightRoom = Room(pos, Turn(heading, a + 15f), Plugin.LookAhead.Value * 1.5f);
            float leftRoom = Room(pos, Turn(heading, -a - 15f), Plugin.LookAhead.Value * 1.5f);
            return rightRoom >= leftRoom ? a : -a;
        }

        static void Unstick(Player p, float now, Vector3 pos, Vector3 moving)
        {
            // Without a rigidbody no speed is known, so stuck detection is skipped.
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 v = rb.linearVelocity;
            v.y = 0f;
            // Counts as stuck only on the ground with horizontal speed at most 0.6; falling,
            // jumping or moving restarts the timer.
            if (v.magnitude > WalkableNormalY || !p.IsOnGround())
            {
                _slowSince = -1f;
                return;
            }
            if (_slowSince < 0f)
            {
                _slowSince = now;
                return;
            }
            if (now - _slowSince < WalkableNormalY) return; // give it 0.6s before acting

            _slowSince = -1f;
            _wasSteering = true;
            // A stuck within 5 s of the last one adds to the count; a later one starts again at 1.
            _stuckCount = now - _lastStuck < 5f ? _stuckCount + 1 : 1;
            _lastStuck = now;

            // something only just above the ground is in the way (a fallen log): jump it instead
            if (_stuckCount == 1 && Plugin.JumpWhenStuck.Value && Plugin.AutoRunSurvivesJump
                && IsLow(pos, moving) && now - _lastJump > 1f)
            {
                _lastJump = now;
                p.Jump(false);
                Plugin.Debug("[steer] stuck on something low, jumping over it");
                return;
            }

            // With no side chosen yet, the side with more room at 90 degrees within 6 m is taken;
            // a tie goes right.
            if (_side == 0) _side = Room(pos, Turn(moving, 90f), 6f) >= Room(pos, Turn(moving, -90f), 6f) ? 1 : -1;
            if (_stuckCount <= 2)
            {
                // First and second stuck: turn wider than MaxTurn by 30, capped at 120 (MaxTurn 90
                // gives 120), held 0.8 s.
                _angle = _side * Mathf.Min(Plugin.MaxTurn.Value + 30f, 120f);
                _holdUntil = now + 0.8f;
                Plugin.Debug("[steer] stuck, turning harder to the " + (_side > 0 ? "right" : "left"));
            }
            else
            {
                // the first way wasn't it either, so round the other side
                _side = -_side;
                _angle = _side * Mathf.Min(75f, Plugin.MaxTurn.Value);
                _holdUntil = now + 1.2f;
                // Count goes back to 0, so the next stuck within 5 s counts as a first one again
                // and may jump.
                _stuckCount = 0;
                Plugin.Debug("[steer] still stuck, trying the " + (_side > 0 ? "right" : "left"));
            }
        }

        static bool IsLow(Vector3 pos, Vector3 dir)
        {
            // Low means blocked 0.3 m up within 1.2 m but clear 1.3 m up within 1.6 m.
            return Probe(pos + Vector3.up * 0.3f, dir, 1.2f) && !Probe(pos + Vector3.up * 1.3f, dir, 1.6f);
        }

        static void TryJump(Player p, Vector3 pos, Vector3 heading, float now)
        {
            if (now - _lastJump < 1f || !p.IsOnGround()) return;
            bool kneeBlocked = Probe(pos + Vector3.up * 0.3f, heading, 1.2f);
            // Same test as IsLow, but the upper probe is at 1.1 m, so slightly taller things still
            // count as jumpable here.
            bool higherClear = !Probe(pos + Vector3.up * 1.1f, heading, 1.6f);
            if (kneeBlocked && higherClear)
            {
                _lastJump = now;
                p.Jump(false);
                Plugin.Debug("[steer] jumping over a low obstacle");
            }
        }

        static bool Blocked(Vector3 pos, Vector3 dir, float dist)
        {
            // Something at either 0.7 m or 1.4 m height blocks, so a gap at only one of those
            // heights does not read as clear.
            return Probe(pos + Vector3.up * CloseDistance, dir, dist) || Probe(pos + Vector3.up * 1.4f, dir, dist);
        }

        static bool Probe(Vector3 from, Vector3 dir, float dist)
        {
            int n = Physics.SphereCastNonAlloc(from, 0.35f, dir, Hits, dist, Mask(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // Hits at distance 0 are colliders already overlapping the sphere at its start;
                // they are skipped, along with passable ones.
                if (Hits[i].distance <= 0f || Passable(Hits[i].collider)) continue;
                if (Hits[i].normal.y >= WalkableNormalY) continue; // a ramp or sloped ground, keep going
                return true;
            }
            return false;
        }

        static float Room(Vector3 pos, Vector3 dir, float dist)
        {
            // Unlike Probe, this counts overlaps at distance 0 and ignores slope normals, and it
            // returns the full distance when nothing is hit.
            int n = Physics.SphereCastNonAlloc(pos + Vector3.up * 1f, 0.35f, dir, Hits, dist, Mask(), QueryTriggerInteraction.Ignore);
            float nearest = dist;
            for (int i = 0; i < n; i++)
            {
                if (Passable(Hits[i].collider)) continue;
                if (Hits[i].distance < nearest) nearest = Hits[i].distance;
            }
            return nearest;
        }

        static bool Passable(Collider col)
        {
            if (col == null) return true;
            Player local = Player.m_localPlayer;
            // Layers the physics settings ignore against the player's layer cannot block the
            // player, so they pass.
            if (local != null && Physics.GetIgnoreLayerCollision(local.gameObject.layer, col.gameObject.layer)) return true; // our own mount or body
            if (!Plugin.IgnorePlants.Value) return false;
            int id = col.GetInstanceID();
            if (PassCache.TryGetValue(id, out bool cached)) return cached;
            cached = false;
            // A Plant or Pickable anywhere up the parent chain marks the collider passable;
            // otherwise the root object's name is checked.
            if (col.GetComponentInParent<Plant>() != null || col.GetComponentInParent<Pickable>() != null) cached = true;
            else
            {
                Transform root = col.transform.root;
                string name = (root != null ? root.name : col.name).ToLowerInvariant();
                if (name.Contains("bush") || name.Contains("shrub") || name.Contains("sapling")) cached = true;
            }
            // The whole cache is dropped past 4000 entries, which keeps its size bounded as
            // colliders come and go.
            if (PassCache.Count > 4000) PassCache.Clear();
            PassCache[id] = cached;
            // The log line appears only when a collider is first classified, since cached results
            // return earlier.
            if (cached)
                Plugin.Debug("[steer] ignoring " + (col.transform.root != null ? col.transform.root.name : col.name));
            return cached;
        }

        static Vector3 Turn(Vector3 dir, float degrees)
        {
            // Rotates about world up; in Unity positive degrees turn clockwise seen from above,
            // which is to the right.
            return Quaternion.AngleAxis(degrees, Vector3.up) * dir;
        }

        /// <summary>
        /// Clears the current detour only; _lastSide, _stuckCount, _holdUntil and _lastJump keep
        /// their values.
        /// </summary>
        static void Reset()
        {
            if (_wasSteering) Plugin.Debug("[steer] stopped");
            _angle = 0f;
            _side = 0;
            _slowSince = -1f;
            _wasSteering = false;
        }
    }

    /// <summary>
    /// Stored in the config file as StartTurning.
    /// </summary>
    public enum TurnStart
    {
        WhenClose = 0,
        Early = 1
    }
}
