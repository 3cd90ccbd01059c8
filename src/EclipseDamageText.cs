/*
 * Sends Eclipse damage numbers to peers over a routed RPC and draws them on each receiver through
 * the game's own damage-text renderer. A postfix on the ZRoutedRpc constructor registers the
 * handler on each new router, and Show calls Update again before sending. Receive validates the
 * packet, checks settings, the camera and the distance, and then draws the text. It recolours the
 * new world text and records whether the damage is the local player's. ApplyOpacity later scales
 * the alpha of those recorded texts and forgets any the game has removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootCustomEffects;

/// <summary>
/// Hooks the constructor that takes a bool, so each new router instance gets the RPC registered as
/// soon as it is built.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) })]
internal static class EclipseTextRegistration
{
    [HarmonyPostfix]
    private static void Postfix() => EclipseDisplay.Update();
}

[HarmonyPatch(typeof(DamageText), "AddInworldText")]
internal static class EclipseOriginalRenderer
{
    /// <summary>
    /// Harmony replaces this body with a copy of DamageText.AddInworldText, so the throw is reached
    /// only if that binding did not happen.
    /// </summary>
    [HarmonyReversePatch]
    internal static void Add(DamageText instance, DamageText.TextType type, Vector3 pos,
        float distance, string text, bool mySelf)
    {
        throw new InvalidOperationException("Original damage text renderer was not bound");
    }
}

internal static class EclipseDisplay
{
    /// <summary>
    /// Sender and receivers must use the same name, or packets are not handled.
    /// </summary>
    private const string Rpc = "ECE_EclipseText_v1";
    /// <summary>
    /// Compared by reference, so registration happens once per router instance.
    /// </summary>
    private static ZRoutedRpc router;
    /// <summary>
    /// These three flags make each first-event log line appear once per router.
    /// </summary>
    private static bool sent;
    private static bool received;
    private static bool rendered;
    /// <summary>
    /// Real time before which further warnings are dropped.
    /// </summary>
    private static float nextWarning;
    /// <summary>
    /// The world texts drawn for Eclipse, each with whether it is the local player's own damage.
    /// </summary>
    private static readonly List<KeyValuePair<object, bool>> drawn = new();
    /// <summary>
    /// Can be null if the field is absent, and Receive then uses 60 as the limit.
    /// </summary>
    private static readonly FieldInfo MaxDistance =
        AccessTools.Field(typeof(DamageText), "m_maxTextDistance");

    internal static void Update()
    {
        var current = ZRoutedRpc.instance;
        if (current == null || ReferenceEquals(current, router)) return;
        current.Register<ZPackage>(Rpc, Receive);
        router = current;
        // Reset so the first-event logs repeat after a new router appears.
        sent = received = rendered = false;
    }

    internal static void Show(Vector3 point, double actual, ZDOID attacker)
    {
        var options = LiveSettings.Current.Eclipse;
        // Rejects zero, negative, NaN and infinite amounts before anything is sent.
        if (!options.ShowDamageText || !WoundLedger.Finite(actual) || actual <= 0d) return;
        try
        {
            Update();
            if (router == null)
            {
                Warn("No routed RPC available for Eclipse text", null);
                return;
            }
            // The offset is applied by the sender, so every receiver draws at the shifted point;
            // offsets 0.5 and 1 move (10, 2, 5) to (10.5, 3, 5).
            point += new Vector3((float)options.TextHorizontalOffset,
                (float)options.TextVerticalOffset, 0f);
            // The write order (point, float amount, attacker) must match the read order in
            // Receive.
            var package = new ZPackage();
            package.Write(point);
            package.Write((float)actual);
            package.Write(attacker);
            router.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, package);
            if (!sent)
            {
                sent = true;
                Plugin.Log.LogInfo($"[EclipseText] sent first damage event: {actual}");
            }
        }
        catch (Exception ex)
        {
            Warn("Could not send Eclipse text", ex);
        }
    }

    private static void Receive(long sender, ZPackage package)
    {
        try
        {
            var point = package.ReadVector3();
            float amount = package.ReadSingle();
            ZDOID attacker = package.ReadZDOID();
            // A non-finite point would make the distance test meaningless, so such packets are
            // dropped.
            if (!WoundLedger.Finite(amount) || amount <= 0f || !Finite(point)) return;
            if (!received)
            {
                received = true;
                Plugin.Log.LogInfo("[EclipseText] received first damage event");
            }
            // Checked after the first-received log, so delivery is still logged when this client
            // has the text turned off.
            if (!LiveSettings.Current.Eclipse.ShowDamageText) return;
            var instance = DamageText.instance;
            var camera = Utils.GetMainCamera();
            if (instance == null || camera == null || Hud.IsUserHidden()) return;
            float distance = Vector3.Distance(camera.transform.position, point);
            // With the 60 fallback, a point 70 units from the camera is skipped.
            float maxDistance = MaxDistance == null ? 60f : (float)MaxDistance.GetValue(instance);
            if (distance > maxDistance) return;
            var texts = (IList)AccessTools.Field(typeof(DamageText), "m_worldTexts").GetValue(instance);
            // The renderer may not add an entry, so only a grown list is treated as a new text,
            // taken to be the last one.
            int beforeAdd = texts.Count;
            EclipseOriginalRenderer.Add(instance, DamageText.TextType.Normal, point, distance,
                LiveSettings.Current.Eclipse.FormatDamage(amount), false);
            if (texts.Count > beforeAdd)
            {
                var worldText = texts[texts.Count - 1];
                var field = AccessTools.Field(worldText.GetType(), "m_textField")
                    .GetValue(worldText);
                var property = AccessTools.Property(field.GetType(), "color");
                // Expects '#' followed by 6 or 8 hex digits; "#FF8000" gives red 1, green 128/255
                // ≈ 0.502, blue 0 and alpha 1.
                string hex = LiveSettings.Current.Eclipse.DamageTextColor.Substring(1);
                Func<int, float> channel = i => byte.Parse(hex.Substring(i, 2),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
                property.SetValue(field, new Color(channel(0), channel(2), channel(4),
                    hex.Length == 8 ? channel(6) : 1f), null);
                // With no local player, ZDOID.None is compared instead, so EclipseAudience decides
                // ownership against it.
                ZDOID local = Player.m_localPlayer == null ? ZDOID.None : Player.m_localPlayer.GetZDOID();
                drawn.Add(new KeyValuePair<object, bool>(worldText,
                    EclipseAudience.IsOwnDamage(attacker.UserID, attacker.ID, local.UserID, local.ID)));
            }
            if (!rendered)
            {
                rendered = true;
                Plugin.Log.LogInfo($"[EclipseText] rendered first damage event ({Plugin.Version})");
            }
        }
        catch (Exception ex)
        {
            Warn("Could not render Eclipse text", ex);
        }
    }

    /// <summary>
    /// Runs after the game has set each text's fading alpha, and scales the alpha of Eclipse texts
    /// still on screen by the configured alpha, lowered for other players' damage.
    /// </summary>
    internal static void ApplyOpacity(DamageText instance)
    {
        // Skips reflection entirely when nothing is tracked.
        if (drawn.Count == 0 || instance == null) return;
        try
        {
            var texts = (IList)AccessTools.Field(typeof(DamageText), "m_worldTexts").GetValue(instance);
            // Drops entries the game no longer holds, so the list does not grow without bound.
            drawn.RemoveAll(text => !texts.Contains(text.Key));
            string color = LiveSettings.Current.Eclipse.DamageTextColor;
            // Only a 9-character "#RRGGBBAA" supplies an alpha; "#FF800080" gives 128/255 ≈ 0.502,
            // and any other length gives 1.
            float configured = color.Length == 9 ? byte.Parse(color.Substring(7, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture) / 255f : 1f;
            foreach (var text in drawn)
            {
                var field = AccessTools.Field(text.Key.GetType(), "m_textField").GetValue(text.Key);
                var property = AccessTools.Property(field.GetType(), "color");
                var value = (Color)property.GetValue(field, null);
                // The factor comes from EclipseAudience, given the ownership flag and the
                // configured alpha.
                value.a *= EclipseAudience.OpacityScale(text.Value, configured);
                property.SetValue(field, value, null);
            }
        }
        catch (Exception ex)
        {
            Warn("Could not set Eclipse text opacity", ex);
        }
    }

    private static bool Finite(Vector3 p) => WoundLedger.Finite(p.x) &&
        WoundLedger.Finite(p.y) && WoundLedger.Finite(p.z);

    private static void Warn(string message, Exception ex)
    {
        // At most one warning per 10 seconds of real time; messages inside that window are lost,
        // not queued.
        if (Time.realtimeSinceStartup < nextWarning) return;
        nextWarning = Time.realtimeSinceStartup + 10f;
        Plugin.Log.LogWarning($"[EclipseText] {message}" + (ex == null ? "" : $" : {ex}"));
    }
}
