/*
 * Runs a scripted session in place of the game. The constructor builds, in order, a world object
 * with the network, scene, camera and damage-text components, then a local player, then the
 * EpicLoot and plug-in objects. Frame advances the Time clocks by one fixed step and sends Update,
 * then a fixed update to every character, then LateUpdate. Execute splits a command line and
 * dispatches it to Spawn, SetEffect, Hit, Wait, Status, Texts or Quit, printing argument errors
 * instead of throwing them. Hit goes through Character.Damage, so the routed RPC, resistance and
 * health steps of the game objects all run on it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using BepInEx;
using EpicLoot;
using EpicLootCustomEffects;
using UnityEngine;

namespace Example;

/// <summary>
/// Does the game's and BepInEx's part: makes the world and the local player, loads EpicLoot and
/// the plug-in, runs frames at the game's fixed step and carries out the commands.
/// </summary>
public sealed class Host
{
    public const float Step = 0.02f;
    public readonly Player Player;
    readonly GameObject world = new("World"), epicLoot = new("EpicLoot"), plugin = new("EpicLootCustomEffects");
    readonly bool realTime;
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly float clockStart = Time.realtimeSinceStartup;
    long frames;

    /// <summary>
    /// A real-time host paces its frames by the clock; otherwise frames run back to back. With an
    /// address it hosts a game there (server) or joins the game hosted there (connect).
    /// </summary>
    public Host(string pluginFolder, bool realTime = false, IPEndPoint server = null, IPEndPoint connect = null)
    {
        this.realTime = realTime;
        Paths.PluginPath = pluginFolder;
        ZNet net = world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        // When joining, no routed-RPC object is made here. Otherwise this peer makes one as
        // server, and its constructor stores itself in ZRoutedRpc.instance, so the unassigned
        // object is still the one used.
        if (connect != null) net.Connect(connect);
        else new ZRoutedRpc(true);
        if (server != null) { net.StartServer(server); Console.WriteLine($"Hosting a game on {server}."); }
        Camera.main = world.AddComponent<Camera>();
        Camera.main.transform.position = new Vector3(0f, 2f, -3f);
        world.AddComponent<DamageText>();
        // Made before EpicLoot and the plug-in, so Player.m_localPlayer is already set when their
        // Awake runs.
        Player = MakePlayer("Player");
        epicLoot.AddComponent<EpicLootPlugin>();
        plugin.AddComponent<Plugin>();
    }

    static Player MakePlayer(string name)
    {
        GameObject go = new(name);
        // Must come before Player: Character's Awake looks up the ZNetView and registers its
        // damage RPC on it.
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        player.m_rightItem = new ItemDrop.ItemData();
        player.SetMaxHealth(100f);
        player.SetHealth(100f);
        return Player.m_localPlayer = player;
    }

    public void Frame()
    {
        // The n-th frame is due at n × Step on the stopwatch. Frame 50 with 0.97 s elapsed sleeps
        // 30 ms, and a host that has fallen behind sleeps not at all until it has caught up.
        if (realTime && TimeSpan.FromSeconds(++frames * Step) - clock.Elapsed is { Ticks: > 0 } ahead) Thread.Sleep(ahead);
        Time.deltaTime = Step;
        Time.time += Step;
        Time.realtimeSinceStartup = realTime ? clockStart + (float)clock.Elapsed.TotalSeconds : Time.realtimeSinceStartup + Step;
        // LateUpdate comes after all the updates, and there DamageText ages its texts by the
        // Time.deltaTime set above.
        world.SendMessage("Update");
        plugin.SendMessage("Update");
        // Copied first, so a character made or destroyed during an update does not change the
        // shared list while it is being enumerated.
        foreach (Character c in Character.GetAllCharacters().ToArray()) c.CustomFixedUpdate(Step);
        world.SendMessage("LateUpdate");
    }

    public void Wait(double seconds)
    {
        // 0.5 s gives 25 frames and 0.011 s rounds to 1 frame, while less than half a step, or a
        // negative time, gives none.
        for (int i = 0; i < Math.Round(seconds / Step); i++) Frame();
    }

    /// <summary>Carries out one command line; false once the session ends.</summary>
    public bool Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        try
        {
            switch (words[0])
            {
                case "spawn": Spawn(words[1], Number(words[2]), words.Skip(3).ToArray()); break;
                case "effect": SetEffect(words[1], Number(words[2])); break;
                case "hit": Hit(Monster(words[1]), Number(words[2]), words.Length > 3 ? words[3] : "slash"); break;
                case "wait": Wait(Number(words[1])); break;
                case "status": Status(); break;
                case "texts": Texts(); break;
                case "quit": Quit(); return false;
                default: Console.WriteLine("Unknown command: " + words[0]); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException or InvalidOperationException)
        {
            // Missing words, bad numbers and unknown monsters, damage types or modifiers are
            // printed and the session goes on; any other exception leaves Execute.
            Console.WriteLine("Cannot do '" + line + "': " + e.Message);
        }
        return true;
    }

    /// <summary>Unloads the plug-in (OnDestroy runs), then EpicLoot, then ends the world.</summary>
    void Quit()
    {
        // The plug-in goes first, so its OnDestroy still finds EpicLoot and the world in place.
        // Characters go before the world, taken from a copy of the list that their OnDestroy
        // shrinks.
        UnityEngine.Object.Destroy(plugin);
        UnityEngine.Object.Destroy(epicLoot);
        foreach (Character c in Character.GetAllCharacters().ToArray()) UnityEngine.Object.Destroy(c.gameObject);
        UnityEngine.Object.Destroy(world);
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static Character Monster(string name)
        => Character.GetAllCharacters().FirstOrDefault(c => !c.IsPlayer() && c.gameObject.name.Equals(name, StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException("no monster named " + name);

    /// <summary>A hostile monster near the player; TYPE=MODIFIER words set its resistances.</summary>
    public Character Spawn(string name, float health, params string[] modifiers)
    {
        GameObject go = new(name);
        // Counted before this monster's Character is added, so monsters line up 1.5 apart along z:
        // the first at 0, the third at 3.
        go.transform.position = new Vector3(2f, 0f, 1.5f * Character.GetAllCharacters().Count(c => !c.IsPlayer()));
        go.AddComponent<ZNetView>();
        Character monster = go.AddComponent<Character>();
        monster.SetMaxHealth(health);
        monster.SetHealth(health);
        // Boxed so that FieldInfo.SetValue changes this one copy of the struct. Setting a field on
        // the unboxed value would change only a temporary; the cast below writes the result back.
        object resistances = monster.m_damageModifiers;
        // "fire=weak" sets m_fire to Weak, ignoring case; a word without = throws
        // IndexOutOfRangeException.
        foreach (string[] pair in modifiers.Select(m => m.Split('=')))
            Field(typeof(HitData.DamageModifiers), pair[0]).SetValue(resistances, Enum.Parse<HitData.DamageModifier>(pair[1], true));
        monster.m_damageModifiers = (HitData.DamageModifiers)resistances;
        Console.WriteLine($"Spawned {name} with {health} health.");
        return monster;
    }

    static System.Reflection.FieldInfo Field(Type type, string name)
        => type.GetField("m_" + name.ToLowerInvariant()) ?? throw new ArgumentException("no damage type " + name);

    /// <summary>Sets a magic effect on the player's weapon; 0 removes it.</summary>
    public void SetEffect(string effect, float value)
    {
        MagicItem item = Player.m_rightItem.GetMagicItem() ?? new MagicItem();
        // Any earlier entry of this type is dropped first, so an effect appears at most once and 0
        // leaves it absent.
        item.Effects.RemoveAll(e => e.EffectType == effect);
        if (value != 0f) item.Effects.Add(new MagicItemEffect { EffectType = effect, EffectValue = value });
        Player.m_rightItem.SaveMagicItem(item);
        Console.WriteLine($"Weapon effect {effect} = {value}.");
    }

    /// <summary>A direct weapon strike of the player, made as the game makes it.</summary>
    public void Hit(Character target, float damage, string type = "slash")
    {
        HitData hit = new() { m_attacker = Player.GetZDOID(), m_hitType = HitData.HitType.PlayerHit, m_point = target.GetCenterPoint() };
        object damages = hit.m_damage;
        Field(typeof(HitData.DamageTypes), type).SetValue(damages, damage);
        hit.m_damage = (HitData.DamageTypes)damages;
        target.Damage(hit);
    }

    void Status()
    {
        foreach (Character c in Character.GetAllCharacters())
            Console.WriteLine(FormattableString.Invariant($"{c.gameObject.name}: health {c.GetHealth():0.##} / {c.GetMaxHealth():0.##}{(c.IsDead() ? " (dead)" : "")}"));
    }

    void Texts()
    {
        foreach (DamageText.WorldTextInstance text in DamageText.instance.m_worldTexts)
        {
            Color c = text.m_textField.color;
            Console.WriteLine(FormattableString.Invariant(
                $"\"{text.m_textField.text}\" at {text.m_worldPos} colour #{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2} alpha {c.a:0.00}"));
        }
        Console.WriteLine($"{DamageText.instance.m_worldTexts.Count} damage numbers on screen.");
    }
}
