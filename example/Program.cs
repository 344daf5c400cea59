// The start: a short host that loads the plugin as BepInEx would and plays the game's part on a
// scene file, one frame at a time at 50 frames a second. See README.md for the scene's lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AutoWalkAround;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
if (args.Length != 1)
{
    System.Console.Error.WriteLine("usage: dotnet run --project example -- SCENE");
    return 2;
}

int frames = 500;
var boxes = new List<(string layer, float x, float z, float w, float d, float h, string name)>();
var creatures = new List<(float x, float z)>();
var mods = new List<string>();
var keys = new List<(int frame, KeyCode key)>();
var runs = new HashSet<int>();
var autoRuns = new HashSet<int> { 0 };
var chat = new List<(int from, int to)>();
var strafe = new List<(int from, int to)>();
string[] lines = File.ReadAllLines(args[0]);
for (int i = 0; i < lines.Length; i++)
{
    string[] w = lines[i].Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w.FirstOrDefault())
        {
            case null: break;
            case "frames" when w.Length == 2: frames = int.Parse(w[1]); break;
            case "box" or "soft" when w.Length is 6 or 7:
                boxes.Add((w[0] == "box" ? "static_solid" : "Default_small", F(w[1]), F(w[2]), F(w[3]), F(w[4]),
                    F(w[5]), w.Length == 7 ? w[6] : "Rock"));
                break;
            case "creature" when w.Length == 3: creatures.Add((F(w[1]), F(w[2]))); break;
            case "mod" when w.Length == 2: mods.Add(w[1]); break;
            case "key" when w.Length == 3: keys.Add((int.Parse(w[1]), Enum.Parse<KeyCode>(w[2]))); break;
            case "run" when w.Length == 2: runs.Add(int.Parse(w[1])); break;
            case "chat" when w.Length == 3: chat.Add((int.Parse(w[1]), int.Parse(w[2]))); break;
            case "strafe" when w.Length == 3: strafe.Add((int.Parse(w[1]), int.Parse(w[2]))); break;
            case "autorun" when w.Length == 2: autoRuns.Add(int.Parse(w[1])); break;
            default: throw new FormatException();
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
    {
        System.Console.Error.WriteLine(args[0] + ":" + (i + 1) + ": can't read \"" + lines[i].Trim() + "\"");
        return 1;
    }
}

// BepInEx's part: the installed plugins, then this one added to an object of its own.
foreach (var guid in mods) Chainloader.PluginInfos[guid] = new PluginInfo();
var host = new GameObject("BepInEx_Manager");
host.AddComponent<Plugin>();

// The game's part: the ground, the scene and the player at the origin, facing +z.
Box("Ground", "Default", 0f, -0.5f, 0f, 1000f, 1f, 1000f);
foreach (var b in boxes) Box(b.name, b.layer, b.x, b.h / 2f, b.z, b.w, b.h, b.d);
foreach (var c in creatures) Box("Creature", "character", c.x, 0.9f, c.z, 0.6f, 1.8f, 0.6f).gameObject.AddComponent<Character>();
var playerObject = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
var body = playerObject.AddComponent<Rigidbody>();
var player = Player.m_localPlayer = playerObject.AddComponent<Player>();
Chat.instance = new Chat();

int solid = LayerMask.GetMask("Default", "static_solid", "character");
float dt = Time.fixedDeltaTime;
for (int f = 0; f < frames; f++)
{
    Time.time = f * dt;
    Input.KeysDown.Clear();
    foreach (var k in keys.Where(k => k.frame == f)) Input.KeysDown.Add(k.key);
    ZInput.Held.Clear();
    if (runs.Contains(f)) ZInput.Held.Add("Run");
    Chat.instance.m_hasFocus = chat.Any(c => c.from <= f && f <= c.to);
    host.SendMessage("Update");
    bool strafing = strafe.Any(s => s.from <= f && f <= s.to);
    player.SetControls(new Vector3(strafing ? 1f : 0f, 0f, 0f), false, autoRuns.Contains(f));

    // the move along m_moveDir, not into a solid box, then gravity down to the ground below
    Vector3 pos = player.transform.position;
    Vector3 move = player.m_moveDir;
    move.y = 0f;
    if (move.magnitude > 1f) move = move / move.magnitude;
    move = move * ((player.m_run ? 7f : 4f) * dt);
    if (Physics.CheckSphere(pos + move + Vector3.up * 0.6f, 0.3f, solid)) move = new Vector3();
    float vy = body.linearVelocity.y - 9.81f * dt;
    Vector3 next = pos + move + Vector3.up * (vy * dt);
    player.m_onGround = Physics.Raycast(pos + move + Vector3.up * 0.5f, Vector3.down, out RaycastHit ground, 50f,
        solid, QueryTriggerInteraction.Ignore) && ground.point.y >= next.y;
    if (player.m_onGround)
    {
        next.y = ground.point.y;
        vy = 0f;
    }
    player.transform.position = next;
    body.linearVelocity = move / dt + Vector3.up * vy;
    player.m_stamina = Math.Clamp(player.m_stamina + (player.m_run ? -10f : 5f) * dt, 0f, player.m_maxStamina);

    if ((f + 1) % 25 == 0)
        System.Console.WriteLine($"{Time.time + dt,6:0.00}s  x {next.x,6:0.00}  y {next.y,5:0.00}  z {next.z,6:0.00}  "
            + $"{(player.m_run ? "sprint" : "run   ")}  stamina {player.m_stamina / player.m_maxStamina * 100f,3:0}%");
}
Vector3 end = player.transform.position;
System.Console.WriteLine($"ended at x {end.x:0.00}, z {end.z:0.00} after {frames} frames");
return 0;

static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

static BoxCollider Box(string name, string layer, float x, float y, float z, float w, float h, float d)
{
    var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
    go.transform.position = new Vector3(x, y, z);
    var box = go.AddComponent<BoxCollider>();
    box.size = new Vector3(w, h, d);
    return box;
}
