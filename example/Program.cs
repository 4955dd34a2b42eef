// The host's part: builds the stand-in facility, loads the plug-in as BepInEx does, starts the
// session as host with a second player connected, runs frames at a fixed step of simulated time and
// takes the players' actions from standard input, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    /// <summary>
    /// Printed whenever a line is not understood: Act or Player returns false, or a missing word or
    /// bad number throws. Each verb listed here should have a matching case in Act or Player.
    /// </summary>
    const string Actions = @"Actions, one a line:
  wait <seconds>                     run the frames
  land [n]                           the ship lands; n creatures spawn from the level's list (0 by default)
  leave                              the ship leaves
  <who> move <x> <z>                 who: me (the host) or mate (the second player)
  <who> look <x> <z>                 turns the player's view to that point
  <who> hit | use | take             hits the nearest creature, uses the nearest handle, takes the nearest loot
  me sprint on|off
  noise <x> <z> <loudness>
  blast <x> <z>
  stun                               stuns the creature nearest to the host
  door lock|unlock
  status";

    /// <summary>
    /// Set once in Main after the plug-ins load, then read by Act, Player and Status; null before
    /// that.
    /// </summary>
    static Facility facility;

    static void Main()
    {
        // Makes the invariant culture the default for the process's threads, so formatting that
        // names no culture does not depend on the machine's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Engine.Reset();
        // Must come before LoadPlugins: each plug-in's constructor binds its config file under
        // Paths.ConfigPath, and SetRoot creates that folder first.
        Paths.SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        LoadPlugins();
        // The plug-ins load before the facility exists, so the network manager and round that
        // Plugin.Update waits for appear only from here on.
        facility = Facility.Build();
        Console.WriteLine($"Config file: {Path.Combine(Paths.ConfigPath, "daltanex.cfg")}");
        Console.WriteLine($"Creature test console command file: {Path.Combine(Paths.ConfigPath, "DaltaNex.lab.txt")}");
        // From here on, every event that HostRecord notes is printed at once, between the echoed
        // actions.
        HostRecord.Added += Console.WriteLine;
        AudioSource.Played += play => Console.WriteLine(
            FormattableString.Invariant($"[{play.Time,7:F2}s] sound {play.Clip} on {play.Source.name} volume={play.Volume:F2} pitch={play.Pitch:F2}"));
        // One step runs before any action is read, so per-frame work such as Plugin.Update, which
        // puts the creatures on the level's enemy list, has run before the first land.
        Engine.Step(Facility.Step);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines, and lines whose first word starts with #, are skipped without an echo,
            // so an action script can carry comments.
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            try
            {
                // A short line throws IndexOutOfRangeException when a missing word is read (wait
                // alone reads w[1]), and a bad number throws FormatException from Parse. Both
                // print Actions and the loop goes on; any other exception leaves Main and ends the
                // program.
                if (!Act(words)) Console.WriteLine(Actions);
            }
            catch (FormatException) { Console.WriteLine(Actions); }
            catch (IndexOutOfRangeException) { Console.WriteLine(Actions); }
        }
    }

    /// <summary>As BepInEx's chain loader: every plug-in class of the plug-in assembly gets its object.</summary>
    static void LoadPlugins()
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DaltaNex.dll"));
        // Only types that both derive from BaseUnityPlugin and carry BepInPlugin get an object,
        // each on a new GameObject named after the type.
        foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
            new GameObject(type.Name).AddComponent(type);
    }

    /// <summary>
    /// Always parses with the invariant culture, so the dot is the decimal separator: 2.5 reads as
    /// 2.5 whatever the machine's settings.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns false, which makes Main print Actions, for an unknown first word, door followed by
    /// anything but lock or unlock, me or mate with no second word, or an action that Player
    /// doesn't know.
    /// </summary>
    static bool Act(string[] w)
    {
        switch (w[0])
        {
            // For example, wait 1 runs 50 frames of 0.02 s through Facility.Run.
            case "wait": Facility.Run(Number(w[1])); return true;
            // Without a count the ship lands with no creatures; any creatures are drawn from the
            // level's list, where Plugin.Update put them.
            case "land": facility.Round.LandShip(w.Length > 1 ? int.Parse(w[1]) : 0); return true;
            case "leave": facility.Round.ShipLeave(); return true;
            case "noise": facility.Rounds.PlayAudibleNoise(new Vector3(Number(w[1]), 0, Number(w[2])), 30f, Number(w[3])); return true;
            case "blast": facility.Rounds.LoudNoiseBlast(new Vector3(Number(w[1]), 0, Number(w[2]))); return true;
            case "stun":
                // Nearest skips dead creatures and gives null when none is alive. No distance
                // limit applies here, and the host is recorded as the one who stunned it, for 2
                // seconds.
                var stunned = facility.Nearest(facility.Host, out _);
                if (stunned) stunned.SetEnemyStunned(true, 2f, facility.Host);
                return true;
            // The guard sends door with any other word, or with none, to default and so to the
            // help text.
            case "door" when w.Length > 1 && (w[1] == "lock" || w[1] == "unlock"):
                if (w[1] == "lock") facility.Door.LockDoor();
                else facility.Door.UnlockDoor();
                return true;
            case "status": Status(); return true;
            // The when guard covers both words, so me or mate alone falls to default instead of
            // letting Player read a missing w[1].
            case "me" or "mate" when w.Length > 1: return Player(w[0] == "me" ? facility.Host : facility.Mate, w);
            default: return false;
        }
    }

    static bool Player(PlayerControllerB player, string[] w)
    {
        switch (w[1])
        {
            case "move": player.TeleportPlayer(new Vector3(Number(w[2]), 0, Number(w[3]))); return true;
            case "look": Facility.Look(player, new Vector3(Number(w[2]), 0, Number(w[3]))); return true;
            // The guard limits sprint to the host; mate sprint, or a word other than on or off,
            // falls to default. The value set here stays until the next sprint line.
            case "sprint" when player == facility.Host && w.Length > 2 && (w[2] == "on" || w[2] == "off"):
                InputSystem.actions.FindAction("Sprint").Set(w[2] == "on" ? 1f : 0f);
                return true;
            case "hit":
                var creature = facility.Nearest(player, out var distance);
                // Reach is 3.5 m, measured between the two positions; the hit deals force 1 and is
                // credited to this player.
                if (creature && distance <= 3.5f) creature.HitEnemy(1, player, true);
                else Console.WriteLine("no creature in reach");
                return true;
            case "use":
                // Only the single nearest handle is tried. If it is beyond 3 m, or Interact
                // refuses because it is not interactable or still cooling down, the message prints
                // even when another handle is within reach.
                var handle = UnityEngine.Object.FindObjectsOfType<InteractTrigger>()
                    .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
                if (!handle || Vector3.Distance(handle.transform.position, player.transform.position) > 3f || !handle.Interact(player))
                    Console.WriteLine("no usable handle in reach");
                return true;
            case "take":
                // Loot that is already held is left out, so take picks the nearest free item,
                // which must be within 2 m.
                var loot = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld)
                    .OrderBy(g => Vector3.Distance(g.transform.position, player.transform.position)).FirstOrDefault();
                if (loot && Vector3.Distance(loot.transform.position, player.transform.position) <= 2f) loot.PickUp(player);
                else Console.WriteLine("no loot in reach");
                return true;
            default: return false;
        }
    }

    static void Status()
    {
        var round = facility.Round;
        // Fear is printed for the host only, because the round's fearLevel follows the local
        // player.
        foreach (var p in round.allPlayerScripts)
            Console.WriteLine(FormattableString.Invariant(
                $"player {p.playerUsername} (client {p.actualClientId}) at {p.transform.position} health={p.health} dead={p.isPlayerDead}{(p == facility.Host ? $" fear={round.fearLevel:F2}" : "")} slowdown={p.hinderedMultiplier:F2} drowsiness={p.drunknessInertia:F2} push={p.externalForceAutoFade}"));
        // The Unity null check skips creatures that were destroyed but are still in the list.
        foreach (var enemy in facility.Rounds.SpawnedEnemies.Where(e => e))
            Console.WriteLine(FormattableString.Invariant(
                $"creature {enemy.enemyType.enemyName} #{enemy.NetworkObjectId} at {enemy.transform.position} state={enemy.currentBehaviourStateIndex} hp={enemy.enemyHP} dead={enemy.isEnemyDead}"));
    }
}
