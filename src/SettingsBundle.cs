/*
 * Loads the runtime options, three effect definitions and two language files, validates them, and
 * applies them as Current, Plugin.Definitions and localization. Update polls file timestamps and
 * sizes every half second and reloads on change, keeping the last valid values if a reload fails.
 * Clients ask the server every two seconds, sending the digest of the bundle they hold. The server
 * answers only when that digest differs, and a bundle it sends becomes remote and overrides local
 * numbers. When the RPC router changes, remote is dropped and the local bundle is applied again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EpicLootCustomEffects;
/// <summary>
/// The unit that is serialized and synced. Effects must follow the order of EffectNames.
/// </summary>
internal sealed class SettingsBundle
{
    public RuntimeOptions Runtime = null!;
    public List<EpicLoot.MagicItemEffectDefinition> Effects = null!;
}

internal static class LiveSettings
{
    private const string RequestRpc = "ECE_SettingsRequest_v1";
    private const string SyncRpc = "ECE_SettingsSync_v1";
    private static readonly MethodInfo? ServerPeerMethod = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
    internal static RuntimeOptions Current = new();
    /// <summary>
    /// These two arrays run in parallel: the file EffectFiles[i] must declare the Type
    /// EffectNames[i].
    /// </summary>
    private static readonly string[] EffectNames = { Plugin.Effect, VitalityRuntime.Effect, PrecisionStrikeRuntime.Effect };
    private static readonly string[] EffectFiles = { "Eclipse", "Awakening", "PrecisionStrike" };
    /// <summary>
    /// Every file whose write time and length feed Signature, so an edit to a language file also
    /// triggers a reload.
    /// </summary>
    private static readonly string[] Files =
    {
        "runtime.json",
        "effects/Eclipse.json",
        "effects/Awakening.json",
        "effects/PrecisionStrike.json",
        "Korean.json",
        "English.json"
    };
    private static string directory = "";
    private static string signature = "";
    /// <summary>
    /// Remembers a signature that failed, so a broken edit logs one warning instead of one every
    /// poll.
    /// </summary>
    private static string? rejectedSignature;
    /// <summary>
    /// The JSON of the last applied bundle, which Send ships, and its hash, which clients and the
    /// server compare.
    /// </summary>
    private static string serialized = "";
    private static string digest = "";
    private static Func<string, string> read = _ => "";
    private static Jotunn.Entities.CustomLocalization? localization;
    private static Dictionary<string, string>? korean;
    private static Dictionary<string, string>? english;
    private static SettingsBundle? local;
    private static SettingsBundle? remote;
    private static ZRoutedRpc? router;
    private static float nextPoll;
    private static float nextRequest;
    private static bool routerSeen;

    private static long ServerPeer => router == null ? 0L : (long)ServerPeerMethod!.Invoke(router, null)!;

    internal static void Initialize(string path, Func<string, string> reader)
    {
        directory = path;
        read = reader;
        // Only the first two effects had older names.
        for (int i = 0; i < 2; i++)
        {
            string oldEffectPath = Path.Combine(path, "effects/" + new[] { "CumulativeWounds", "VitalityAccumulation" }[i] + ".json");
            string effectPath = Path.Combine(path, "effects/" + EffectFiles[i] + ".json");
            // A legacy file is copied only when the new name is absent, so an existing new file is
            // never overwritten.
            if (!File.Exists(effectPath) && File.Exists(oldEffectPath))
                File.Copy(oldEffectPath, effectPath);
        }
        localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
        // Runs before the signature is taken; an exception here propagates to Plugin.Awake.
        ReloadDisk(true);
        signature = Signature();
    }

    private static string Signature()
    {
        // Builds entries such as "runtime.json:embedded" for absent files, or the name with write
        // ticks and length, so any save that changes either one alters the whole string.
        return string.Join("|", Files.Select(name => {
            FileInfo info = new(Path.Combine(directory, name));
            return name + ":" + (info.Exists ? info.LastWriteTimeUtc.Ticks + ":" + info.Length : "embedded");
        }));
    }

    /// <summary>
    /// Canonicalizes the Type in place before comparing it. It then reads the JSON form and
    /// requires, for each of the six rarities, finite values with MinValue at least 0, MaxValue at
    /// least MinValue and Increment above 0. For example, min 1, max 3, increment 0.5 passes, but
    /// min 2, max 1 fails.
    /// </summary>
    private static void ValidateEffect(EpicLoot.MagicItemEffectDefinition effect, string expected)
    {
        if (effect != null) effect.Type = EffectIdentity.Canonical(effect.Type);
        if (effect == null || effect.Type != expected)
            throw new InvalidDataException("Invalid Type for " + expected);
        Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.FromObject(effect);
        double weight = json["SelectionWeight"]!.Value<double>();
        if (!WoundLedger.Finite(weight) || weight < 0d)
            throw new InvalidDataException(expected + ": SelectionWeight must be finite and nonnegative");
        foreach (string rarity in new[] { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" })
        {
            Newtonsoft.Json.Linq.JToken? value = json["ValuesPerRarity"]?[rarity];
            if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                throw new InvalidDataException(expected + ": missing rarity " + rarity);
            double min = value["MinValue"]!.Value<double>(), max = value["MaxValue"]!.Value<double>(),
                increment = value["Increment"]!.Value<double>();
            if (!WoundLedger.Finite(min) || !WoundLedger.Finite(max) || !WoundLedger.Finite(increment) || min < 0d || max < min || increment <= 0d)
                throw new InvalidDataException(expected + ": invalid range for " + rarity);
        }
    }

    private static void Validate(SettingsBundle? bundle)
    {
        // Exactly three effects are required, matched by position.
        if (bundle == null || bundle.Runtime == null || bundle.Effects == null || bundle.Effects.Count != EffectNames.Length)
            throw new InvalidDataException("Incomplete settings bundle");
        bundle.Runtime.Validate();
        for (int i = 0; i < EffectNames.Length; i++) ValidateEffect(bundle.Effects[i], EffectNames[i]);
    }

    private static Dictionary<string, string> ReadLanguage(string name)
    {
        Dictionary<string, string>? values = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(read(name));
        // Rejects an empty document and any key whose text is null.
        if (values == null || values.Any(p => p.Value == null))
            throw new InvalidDataException("Invalid localization: " + name);
        return values;
    }

    private static void ReloadDisk(bool initial)
    {
        // Everything is parsed and validated before any field is assigned, so a failed reload
        // leaves local and both word tables untouched.
        SettingsBundle bundle = new()
        {
            Runtime = Newtonsoft.Json.JsonConvert.DeserializeObject<RuntimeOptions>(read("runtime.json"))!,
            Effects = EffectFiles.Select(n => Newtonsoft.Json.JsonConvert.DeserializeObject<EpicLoot.MagicItemEffectDefinition>(read("effects/" + n + ".json"))!).ToList()
        };
        Validate(bundle);
        Dictionary<string, string> ko = ReadLanguage("Korean.json"), en = ReadLanguage("English.json");
        local = bundle; korean = ko; english = en;
        // A client that holds server settings reapplies the remote bundle. Only its text changes
        // from disk, and its numbers stay those of the server.
        bool applyingServer = ZNet.instance != null && !ZNet.instance.IsServer() && remote != null;
        Apply(applyingServer ? remote! : local);
        if (!initial)
        {
            Plugin.Log.LogInfo(applyingServer
                ? "JSON reloaded: local text updated; numeric settings remain server-authoritative."
                : "JSON reloaded: effect definitions, runtime settings and localization applied.");
            // After a reload the server pushes the new bundle to peer 0L.
            if (ZNet.instance != null && ZNet.instance.IsServer()) Send(0L);
        }
    }

    private static void RefreshWords(Dictionary<string, string> ko, Dictionary<string, string> en)
    {
        // Reaches the game's Localization by reflection and returns quietly if any piece is
        // missing.
        Type? type = AccessTools.TypeByName("Localization");
        if (type == null) return;
        object? instance = AccessTools.Property(type, "instance")?.GetValue(null, null);
        if (instance == null) return;
        string? selected = AccessTools.Method(type, "GetSelectedLanguage")?.Invoke(instance, null) as string;
        MethodInfo? add = AccessTools.Method(type, "AddWord", new[] { typeof(string), typeof(string) });
        if (add == null) return;
        // English is the base, and Korean entries override it only when Korean is the selected
        // language.
        Dictionary<string, string> selectedWords = new(en);
        if (selected == "Korean") foreach (var pair in ko) selectedWords[pair.Key] = pair.Value;
        foreach (var pair in selectedWords) add.Invoke(instance, new object[] { pair.Key, pair.Value });
    }

    private static void UpdateLanguages()
    {
        if (korean == null || english == null) return;
        // Placeholders get invariant-culture numbers with up to three decimals, for example 2.5
        // gives "2.5" and 5.0 gives "5".
        Func<string, string> expand = text => text.Replace("{eclipse_duration}", Current.Eclipse.DurationSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{awakening_refresh}", VitalityState.RefreshDuration.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{awakening_duration}", Current.Awakening.DurationSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{awakening_conversion}", Current.Awakening.DamageConversionPercent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        Dictionary<string, string> ko = korean.ToDictionary(p => p.Key, p => expand(p.Value));
        Dictionary<string, string> en = english.ToDictionary(p => p.Key, p => expand(p.Value));
        // Clearing first removes keys that were dropped from the files.
        localization!.ClearAll();
        localization.AddJsonFile("Korean", Newtonsoft.Json.JsonConvert.SerializeObject(ko));
        localization.AddJsonFile("English", Newtonsoft.Json.JsonConvert.SerializeObject(en));
        RefreshWords(ko, en);
    }

    /// <summary>
    /// Validates again because remote bundles arrive here too. Registration with EpicLoot is
    /// skipped until Ready, which leaves it to Plugin.Awake during startup. The digest is taken
    /// from the bundle actually applied, so it always matches what a client holds.
    /// </summary>
    private static void Apply(SettingsBundle bundle)
    {
        Validate(bundle);
        Current = bundle.Runtime;
        UpdateLanguages();
        Plugin.Definitions.Clear();
        Plugin.Definitions.AddRange(bundle.Effects);
        if (Plugin.Ready) Plugin.RegisterEffect();
        serialized = Newtonsoft.Json.JsonConvert.SerializeObject(bundle);
        // Uppercase hexadecimal of the SHA-256 of the UTF-8 JSON, with the dashes removed.
        using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(serialized))).Replace("-", "");
        // Asks EpicLoot's equipment effect cache to Reset for the local player, if that type is
        // found.
        if (Plugin.Ready && Player.m_localPlayer != null && AccessTools.TypeByName("EpicLoot.EquipmentEffectCache") is Type cacheType)
            AccessTools.Method(cacheType, "Reset")?.Invoke(null, new object[] { Player.m_localPlayer });
    }

    private static void Send(long peer)
    {
        if (router == null || serialized == null) return;
        ZPackage package = new();
        package.Write(serialized);
        router.InvokeRoutedRPC(peer, SyncRpc, package);
    }

    /// <summary>
    /// Runs every frame and acts only when ZRoutedRpc.instance has changed. The first call just
    /// marks the router as seen. Later changes revert to the local bundle, because any remote
    /// settings belonged to the previous session.
    /// </summary>
    private static void EnsureRouter()
    {
        ZRoutedRpc? current = ZRoutedRpc.instance;
        if (current == router) return;
        router = current;
        remote = null;
        nextRequest = 0f;
        // local is set by the ReloadDisk run in Initialize, before any call to Update.
        if (routerSeen) Apply(local!);
        routerSeen = true;
        if (router == null) return;
        // Handlers are registered on each new router, since they belong to that instance.
        router.Register<string>(RequestRpc, (sender, known) => {
            // A client without remote sends "", and a digest is never empty once Apply has run, so
            // such a client always gets a reply.
            if (ZNet.instance != null && ZNet.instance.IsServer() && known != digest) Send(sender);
        });
        router.Register<ZPackage>(SyncRpc, (sender, pkg) => {
            // Servers ignore this message, and clients ignore it from any sender other than the
            // server peer.
            if (ZNet.instance == null || ZNet.instance.IsServer() || sender != ServerPeer) return;
            try
            {
                SettingsBundle bundle = Newtonsoft.Json.JsonConvert.DeserializeObject<SettingsBundle>(pkg.ReadString())!;
                // remote is set only after validation, so a rejected package leaves the previous
                // settings in place.
                Validate(bundle); remote = bundle; Apply(bundle);
                Plugin.Log.LogInfo("Authoritative server effect settings applied.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Server settings rejected; keeping last valid values: " + ex.Message); }
        });
    }

    internal static void Update()
    {
        EnsureRouter();
        float now = Time.realtimeSinceStartup;
        if (now >= nextPoll)
        {
            nextPoll = now + 0.5f;
            string current = Signature();
            if (current != signature)
            {
                // The signature advances only on success. A bad edit is therefore retried each
                // poll, but warned about once per distinct file state.
                try { ReloadDisk(false); signature = current; rejectedSignature = null; }
                catch (Exception ex)
                {
                    if (rejectedSignature != current) Plugin.Log.LogWarning("JSON reload rejected; keeping last valid values: " + ex.Message);
                    rejectedSignature = current;
                }
            }
        }
        // Clients request every two real seconds, and skip the request while no server peer id is
        // known.
        if (router != null && ZNet.instance != null && !ZNet.instance.IsServer() && now >= nextRequest)
        {
            nextRequest = now + 2f;
            long peer = ServerPeer;
            if (peer != 0L) router.InvokeRoutedRPC(peer, RequestRpc, remote == null ? "" : digest);
        }
    }
}
