/*
 * Loads the creature bundle when the plug-in object wakes, adds a brain and an animation-event
 * relay to each listed creature prefab found in it, and keeps the resulting EnemyTypes by asset
 * name. Each frame, Update adds those prefabs to the current NetworkManager, and again whenever
 * that manager changes. It also adds any creature missing from a level to that level's enemy list,
 * then ticks player effects and polls the test console. A Harmony prefix on DoorLock.OnTriggerStay
 * hands creature door contact to the Huggy and Delight brains. The static logger, settings and
 * helpers are shared with the brains, and Awake must run before any of them, since it assigns Log
 * and settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace DaltaNex;

/// <summary>
/// The plug-in's start: gives each creature prefab of the bundle its brain, registers the creatures
/// with the game once its network and round exist, and runs the player effects and the creature
/// test console each frame.
/// </summary>
[BepInPlugin(Guid, "DaltaNex", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "daltanex";
    internal const string BundleFile = "creatures.bundle";
    internal const string LabFile = "DaltaNex.lab.txt";
    /// <summary>
    /// Also stripped off in Awake to give a RuinedBrain its critter's name: BubbaRuinedEnemyType
    /// gives Bubba.
    /// </summary>
    private const string CritterSuffix = "RuinedEnemyType";
    /// <summary>Weight of each creature in a level's spawn draw.</summary>
    private const int Rarity = 30;

    /// <summary>Each creature: its EnemyType asset, its brain and its hit points.</summary>
    private static readonly (string Asset, Type Brain, int Hp)[] Creatures =
    [
        ("HuggyWuggyEnemyType", typeof(HuggyBrain), 20), ("BoxyBooEnemyType", typeof(BoxyBrain), 20),
        ("MissDelightEnemyType", typeof(DelightBrain), 20), ("DogdayMonsterEnemyType", typeof(DogdayBrain), 12),
        ("Bubba" + CritterSuffix, typeof(RuinedBrain), 8), ("Crafty" + CritterSuffix, typeof(RuinedBrain), 8),
        ("Dogday" + CritterSuffix, typeof(RuinedBrain), 8), ("Hoppy" + CritterSuffix, typeof(RuinedBrain), 8),
        ("Picky" + CritterSuffix, typeof(RuinedBrain), 8), ("Bobby" + CritterSuffix, typeof(RuinedBrain), 8),
        ("Catnap" + CritterSuffix, typeof(RuinedBrain), 8), ("Kickin" + CritterSuffix, typeof(RuinedBrain), 8),
    ];

    internal static ManualLogSource Log;
    /// <summary>
    /// These three values and mildShakes are read once, in Awake; editing the file during the
    /// session changes nothing until the plug-in wakes again.
    /// </summary>
    internal static bool ProfileAI;
    internal static float SoundVolume = 1f;
    internal static bool OriginalAudio = true;
    private static ConfigFile settings;
    private static bool mildShakes;
    /// <summary>
    /// Holds the messages LogOnce has already written. It is static, so every plug-in object shares
    /// it, and Awake clears it.
    /// </summary>
    private static readonly HashSet<string> logged = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds only the creatures found in the bundle, keyed by asset name; Update registers each one
    /// with the network and the levels.
    /// </summary>
    private readonly Dictionary<string, EnemyType> creatures = new(StringComparer.Ordinal);
    private CreatureLab lab;
    /// <summary>
    /// The NetworkManager the prefabs were last added to. A different singleton, or the first one
    /// to appear, triggers registration again.
    /// </summary>
    private NetworkManager registeredWith;

    private void Awake()
    {
        Log = Logger;
        settings = Config;
        logged.Clear();
        ProfileAI = Config.Bind("Debug", "ProfileAI", false, "Journaux détaillés de l'IA des créatures.").Value;
        SoundVolume = Config.Bind("Son", "Volume", 1f, "Volume de tous les sons des créatures.").Value;
        OriginalAudio = Config.Bind("Son", "AudioOriginal", true, "Chaque son joue sur sa source d'origine, à son volume et sa hauteur.").Value;
        mildShakes = Config.Bind("Secousses", "Attenuees", false, "Plafonne toute secousse de caméra à la plus douce (Small).").Value;

        // The bundle sits beside the plug-in's DLL. If it is absent, Awake stops here: there are
        // no creatures, lab stays null (hence lab?.Poll) and the door prefix is not applied.
        var bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), BundleFile));
        if (!bundle)
        {
            Log.LogError("Bundle des créatures introuvable : " + BundleFile);
            return;
        }
        foreach (var (asset, brainType, hp) in Creatures)
        {
            var type = bundle.LoadAsset<EnemyType>(asset);
            if (!type || !type.enemyPrefab)
            {
                Log.LogWarning("Créature absente du bundle : " + asset);
                continue;
            }
            var prefab = type.enemyPrefab;
            // The brain goes onto the prefab itself, so every creature later instantiated from it
            // already carries a configured brain.
            var brain = (CreatureBrain)prefab.AddComponent(brainType);
            var animator = prefab.GetComponentInChildren<Animator>(true);
            brain.Configure(type, prefab.GetComponent<NavMeshAgent>(), animator, prefab.transform.Find("Eye"), bundle, hp);
            // Each brain type then gets its own setup; RuinedBrain also receives the critter name
            // taken from its asset name.
            switch (brain)
            {
                case HuggyBrain huggy: huggy.ConfigureGrab(); break;
                case BoxyBrain boxy: boxy.ConfigureCrank(); break;
                case DelightBrain delight: delight.ConfigureWeapon(); break;
                case DogdayBrain dogday: dogday.ConfigureAttackArea(); break;
                case RuinedBrain critter: critter.ConfigureEyes(prefab.transform, bundle, asset.Substring(0, asset.Length - CritterSuffix.Length)); break;
            }
            brain.LoadTuningNow();
            animator.gameObject.AddComponent<CreatureAnimationEvents>().Brain = brain;
            creatures[asset] = type;
            Log.LogInfo($"Créature prête : {type.enemyName} ({asset})");
        }
        lab = new CreatureLab(Path.Combine(Paths.ConfigPath, LabFile), creatures);
        // HasAnyPatches stops a second plug-in object from adding the prefix again, which would
        // run DoorContact twice for each contact.
        if (!Harmony.HasAnyPatches(Guid))
            new Harmony(Guid).Patch(AccessTools.Method(typeof(DoorLock), "OnTriggerStay"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(DoorContact)));
    }

    /// <summary>The plug-in loads before the network and the round exist: it joins them once they do.</summary>
    private void Update()
    {
        var network = NetworkManager.Singleton;
        // Unity's null check is false until the network exists, so registration waits for a frame
        // in which it does.
        if (network && registeredWith != network)
        {
            foreach (var type in creatures.Values) network.AddNetworkPrefab(type.enemyPrefab);
            registeredWith = network;
        }
        if (StartOfRound.Instance)
            foreach (var level in StartOfRound.Instance.levels)
                foreach (var type in creatures.Values)
                    if (!level.Enemies.Exists(e => e.enemyType == type))
                        level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = type, rarity = Rarity });
        PlayerEffects.Tick();
        lab?.Poll();
    }

    /// <summary>A creature touching a shut, unlocked door: Huggy may smash it, which skips the door's own handling; Miss Delight may kick it.</summary>
    private static bool DoorContact(DoorLock __instance, Collider other)
    {
        // Returning true lets DoorLock's own OnTriggerStay run, and locked or open doors go
        // straight to it.
        if (__instance.isLocked || __instance.isDoorOpened) return true;
        var brain = other.GetComponentInParent<CreatureBrain>();
        // When Huggy smashes the door, returning false skips the original for this contact, so the
        // enemy door meter does not also advance.
        if (brain is HuggyBrain huggy && huggy.SmashDoor(__instance)) return false;
        // Miss Delight's kick is left to her brain, and the door's own handling still runs.
        if (brain is DelightBrain delight) delight.NearDoor(__instance);
        return true;
    }

    internal static void LogOnce(string message, bool warning = false)
    {
        // The message text alone is the key, so a text already logged as info is not logged again
        // as a warning.
        if (!logged.Add(message)) return;
        if (warning) Log.LogWarning(message);
        else Log.LogInfo(message);
    }

    /// <summary>A setting whose section is the key's text before its first dot.</summary>
    private static T Setting<T>(string key, T value, string description = null)
    {
        // The key must contain a dot. Huggy.Speed binds key Speed in section Huggy, and A.B.C
        // gives section A and key B.C. With no dot, IndexOf gives -1 and Substring throws
        // ArgumentOutOfRangeException.
        var dot = key.IndexOf('.');
        return settings.Bind(key.Substring(0, dot), key.Substring(dot + 1), value, description).Value;
    }

    internal static float Tune(string key, float value) => Setting(key, value);
    internal static bool TuneFlag(string key, bool value) => Setting(key, value);
    /// <summary>
    /// Binds with no description, taking the section and the key separately.
    /// </summary>
    internal static T Gameplay<T>(string section, string key, T value) => settings.Bind(section, key, value).Value;
    internal static T Gameplay<T>(string key, T value) => Setting(key, value);
    internal static bool Effect(string key, bool value, string description) => Setting(key, value, description);
    internal static float EffectValue(string key, float value, string description) => Setting(key, value, description);

    internal static PlayerControllerB LocalPlayer()
    {
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        // Null when the network manager is missing or its local player isn't controlled.
        return local && local.isPlayerControlled ? local : null;
    }

    /// <summary>Raises the local player's fear to the intensity; returns the rise it applied.</summary>
    internal static float LocalFear(float intensity)
    {
        var local = LocalPlayer();
        var round = StartOfRound.Instance;
        // Raises nothing when there is no local player, when that player is dead, or before the
        // round exists.
        if (!local || local.isPlayerDead || !round) return 0f;
        var before = round.fearLevel;
        local.JumpToFearLevel(intensity);
        // The rise is measured on the round: going from 0.3 to 0.8 gives 0.5, and a call that
        // leaves the level unchanged gives 0.
        return round.fearLevel - before;
    }

    internal static void Shake(ScreenShakeType shake)
    {
        // With mild shakes on, every shake type becomes Small; without a HUD, nothing happens.
        if (HUDManager.Instance) HUDManager.Instance.ShakeCamera(mildShakes ? ScreenShakeType.Small : shake);
    }
}
