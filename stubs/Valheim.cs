// A plain stand-in for the game classes that the plugin patches and calls, in the global namespace
// where the game keeps them. The game itself can't be had here: its state is plain fields that the
// example host and the tests set, and Player.SetControls does the game's part that the patches hook.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>The direction the game moves the character in.</summary>
    public Vector3 m_moveDir;
    public float m_jumpStaminaUsage = 10f;
    public float m_jumpForce = 6f;
    public bool m_onGround = true, m_swimming, m_dead, m_teleporting, m_inAttack, m_encumbered;

    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InAttack() => m_inAttack;
    public bool IsEncumbered() => m_encumbered;
    public virtual bool HaveStamina(float amount) => true;
    protected virtual void UseStamina(float amount) { }

    public void Jump(bool force)
    {
        if (!force && !IsOnGround()) return;
        var body = GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity.y = m_jumpForce;
        m_onGround = false;
        UseStamina(m_jumpStaminaUsage);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private bool m_autoRun;
    /// <summary>The run that SetControls kept this frame: whether the player sprints.</summary>
    public bool m_run;
    public Vector3 m_lookDir = new Vector3(0f, 0f, 1f);
    public float m_stamina = 100f, m_maxStamina = 100f;
    public bool m_attached;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool IsAttached() => m_attached;
    public override bool HaveStamina(float amount) => m_stamina >= amount;
    protected override void UseStamina(float amount) => m_stamina = Math.Max(0f, m_stamina - amount);

    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine("[" + type + "] " + msg);

    /// <summary>autoRun flips auto-run; while auto-running the player goes its forward heading,
    /// with movedir.x added sideways as a strafe, otherwise along movedir.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool run, bool autoRun)
    {
        if (autoRun) m_autoRun = !m_autoRun;
        m_moveDir = m_autoRun ? m_lookDir + new Vector3(m_lookDir.z, 0f, -m_lookDir.x) * movedir.x : movedir;
        m_run = run;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft }
}

public class Chat
{
    public static Chat instance;
    public bool m_hasFocus;
    public bool HasFocus() => m_hasFocus;
}

/// <summary>Whether a screen is showing, kept for each screen on its own; the host sets it.</summary>
public class Screen<T>
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Console : Screen<Console> { }

public class TextInput : Screen<TextInput> { }

public class Menu : Screen<Menu> { }

public class InventoryGui : Screen<InventoryGui> { }

public static class ZInput
{
    /// <summary>The buttons held this frame, set by the host.</summary>
    public static readonly HashSet<string> Held = new HashSet<string>();
    public static bool GetButton(string name) => Held.Contains(name);
}

public class Plant : MonoBehaviour { }

public class Pickable : MonoBehaviour { }

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel;
}
