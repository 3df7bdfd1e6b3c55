/*
 * Tests that game sounds reach an AudioSource: button clicks, unit attacks and voices, stage music
 * and its overrides, and the rules that drop or limit effects and voices. Each test boots the
 * engine, registers a scene builder that creates the players, loads the scene, then clicks or
 * raises GameEvents. It checks the result two ways: the engine's log of played clips, in play
 * order, and which source is playing now. Serialized fields are set by name with Set, which
 * returns its target so calls can be chained.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

public class SoundTests
{
    /// <summary>
    /// The sample count is seconds × 1000 at 1000 Hz, so the clip lasts the given seconds: 60f
    /// gives 60000 mono samples, one minute.
    /// </summary>
    private static AudioClip Clip(string name, float seconds = 1f) => AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);

    private static SePlayer MakeSePlayer(params SoundEntry[] entries)
    {
        var library = ScriptableObject.CreateInstance<SoundLibrary>();
        library.SetEntries(new List<SoundEntry>(entries));
        // The library reaches the player only through its serialized "library" field.
        return new GameObject("SePlayer").AddComponent<SePlayer>().Set("library", library);
    }

    private static BgmPlayer MakeBgmPlayer(AudioClip clip)
    {
        var go = new GameObject("BGM", typeof(AudioSource));
        // Later steps wait 70 frames after an override or a load, which these tests rely on to
        // finish these 1 s fades.
        return go.AddComponent<BgmPlayer>().Set("clip", clip).Set("fadeInDuration", 1f).Set("switchDuration", 1f);
    }

    private static Unit MakeUnit(UnitData data, UnitForm form, Vector3 position)
    {
        var unit = new GameObject(data.name).AddComponent<Unit>().Set("logDamage", false);
        unit.transform.position = position;
        // The position is set before Initialize, so the unit starts where the test placed it.
        unit.Initialize(data, form);
        return unit;
    }

    private static UnitData MakeData(string name, AudioClip attackSound, VoiceSet voices)
    {
        var data = ScriptableObject.CreateInstance<UnitData>().Set("attackSound", attackSound).Set("voiceSet", voices);
        data.name = name;
        return data;
    }

    /// <summary>
    /// Single throws if no source or more than one is playing, so every use also checks that a
    /// finished fade has left exactly one source sounding.
    /// </summary>
    private static AudioSource Playing(Component owner) =>
        owner.GetComponentsInChildren<AudioSource>().Single(s => s.isPlaying);

    /// <summary>
    /// The log keeps growing until Engine.ClearPlayedAudio, so tests clear it before a step whose
    /// sounds they count.
    /// </summary>
    private static List<AudioClip> Played() => Engine.PlayedAudioLog.Select(p => p.Clip).ToList();

    [Fact]
    public void ClickAttackAndBgmOverrideReachAnAudioSource()
    {
        Engine.Boot();
        AudioClip click = Clip("click"), shot = Clip("shot"), voice = Clip("voice"), field = Clip("field", 60f), boss = Clip("boss", 60f);
        var voices = ScriptableObject.CreateInstance<VoiceSet>();
        voices.SetLines(0.9f, new List<VoiceLine> { new VoiceLine(VoiceCategory.Attack, new[] { voice }, 1f, 0f, false, false) });
        SePlayer se = null;
        BgmPlayer bgm = null;
        VoicePlayer voicePlayer = null;
        // The builder runs when the scene loads; the captured locals are filled then, so they are
        // read only after LoadScene and a frame.
        Engine.AddScene("BattleScene", () =>
        {
            se = MakeSePlayer(new SoundEntry(SoundId.Click, click, 0.8f, 0.1f));
            bgm = MakeBgmPlayer(field);
            voicePlayer = new GameObject("Voice").AddComponent<VoicePlayer>();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            // UiClickSound sits on the button itself, and the "OK" label child is what ClickButton
            // finds it by.
            var button = new GameObject("OK", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UiClickSound));
            button.transform.SetParent(canvas.transform, false);
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(button.transform, false);
            label.text = "OK";
        });
        SceneManager.LoadScene("BattleScene");
        Engine.Frame();
        Assert.Same(field, Playing(bgm).clip);                        // the stage's BGM starts with the scene

        Assert.True(Engine.ClickButton("OK"));
        Assert.Equal(click, Played().Last());
        Assert.Same(click, Playing(se).clip);

        MakeUnit(MakeData("Ally", shot, voices), UnitForm.Ally, Vector3.zero);
        // The enemy has neither attack sound nor voices, so only the ally's shot and line can
        // appear in the log.
        MakeUnit(MakeData("Zombie", null, null), UnitForm.NormalEnemy, new Vector3(3f, 0f, 0f));
        Engine.ClearPlayedAudio();
        Engine.Frame();                                               // the ally fires at the enemy in range
        // The shot is logged before the voice line it triggers.
        Assert.Equal(new[] { shot, voice }, Played());
        Assert.Equal(1f, Engine.PlayedAudioLog[0].Source.spatialBlend);  // the shot sounds from where it was fired
        Assert.Same(voice, Playing(voicePlayer).clip);

        // The boss clip is logged at once, before the cross-fade from the stage music finishes.
        GameEvents.RaiseBgmOverrideRequested(boss, 1f, 1f);
        Assert.Equal(boss, Played().Last());
        Engine.Frames(70);
        Assert.Same(boss, Playing(bgm).clip);                         // the stage BGM has faded out
        GameEvents.RaiseBgmOverrideCleared();
        Engine.Frames(70);
        Assert.Same(field, Playing(bgm).clip);
    }

    [Fact]
    public void EffectsKeepTheirSpacingAndShotsTheirRange()
    {
        Engine.Boot();
        AudioClip click = Clip("click"), shot = Clip("shot");
        SePlayer se = null;
        Engine.AddScene("BattleScene", () =>
        {
            new GameObject("Camera", typeof(Camera), typeof(AudioListener));
            se = MakeSePlayer(new SoundEntry(SoundId.Click, click, 0.8f, 0.1f), new SoundEntry(SoundId.Error, null, 1f, 0.1f));
        });
        SceneManager.LoadScene("BattleScene");
        Engine.Frame();
        // The instance limit is set on the library after load, so it applies to the shots below.
        se.Get("library").Set("shotMaxInstances", 2);

        // Neither request is logged: Error's entry has a null clip and Victory has no entry.
        GameEvents.RaiseSoundRequested(SoundId.Error);                // an entry without a clip, and an id not listed
        GameEvents.RaiseSoundRequested(SoundId.Victory);
        GameEvents.RaiseSoundRequested(SoundId.Click);
        GameEvents.RaiseSoundRequested(SoundId.Click);                // inside the 0.1 s spacing
        Assert.Equal(new[] { click }, Played());
        // The 0.2 s step is longer than the 0.1 s spacing, so the next click plays.
        Engine.Frame(0.2f);
        GameEvents.RaiseSoundRequested(SoundId.Click);
        Assert.Equal(2, Played().Count);

        Engine.ClearPlayedAudio();
        var far = MakeUnit(MakeData("Far", Clip("distant"), null), UnitForm.Ally, new Vector3(50f, 0f, 0f));
        var near = MakeUnit(MakeData("Near", shot, null), UnitForm.Ally, new Vector3(5f, 0f, 0f));
        GameEvents.RaiseUnitAttacked(far);                            // beyond 40 m from the listener
        GameEvents.RaiseUnitAttacked(near);
        GameEvents.RaiseUnitAttacked(near);                           // the same shot within 0.12 s
        Engine.Frame(0.2f);
        GameEvents.RaiseUnitAttacked(near);
        Engine.Frame(0.2f);
        GameEvents.RaiseUnitAttacked(near);                           // two of this shot already sound
        // Trace: the far shot is dropped; the near shot plays at 0 s; the repeat is dropped; at
        // 0.2 s it plays again; at 0.4 s two 1 s copies still sound, so it is dropped: 2 logged.
        Assert.Equal(2, Played().Count);
        // At 1.1 s the shot from 0 s has ended, leaving one copy, so the next shot plays.
        Engine.Frame(0.7f);                                           // the first has ended
        GameEvents.RaiseUnitAttacked(near);
        Assert.Equal(3, Played().Count);
    }

    [Fact]
    public void BgmOverrideWithoutClipRetunesTheStageMusicAndClearsBack()
    {
        Engine.Boot();
        AudioClip field = Clip("field", 60f), boss = Clip("boss", 60f);
        BgmPlayer bgm = null;
        Engine.AddScene("HomeScene", () => bgm = MakeBgmPlayer(field));
        SceneManager.LoadScene("HomeScene");
        Engine.Frames(70);
        // 0.6 is the stage music's volume once the 1 s fade-in is done.
        Assert.Equal(0.6f, Playing(bgm).volume);

        // The null clip keeps the current music; 0.8 becomes its pitch, and the 2 would raise the
        // 0.6 volume to 1.2, read back as 1.
        GameEvents.RaiseBgmOverrideRequested(null, 0.8f, 2f);         // a close-up slows the same music, volume capped at 1
        Engine.Frames(70);
        AudioSource source = Playing(bgm);
        Assert.Same(field, source.clip);
        Assert.Equal((1f, 0.8f), (source.volume, source.pitch));
        Assert.Single(Engine.PlayedAudioLog);                         // not restarted

        GameEvents.RaiseBgmOverrideRequested(boss, 1f, 1f);
        Engine.Frames(30);
        // Clearing before the fade to the boss clip ends still returns the field music, at its own
        // volume and pitch.
        GameEvents.RaiseBgmOverrideCleared();                         // cleared halfway through the cross-fade
        Engine.Frames(70);
        source = Playing(bgm);
        Assert.Same(field, source.clip);
        Assert.Equal((0.6f, 1f), (source.volume, source.pitch));
    }

    [Fact]
    public void EnemyVoicesAreLimitedAndASharedVoiceSetSharesItsCooldown()
    {
        Engine.Boot();
        AudioClip growl = Clip("growl", 0.2f), hiss = Clip("hiss", 0.2f), shout = Clip("shout", 0.2f);
        // Builds a set with one attack line of the given clip; the cooldown belongs to the set, so
        // units sharing it share the cooldown.
        VoiceSet Voices(AudioClip clip, float cooldown)
        {
            var set = ScriptableObject.CreateInstance<VoiceSet>();
            set.SetLines(1f, new List<VoiceLine> { new VoiceLine(VoiceCategory.Attack, new[] { clip }, 1f, cooldown, false, false) });
            return set;
        }
        // Three voices may sound at once overall; the one-enemy-voice rule below is a separate
        // limit.
        Engine.AddScene("BattleScene", () => new GameObject("Voice").AddComponent<VoicePlayer>().Set("maxVoices", 3));
        SceneManager.LoadScene("BattleScene");
        Engine.Frame();
        var squad = Voices(shout, 5f);
        var zombie = MakeUnit(MakeData("Zombie", null, Voices(growl, 0f)), UnitForm.NormalEnemy, new Vector3(0f, 0f, 100f));
        var ghoul = MakeUnit(MakeData("Ghoul", null, Voices(hiss, 0f)), UnitForm.NormalEnemy, new Vector3(0f, 0f, 200f));
        var first = MakeUnit(MakeData("First", null, squad), UnitForm.Ally, Vector3.zero);
        var second = MakeUnit(MakeData("Second", null, squad), UnitForm.Ally, new Vector3(0f, 0f, -100f));

        GameEvents.RaiseUnitAttacked(zombie);
        GameEvents.RaiseUnitAttacked(ghoul);                          // one enemy voice at a time
        GameEvents.RaiseUnitAttacked(first);
        // The ghoul's hiss is dropped while the growl sounds, but the ally's shout still plays.
        Assert.Equal(new[] { growl, shout }, Played());
        // All three clips last 0.2 s, so after 0.5 s none is sounding.
        Engine.Frame(0.5f);                                           // both lines have ended
        GameEvents.RaiseUnitAttacked(ghoul);
        GameEvents.RaiseUnitAttacked(second);                         // same voice set: still cooling down
        // The hiss now plays, while the second ally's shout waits on the 5 s cooldown its shared
        // set started.
        Assert.Equal(new[] { growl, shout, hiss }, Played());
    }
}
