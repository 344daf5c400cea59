using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoWalkAround;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// One plugin, loaded once as BepInEx loads it, so Harmony patches Player.SetControls; each test
/// places boxes round the player at the origin, facing +z, and reads what SetControls kept.
/// </summary>
public class PluginTests : IDisposable
{
    private static readonly GameObject Host;
    private static readonly Player Me;
    private static readonly Rigidbody Body;
    private static readonly Action[] Defaults;
    private static readonly TextWriter StandardOut = System.Console.Out;
    private readonly List<GameObject> _placed = new List<GameObject>();
    private readonly StringWriter _out = new StringWriter();

    static PluginTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        // the plugin asks once, at the first stuck, whether a jump keeps auto-run going
        Chainloader.PluginInfos["Pip.ImprovedAutoRunAndJump"] = new PluginInfo();
        var playerObject = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        Body = playerObject.AddComponent<Rigidbody>();
        Me = Player.m_localPlayer = playerObject.AddComponent<Player>();
        Chat.instance = new Chat();
        Host = new GameObject("BepInEx_Manager");
        Host.AddComponent<Plugin>();
        Defaults = new[]
        {
            Keep(Plugin.Enabled), Keep(Plugin.ToggleKey), Keep(Plugin.StartTurning), Keep(Plugin.LookAhead),
            Keep(Plugin.MaxTurn), Keep(Plugin.PauseWhileStrafing), Keep(Plugin.AvoidCreatures),
            Keep(Plugin.IgnorePlants), Keep(Plugin.AutoJump), Keep(Plugin.JumpWhenStuck), Keep(Plugin.MaxJumpHeight),
            Keep(Plugin.AutoSprint), Keep(Plugin.SprintStartPercent), Keep(Plugin.SprintStopPercent),
            Keep(Plugin.DetailedLog)
        };
    }

    private static Action Keep<T>(ConfigEntry<T> entry)
    {
        T value = entry.Value;
        return () => entry.Value = value;
    }

    public PluginTests()
    {
        foreach (var restore in Defaults) restore();
        // auto-run off resets the steering and the sprint; each test has its own stretch of time
        if (AutoRunning()) Me.SetControls(default, false, true);
        Time.time += 100f;
        Frame();
        Me.transform.position = default;
        Body.linearVelocity = default;
        Me.m_onGround = true;
        Me.m_stamina = 100f;
        Chat.instance.m_hasFocus = Console.m_visible = false;
        ZoneSystem.instance = null;
        Box("Ground", "Default", 0f, -0.5f, 0f, 1000f, 1f, 1000f);
        System.Console.SetOut(_out);
    }

    public void Dispose()
    {
        foreach (var go in _placed) UnityEngine.Object.Destroy(go);
        System.Console.SetOut(StandardOut);
    }

    private static bool AutoRunning() => (bool)AccessTools.Field(typeof(Player), "m_autoRun").GetValue(Me);

    private static void Frame(float strafe = 0f, bool autoRun = false)
    {
        Time.time += Time.fixedDeltaTime;
        Me.SetControls(new Vector3(strafe, 0f, 0f), false, autoRun);
    }

    private static void StartAutoRun() => Frame(autoRun: true);

    /// <summary>A box standing on the ground, centred at x, z.</summary>
    private GameObject Box(string name, string layer, float x, float y, float z, float w, float h, float d)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = new Vector3(x, y, z);
        go.AddComponent<BoxCollider>().size = new Vector3(w, h, d);
        _placed.Add(go);
        return go;
    }

    private GameObject Wall(float x, float z, float w, float d = 0.4f, float h = 2f) =>
        Box("Wall", "static_solid", x, h / 2f, z, w, h, d);

    private static float Degrees(Vector3 v) => MathF.Atan2(v.x, v.z) * 180f / MathF.PI;

    [Fact]
    public void Load_binds_the_settings_with_their_defaults_and_patches_SetControls()
    {
        Assert.True(Plugin.Enabled.Value && Plugin.PauseWhileStrafing.Value && Plugin.IgnorePlants.Value
                    && Plugin.JumpWhenStuck.Value && Plugin.AutoSprint.Value);
        Assert.False(Plugin.AvoidCreatures.Value || Plugin.AutoJump.Value || Plugin.DetailedLog.Value);
        Assert.Equal(KeyCode.None, Plugin.ToggleKey.Value.MainKey);
        Assert.Equal(TurnStart.WhenClose, Plugin.StartTurning.Value);
        Assert.Equal(new[] { 3f, 90f, 1.1f, 100f, 0f }, new[] { Plugin.LookAhead.Value, Plugin.MaxTurn.Value,
            Plugin.MaxJumpHeight.Value, Plugin.SprintStartPercent.Value, Plugin.SprintStopPercent.Value });
        string file = File.ReadAllText("BepInEx/config/" + Plugin.GUID + ".cfg");
        foreach (var section in new[] { "1 - General", "2 - Steering", "3 - Compatibility", "4 - Sprint", "9 - Debug" })
            Assert.Contains("[" + section + "]", file);
        Assert.Equal(15, file.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));

        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "SetControls"));
        Assert.Equal(Plugin.GUID, Assert.Single(patches.Prefixes).owner);
        Assert.Equal(Plugin.GUID, Assert.Single(patches.Postfixes).owner);
    }

    [Fact]
    public void Toggle_key_flips_steering_but_not_while_typing_or_with_no_key()
    {
        void Press()
        {
            Input.KeysDown.Add(KeyCode.F8);
            Host.SendMessage("Update");
            Input.KeysDown.Clear();
        }
        Press();
        Assert.True(Plugin.Enabled.Value); // no key set
        Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.F8);
        Press();
        Assert.False(Plugin.Enabled.Value);
        Assert.Contains("[TopLeft] Auto-run steering off", _out.ToString());
        Chat.instance.m_hasFocus = true;
        Press();
        Assert.False(Plugin.Enabled.Value);
        Chat.instance.m_hasFocus = false;
        Console.m_visible = true;
        Press();
        Assert.False(Plugin.Enabled.Value);
        Console.m_visible = false;
        Press();
        Assert.True(Plugin.Enabled.Value);
    }

    [Fact]
    public void Sprint_cycle_sprints_when_full_rests_at_stop_and_the_run_key_holds_it_off()
    {
        Plugin.SprintStopPercent.Value = 20f;
        Plugin.SprintStartPercent.Value = 60f;
        bool RunAt(float stamina)
        {
            Me.m_stamina = stamina;
            Frame();
            return Me.m_run;
        }
        StartAutoRun();
        Me.m_maxStamina = 0f;
        Assert.False(RunAt(100f)); // no max stamina: run is left as it came
        Me.m_maxStamina = 100f;
        Assert.Equal(new[] { true, false, false, true }, new[] { RunAt(100f), RunAt(20f), RunAt(59f), RunAt(60f) });

        ZInput.Held.Add("Run");
        Frame();
        Frame(); // held, not pressed again
        ZInput.Held.Clear();
        Assert.False(RunAt(100f));

        Frame(autoRun: true); // off
        Frame();
        StartAutoRun();
        Assert.True(RunAt(100f));
    }

    [Fact]
    public void Steering_turns_toward_the_side_with_more_room_keeps_straight_when_clear_and_pauses_for_strafing()
    {
        StartAutoRun();
        Assert.Equal(0f, Degrees(Me.m_moveDir));
        Wall(2f, 1.2f, 4f); // from x = 0 to 4: more room to the left
        Frame(strafe: 0.2f);
        Assert.Equal((0.2f, 1f), (Me.m_moveDir.x, Me.m_moveDir.z)); // the strafe, untouched
        Frame();
        Assert.InRange(Degrees(Me.m_moveDir), -90f, -15f);
        Assert.Equal(1f, Me.m_moveDir.magnitude, 3);
    }

    [Fact]
    public void Unstick_turns_harder_then_swings_to_the_other_side_on_the_third_stuck()
    {
        Wall(0f, 0.5f, 4f); // the player stands against it
        StartAutoRun();
        float[] seen = new float[3];
        for (int stuck = 0; stuck < 3; stuck++)
        {
            Time.time += 0.6f;
            Frame();
            seen[stuck] = Degrees(Me.m_moveDir);
            Frame(); // the clock starts again
        }
        Assert.Equal(new[] { 120f, 120f, -75f }, seen.Select(a => MathF.Round(a)));
    }

    [Fact]
    public void Unstick_jumps_a_low_log_when_a_jump_keeps_auto_run()
    {
        Wall(0f, 0.6f, 4f, 0.6f, 0.5f);
        StartAutoRun();
        Time.time += 0.6f;
        Frame();
        Assert.Equal(Me.m_jumpForce, Body.linearVelocity.y);
        Assert.Equal(90f, Me.m_stamina);
    }

    [Fact]
    public void Auto_jump_clears_a_wide_low_log_at_running_speed_but_not_one_a_shallow_turn_gets_round()
    {
        Plugin.AutoJump.Value = true;
        Body.linearVelocity = new Vector3(0f, 0f, 7f);
        var narrow = Wall(0f, 1.5f, 0.6f, 0.6f, 0.5f);
        StartAutoRun();
        Assert.Equal(0f, Body.linearVelocity.y);
        UnityEngine.Object.Destroy(narrow);
        Wall(0f, 1.5f, 30f, 0.6f, 0.5f);
        Time.time += 2f;
        Frame();
        Assert.Equal(Me.m_jumpForce, Body.linearVelocity.y);
        Assert.Equal(0f, Degrees(Me.m_moveDir));
        Wall(0f, 1.2f, 4f);
        Frame(); // in the air the turn is held, with no probing
        Assert.Equal(0f, Degrees(Me.m_moveDir));
    }

    [Fact]
    public void Jumpable_refuses_a_creature_a_tall_wall_no_ground_behind_and_water_behind()
    {
        Plugin.AutoJump.Value = true;
        bool Jumps(Action place)
        {
            var before = _placed.Count;
            place();
            Time.time += 2f;
            Body.linearVelocity = new Vector3(0f, 0f, 7f);
            Me.m_onGround = true;
            Frame();
            foreach (var go in _placed.Skip(before)) UnityEngine.Object.Destroy(go);
            return Body.linearVelocity.y > 0f;
        }
        StartAutoRun();
        Plugin.AvoidCreatures.Value = true; // so that no shallow turn gets round it either
        Assert.False(Jumps(() => Box("Boar", "character", 0f, 0.25f, 1.5f, 30f, 0.5f, 0.6f).AddComponent<Character>()));
        Plugin.AvoidCreatures.Value = false;
        Assert.False(Jumps(() => Wall(0f, 1.5f, 30f, 0.6f, 1.6f)));
        ZoneSystem.instance = new ZoneSystem { m_waterLevel = 5f };
        Assert.False(Jumps(() => Wall(0f, 1.5f, 30f, 0.6f, 0.5f)));
        ZoneSystem.instance = null;
        Assert.True(Jumps(() => Wall(0f, 1.5f, 30f, 0.6f, 0.5f)));
        UnityEngine.Object.Destroy(_placed[0]); // the ground
        Assert.False(Jumps(() =>
        {
            Box("Ledge", "Default", 0f, -0.5f, 0f, 30f, 1f, 3.4f);
            Wall(0f, 1.5f, 30f, 0.6f, 0.5f);
        }));
    }

    [Fact]
    public void Detailed_log_lines_come_only_with_DetailedLog_on()
    {
        Wall(0f, 1.2f, 4f);
        StartAutoRun();
        Assert.DoesNotContain("[steer]", _out.ToString());
        Frame(autoRun: true);
        Plugin.DetailedLog.Value = true;
        StartAutoRun();
        Assert.Contains("[steer] obstacle ahead, turning", _out.ToString());
    }

    [Fact]
    public void Early_looks_LookAhead_ahead_where_WhenClose_looks_close()
    {
        Wall(0f, 2.5f, 4f);
        StartAutoRun();
        Assert.Equal(0f, Degrees(Me.m_moveDir));
        Plugin.StartTurning.Value = TurnStart.Early;
        Frame();
        Assert.NotEqual(0f, Degrees(Me.m_moveDir));
    }

    [Fact]
    public void IgnorePlants_passes_plants_pickables_and_bushes_and_none_with_it_off_and_ignored_layers_pass_always()
    {
        var plant = Wall(0f, 1.2f, 4f);
        plant.AddComponent<Plant>();
        var berries = new GameObject("Raspberries") { layer = plant.layer };
        berries.AddComponent<Pickable>();
        var bush = Box("Bush01", "Default_small", 10f, 1f, 1.2f, 4f, 2f, 0.4f);
        var child = Box("collider", "static_solid", 20f, 1f, 1.2f, 4f, 2f, 0.4f);
        child.transform.parent = berries.transform;
        foreach (var go in new[] { plant, bush, child })
        {
            Me.transform.position = new Vector3(go.transform.position.x, 0f, 0f);
            Plugin.IgnorePlants.Value = true;
            StartAutoRun();
            Assert.Equal(0f, Degrees(Me.m_moveDir));
            Frame(autoRun: true);
            Plugin.IgnorePlants.Value = false;
            StartAutoRun();
            Assert.NotEqual(0f, Degrees(Me.m_moveDir));
            Frame(autoRun: true);
        }

        // a layer the player doesn't collide with passes too, whatever IgnorePlants says
        int piece = LayerMask.NameToLayer("piece");
        Physics.IgnoreLayerCollision(Me.gameObject.layer, piece, true);
        Me.transform.position = new Vector3(30f, 0f, 0f);
        Box("Cart", "piece", 30f, 1f, 1.2f, 4f, 2f, 0.4f);
        StartAutoRun();
        Physics.IgnoreLayerCollision(Me.gameObject.layer, piece, false);
        Assert.Equal(0f, Degrees(Me.m_moveDir));
    }

    [Fact]
    public void AvoidCreatures_steers_round_a_creature_only_when_on()
    {
        Box("Boar", "character", 0f, 0.9f, 1.2f, 0.6f, 1.8f, 0.6f).AddComponent<Character>();
        StartAutoRun();
        Assert.Equal(0f, Degrees(Me.m_moveDir));
        Plugin.AvoidCreatures.Value = true;
        Frame();
        Assert.NotEqual(0f, Degrees(Me.m_moveDir));
    }

    [Fact]
    public void The_side_last_taken_is_kept_for_the_next_obstacle_within_3_seconds()
    {
        var first = Wall(2f, 1.2f, 4f); // more room to the left
        StartAutoRun();
        Assert.True(Degrees(Me.m_moveDir) < 0f);
        UnityEngine.Object.Destroy(first);
        for (int i = 0; i < 60 && Degrees(Me.m_moveDir) != 0f; i++) Frame(); // back on course
        Assert.Equal(0f, Degrees(Me.m_moveDir));
        Wall(0f, 1.2f, 4f); // even on both sides, which by itself goes right
        Frame();
        Assert.True(Degrees(Me.m_moveDir) < 0f);
        Frame(autoRun: true);
        Time.time += 3f;
        StartAutoRun();
        Assert.True(Degrees(Me.m_moveDir) > 0f);
    }
}
