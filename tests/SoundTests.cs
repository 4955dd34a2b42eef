/*
 * Checks how creature sounds are chosen, where they play and how loud. Sounds are read from
 * AudioSource.Plays through the Heard and Last helpers. Each is checked for its source object, its
 * volume against the global Volume setting and the AudioOriginal setting, and its clip. Boxy tests
 * use BoxyIntoItsBox to run Boxy into its boxed state, which plays the routed box sounds, while
 * the footstep test uses Huggy walking.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 10: creature sounds (Sound, SignalSound, PlayRouted, CreatureAnimationEvents).</summary>
public class SoundTests
{
    /// <summary>
    /// Behaviour state index for Boxy inside its box.
    /// </summary>
    const int Boxed = 3;

    /// <summary>
    /// Every play so far whose clip name starts with the prefix, in the order they were played.
    /// </summary>
    static AudioSource.PlayRecord[] Heard(string prefix) =>
        AudioSource.Plays.Where(p => p.Clip.StartsWith(prefix)).ToArray();

    /// <summary>
    /// Latest play of exactly this clip; LINQ's Last throws if there is none.
    /// </summary>
    static AudioSource.PlayRecord Last(string clip) => AudioSource.Plays.Last(p => p.Clip == clip);

    // Hidden behind WallEast with an almost empty gauge: Boxy goes back into its box, which plays
    // the retract (routed), the crank (routed) and, signalled, a creak (routed) and the song.
    static BoxyBrain BoxyIntoItsBox(World world)
    {
        // Spawned at (20, 0, 0) facing 90 degrees.
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(20, 0, 0), 90);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Boxed, 8f));
        // 2.5 s more lets the signalled creak and the song play after it boxes.
        World.Run(2.5f);
        return boxy;
    }

    [Fact]
    public void FootstepsFromTheWalkClipPlayTheStompVariantsInTurnOnTheMainSourceAtTheRoutedVolumeTimesTheGlobalVolume()
    {
        var world = World.Start("[Son]\nVolume = 0.5\n");
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(20, 0, 0), 90);
        World.Run(8f);
        var steps = Heard("HuggyStomp");
        // Over 8 s of walking, at least six steps are expected.
        Assert.True(steps.Length >= 6, steps.Length + " steps");
        Assert.All(steps, p => Assert.Same(huggy.GetComponent<AudioSource>(), p.Source));
        // 0.35 at a global volume of 0.5 means a routed step volume of 0.7.
        Assert.All(steps, p => Assert.Equal(0.35f, p.Volume, 3));
        Assert.All(steps, p => Assert.InRange(p.Pitch, 0.928f, 1f));
        // Exactly three stomp variants, and by the loop below no variant plays twice in a row.
        Assert.Equal(new[] { "HuggyStomp1", "HuggyStomp2", "HuggyStomp3" }, steps.Select(p => p.Clip).Distinct().OrderBy(c => c));
        for (var i = 1; i < steps.Length; i++) Assert.NotEqual(steps[i - 1].Clip, steps[i].Clip);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void WithOriginalAudioEachBoxSoundPlaysOnItsChildSourceAtItsVolumeAndTheSongOnTheMusicSource()
    {
        var world = World.Start("[Son]\nVolume = 0.5\n[Boxy]\nJauge.Depart = 0.3\nJauge.MonteeBoite = 4\nSon.AirDepuis = 4\n");
        BoxyIntoItsBox(world);
        Assert.Equal("RetractAudio", Last("BoxyRetractFull").Source.name);
        // The retract plays at 1.25, and the crank at 0.5 under the same global 0.5.
        Assert.Equal(1.25f, Last("BoxyRetractFull").Volume, 3);
        Assert.Equal("CrankAudio", Last("BoxyCrank1").Source.name);
        Assert.Equal(0.5f, Last("BoxyCrank1").Volume, 3);
        // The creak has several variants, so the latest of any of them is taken.
        var creak = Heard("BoxyCreak").Last();
        Assert.Equal("CreakAudio", creak.Source.name);
        Assert.Equal(1.5f, creak.Volume, 3);
        Assert.Equal("MusicAudio", Last("BoxySongSlow").Source.name);
        Assert.Equal(0.5f, Last("BoxySongSlow").Volume, 3);
    }

    [Fact]
    public void WithOriginalAudioOffRoutedSoundsPlayOnTheMainSourceAtTheGlobalVolumeOnly()
    {
        var world = World.Start("[Son]\nVolume = 0.5\nAudioOriginal = false\n[Boxy]\nJauge.Depart = 0.3\nJauge.MonteeBoite = 4\nSon.AirDepuis = 4\n");
        var main = BoxyIntoItsBox(world).GetComponent<AudioSource>();
        foreach (var clip in new[] { "BoxyRetractFull", "BoxyCrank1" })
        {
            // With routing off, each routed clip moves to the main source at the global volume of
            // 0.5.
            Assert.Same(main, Last(clip).Source);
            Assert.Equal(0.5f, Last(clip).Volume, 3);
        }
        Assert.Same(main, Heard("BoxyCreak").Last().Source);
        // The song keeps the crate's own source, whatever the routing.
        Assert.Equal("MusicAudio", Last("BoxySongSlow").Source.name);
    }

    [Fact]
    public void AMissingRoutedChildSourceFallsBackToTheMainSourceAtVolumeOneWithAWarning()
    {
        var world = World.Start("[Boxy]\nJauge.Depart = 0.3\n");
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(20, 0, 0), 90);
        // Removes the RetractAudio child, inactive ones included; Single fails unless exactly one
        // has that name.
        Object.Destroy(boxy.GetComponentsInChildren<AudioSource>(true).Single(s => s.name == "RetractAudio").gameObject);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Boxed, 8f));
        World.Run(0.1f);
        Assert.Same(boxy.GetComponent<AudioSource>(), Last("BoxyRetractFull").Source);
        // No Volume is set, so 1 here also matches the default "Volume = 1" written at start.
        Assert.Equal(1f, Last("BoxyRetractFull").Volume, 3);
        Assert.True(World.Logged("source audio RetractAudio absente du prefab"));
        // The other routes are untouched.
        Assert.Equal("CrankAudio", Last("BoxyCrank1").Source.name);
    }

    [Fact]
    public void AnimationEventsPlayTheirSoundsAndTheGrabSoundsOnlyWhileGrabbing()
    {
        var world = World.Start();
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(20, 0, 0), 90);
        var events = boxy.GetComponentInChildren<CreatureAnimationEvents>(true);
        // Clears earlier plays so that index 0 is the first event's sound.
        AudioSource.Plays.Clear();
        events.PlayRandomLandingSound();
        events.PlayRandomJumpscareSound();
        events.PlayRandomGrabLaunchSound();
        events.PlayRandomGrabReadySound();
        events.PlayRandomFootstepSound();
        // Of five calls, only landing, jumpscare and footstep play; the two grab sounds play
        // nothing outside a grab.
        Assert.Equal(new[] { "BoxyMetal1", "BoxyJumpscare" }, AudioSource.Plays.Take(2).Select(p => p.Clip));
        Assert.Equal("HitConnectAudio", AudioSource.Plays[1].Source.name);
        // The jumpscare plays on HitConnectAudio at volume 3.
        Assert.Equal(3f, AudioSource.Plays[1].Volume, 3);
        Assert.StartsWith("BoxyStepHard", AudioSource.Plays[2].Clip);
        Assert.Equal(3, AudioSource.Plays.Count);

        // In a real grab the clip's own events play the two grab sounds on the grab source.
        world.Place(world.Host, 20, 3, 20, 0);
        Assert.True(World.Until(() => AudioSource.Plays.Any(p => p.Clip == "BoxyGrabLaunch1"), 4f));
        Assert.Equal("GrabAudio", Last("BoxyGrabReady").Source.name);
        Assert.Equal(3f, Last("BoxyGrabLaunch1").Volume, 3);
    }
}
