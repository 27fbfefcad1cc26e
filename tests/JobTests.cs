/*
 * Runs the game's jobs end to end and checks the rules behind them. Each test works on its own
 * temporary prefs file, which the constructor points PlayerPrefs at and Dispose deletes. The
 * helpers Title, Land and JumpTo move the game into the state a test needs, while Wait and
 * Engine.Frame advance time. Played drains the shared Engine.log, so each assertion sees only the
 * sound and ad events since the previous drain. Tests share static state, so they must run one at
 * a time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test a job of ../shared/JOBS.md, then the rules they rest on. Each builds scene "main" with the
/// start's own code on a fresh save of its own and drives App as the start does: touches, clicks, frames.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// A GUID name in the temp folder gives each test instance its own save file, which Dispose
    /// removes.
    /// </summary>
    readonly string save = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".prefs");
    App app;

    public JobTests()
    {
        // This must be set before any Launch so that every prefs read and write during the test
        // goes to this file.
        PlayerPrefs.path = save;
        // The default ad outcome is a finished video; Job9 switches it to Skipped to check that
        // nothing is paid.
        Advertisement.viewerResult = ShowResult.Finished;
    }

    public void Dispose() { File.Delete(save); }

    /// <summary>
    /// Switches pass straight to Host.Load; the tests use "skipEvent", "rakuraku",
    /// "enableDebugMenu" and "enableLog".
    /// </summary>
    void Launch(params string[] switches) { app = Host.Load(switches); }

    /// <summary>Launches on a save that has seen the opening talk, and lets the landing bounce end.</summary>
    void Title(params string[] switches)
    {
        // The value is written before Launch so App reads it at startup.
        PlayerPrefs.SetInt("sinkoudo", 2);
        Launch(switches);
        Wait(1);
    }

    /// <summary>
    /// Invariant formatting keeps a value like 0.5 as "wait 0.5" in every culture instead of "wait
    /// 0,5".
    /// </summary>
    static void Wait(float seconds) { Host.Run(FormattableString.Invariant($"wait {seconds}")); }

    /// <summary>
    /// The log is cleared as it is read, so calling this only to discard events is how a test
    /// starts counting from a clean point.
    /// </summary>
    static string[] Played()
    {
        var played = Engine.log.ToArray();
        Engine.log.Clear();
        return played;
    }

    static float Y(Transform t) => t.localPosition.y;

    AudioSource Music => app.GetComponents<AudioSource>()[1];

    /// <summary>Holds the touch as long as a jump up to y needs, lets go and waits for the landing.</summary>
    void JumpTo(float y, float wait = 2.5f)
    {
        // Hold length grows with the square root of the rise: a rise four times as high needs
        // twice the hold. The frame count divides that power by 1.4 per second of frames, and the
        // loop stops at n > 1, so it steps one frame fewer than the computed count between press
        // and release.
        var power = Math.Sqrt((y - Y(app.chara)) / 12.5);
        app.OnDownBtnFilter();
        for (int n = (int)Math.Ceiling(power / (1.4 * Host.Step)); n > 1; --n) { Engine.Frame(Host.Step); }
        app.OnUpBtnFilter();
        Wait(wait);
    }

    /// <summary>
    /// The character stands 0.47 above a floor's y, as Job2 checks. This returns the standing
    /// height on the lowest floor above the character. Min throws if no floor is above.
    /// </summary>
    float NextFloorTop() => app.floors.Select(Y).Where(y => y > Y(app.chara)).Min() + .47f;

    /// <summary>
    /// Aiming 0.5 above the standing height makes the jump clear the floor edge and then land on
    /// it.
    /// </summary>
    void Land() { JumpTo(NextFloorTop() + .5f); }

    [Fact]
    public void Job1_FreshLaunchTalksThenShowsTheTitle()
    {
        Launch();
        // This discards the launch's events so the first page touch is checked alone.
        Played();
        var bubble = app.fukidashi.transform.Find("Text").GetComponent<Text>();
        for (int i = 0; i < 5; ++i)
        {
            Assert.True(app.fukidashi.activeSelf);
            var text = bubble.text;
            app.OnDownBtnFilter();
            app.OnDownBtnFilter(); // a touch during the talk only advances it, with one page sound a bubble
            Assert.Equal(new[] { "sound pageClip" }, Played());
            Wait(0.5f);
            // The first four touches turn the page; the fifth ends the talk, so its text stays.
            Assert.Equal(i < 4, text != bubble.text);
        }
        Wait(1.5f);
        Assert.False(app.novelScreen.activeSelf);
        Assert.Equal(1, app.tapText.color.a);
        // On the title the character rests at -2.53; Job4 expects the same height after a retry.
        Assert.Equal(-2.53f, Y(app.chara), 3);
        Assert.Equal(1, PlayerPrefs.GetInt("sinkoudo"));
    }

    [Fact]
    public void Job2_LandingScoresAndACoinTouchedInFlightIsSaved()
    {
        Title();
        Land();
        Assert.Equal("1", app.scoreLabel.text);
        Assert.Contains("sound successClip", Played());
        Assert.Equal(0, app.tapText.color.a);
        Assert.Equal(-140, app.rankingBtn.anchoredPosition.x);

        var y = Y(app.chara);
        Wait(1);
        // Standing still, the character sinks 0.2 per second, taking its floor down with it, as
        // the next line checks.
        Assert.Equal(y - .2f, Y(app.chara), 3);
        Assert.Contains(app.floors, f => Math.Abs(Y(f) - (Y(app.chara) - .47f)) < 1e-4);

        // The target is at least the next floor and high enough to touch the coin, whichever is
        // higher.
        JumpTo(Math.Max(NextFloorTop() + .5f, Y(app.coin) - .4f));
        Assert.Equal("1", app.coinLabel.text);
        Assert.Equal(1, PlayerPrefs.GetInt("crntCoin"));
    }

    [Fact]
    public void Job3_JumpIntoTheSpikesShowsGameOverWithTheCharactersVoice()
    {
        // With character 9 selected, the death voice played is voiceKawa2.
        PlayerPrefs.SetInt("crntSpriteIndex", 9);
        Title();
        Land();
        // With no wait after the jump, the frames below can watch the camera during the death.
        JumpTo(10, 0);
        float shake = 0;
        for (int n = 0; n < 150; ++n)
        {
            Engine.Frame(Host.Step);
            shake = Math.Max(shake, Math.Abs(Camera.main.transform.localPosition.x));
        }
        Assert.True(shake > .05f, "the camera shakes on death");
        Assert.True(app.gameOverView.gameObject.activeSelf);
        Assert.Equal("1", app.gameOverViewScoreLabel.text);
        Assert.Equal(1, PlayerPrefs.GetInt("bestScore"));
        Assert.True(app.gameOverMovieBtn.activeSelf);
        var played = Played();
        Assert.Contains("sound togeClip", played);
        Assert.Contains("sound voiceKawa2", played);
    }

    [Fact]
    public void StandingStillSinksToTheBottomAndDies()
    {
        Title();
        Land();
        // At the 0.2-per-second sink, 40 seconds is enough to reach the spikes at the bottom.
        Wait(40);
        Assert.True(app.gameOverView.gameObject.activeSelf);
        Assert.Contains("sound togeClip", Played());
    }

    int FirstDeathWithAnInterstitial()
    {
        for (int death = 1; death <= 6; ++death)
        {
            JumpTo(10);
            var shown = Played().Contains("interstitial shown");
            app.OnClickRetry();
            Assert.Equal(shown, Played().Contains("interstitial requested"));
            Wait(1.5f);
            if (shown) { return death; }
        }
        return 0;
    }

    [Fact]
    public void Job3_InterstitialOnEveryFifthDeathAndEveryThirdFromStage1()
    {
        Title();
        Assert.Equal(5, FirstDeathWithAnInterstitial());
        PlayerPrefs.SetInt("crntStage", 1);
        // Relaunching on the same save keeps crntStage at 1 while the death count starts again
        // from 1.
        Title();
        Assert.Equal(3, FirstDeathWithAnInterstitial());
    }

    [Fact]
    public void Job4_RetryGoesBackToTheTitle()
    {
        Title();
        Land();
        JumpTo(10);
        app.OnClickRetry();
        Wait(1.5f);
        Assert.False(app.gameOverView.gameObject.activeSelf);
        Assert.Equal("0", app.scoreLabel.text);
        Assert.Equal("1", app.bestScoreLabel.text);
        Assert.Equal(1, app.tapText.color.a);
        // A retry rebuilds the three starting floors at fixed heights and puts the coin back at
        // 6.57.
        Assert.Equal(new[] { -3f, 0f, 6.57f }, app.floors.Select(Y));
        Assert.Equal(-2.53f, Y(app.chara), 3);
        Assert.Equal(6.57f, Y(app.coin), 3);
    }

    [Fact]
    public void Job5_StageClearWarpsToTheSkyAndKeepsIt()
    {
        Title("skipEvent");
        // With rakuraku enabled, the goal opens on the third landing instead of the twentieth
        // required in the GoalOpens test.
        app.EnableRakuraku();
        Land();
        Land();
        Assert.DoesNotContain("sound hikariDeruClip", Played());
        Land();
        Assert.Contains("sound hikariDeruClip", Played());
        Assert.Equal(1, app.hikari.color.a);
        Assert.Equal(110, app.upToge.anchoredPosition.y, 3);
        // Once the goal is open, jumping to the top warps to the next stage instead of dying.
        JumpTo(10);
        Assert.Equal("soraBg", app.bg.sprite.name);
        Assert.Equal("yukaSora", app.floors[0].GetComponent<SpriteRenderer>().sprite.name);
        Assert.Equal("soraToge", app.upToge.GetComponent<Image>().sprite.name);
        Assert.Equal(1, PlayerPrefs.GetInt("crntStage"));
        // Relaunching on the same save shows the reached stage is kept.
        Launch();
        Assert.Equal("soraBg", app.bg.sprite.name);
    }

    [Fact]
    public void Stage1ClearWarpsToSpaceAndPlaysItsTalk()
    {
        PlayerPrefs.SetInt("crntStage", 1);
        Title("rakuraku");
        Land();
        Land();
        Land();
        JumpTo(10);
        // This gives the warp to space time to finish before its talk is checked.
        Wait(4.5f);
        Assert.Equal("utyuuBg", app.bg.sprite.name);
        var bubble = app.stage3.transform.Find("Fukidashi").gameObject;
        for (int i = 0; i < 2; ++i)
        {
            Assert.True(bubble.activeSelf);
            app.OnDownBtnFilter();
            Wait(0.5f);
        }
        Wait(1.5f);
        Assert.False(app.novelScreen.activeSelf);
    }

    int LandingsToOpenTheGoal()
    {
        // Looping up to 101 landings lets the check at 100 succeed; 0 means the goal never opened.
        for (int n = 1; n <= 101; ++n)
        {
            Land();
            if (Played().Contains("sound hikariDeruClip")) { return n; }
        }
        return 0;
    }

    [Fact]
    public void GoalOpensAt20PointsInStage0And100InStage1()
    {
        Title();
        Assert.Equal(20, LandingsToOpenTheGoal());
        PlayerPrefs.SetInt("crntStage", 1);
        Title();
        Assert.Equal(100, LandingsToOpenTheGoal());
    }

    [Fact]
    public void Job6_GachaDrawTakes50CoinsAndSavesTheNewCharacter()
    {
        Title();
        // The debug action sets coins to 1000, as Job11 shows, so the later 950 proves a draw
        // costs 50.
        app.DCoinFuyasu();
        app.OnClickTitleGachaBtn();
        Wait(1);
        app.OnClickGachaMachine();
        var index = PlayerPrefs.GetInt("crntSpriteIndex");
        Assert.NotEqual(0, index);
        Assert.Equal(1, PlayerPrefs.GetInt("motteru" + index));
        Assert.Equal(950, PlayerPrefs.GetInt("crntCoin"));
        Assert.Equal(index.ToString(), app.chara.GetComponent<SpriteRenderer>().sprite.name);
        Assert.Equal(index.ToString(), app.gachaChara.GetComponent<Image>().sprite.name);
        Assert.NotEmpty(app.charaNameText.text);
        // This waits long enough for the explosion to play and both gacha screens to close.
        Wait(11);
        Assert.Contains("sound bakuhatuClip", Played());
        Assert.False(app.gachaBakuhatsu.gameObject.activeSelf);
        Assert.False(app.gachaScreen.gameObject.activeSelf);
    }

    [Fact]
    public void GachaRefusesUnder50CoinsAndWhenAllAreOwned()
    {
        PlayerPrefs.SetInt("crntCoin", 49);
        Title();
        app.OnClickTitleGachaBtn();
        Wait(1);
        app.OnClickGachaMachine();
        Assert.True(app.kaenaiDialog.gameObject.activeSelf);
        Assert.Equal("49", app.coinLabel.text);
        app.OnClickDialog(app.kaenaiDialog.gameObject);
        Assert.False(app.kaenaiDialog.gameObject.activeSelf);

        app.DCoinFuyasu();
        app.DZenkyaraKaihou();
        app.OnClickGachaMachine();
        Assert.True(app.urikireDialog.gameObject.activeSelf);
        // When every character is owned the draw is refused and the 1000 coins stay untouched.
        Assert.Equal("1000", app.coinLabel.text);
    }

    [Fact]
    public void GachaOpenedFromGameOverEndsAtTheTitle()
    {
        Title();
        app.DCoinFuyasu();
        JumpTo(10);
        app.OnClickTitleGachaBtn();
        Wait(1);
        app.OnClickGachaMachine();
        // Even when opened from the game-over view, the finished draw returns to the title, not to
        // the game-over view.
        Wait(12);
        Assert.False(app.gameOverView.gameObject.activeSelf);
        Assert.False(app.gachaScreen.gameObject.activeSelf);
        Assert.Equal(1, app.tapText.color.a);
    }

    [Fact]
    public void Job7_CharacterSelectPicksOnlyOwnedCharacters()
    {
        Title();
        app.OnClickTitleGachaBtn();
        Wait(1);
        app.OnClickGotoCharaSelect();
        Wait(1);
        // There are 22 rows of two cells, which makes 44 characters numbered 0 to 43, matching
        // motteru43 in Job11.
        Assert.Equal(22, app.charaSelectContent.childCount);
        // Character i sits in row i / 2, column i % 2; for example, 5 sits in row 2, column 1.
        Transform Col(int i) => app.charaSelectContent.GetChild(i / 2).GetChild(i % 2);
        Assert.NotEqual("???", Col(0).Find("Text").GetComponent<Text>().text);
        Assert.Equal(Color.white, Col(0).Find("Image").GetComponent<Image>().color);
        Assert.Equal("???", Col(5).Find("Text").GetComponent<Text>().text);
        Assert.Equal(new Color(0, 0, 0, .7f), Col(5).Find("Image").GetComponent<Image>().color);

        // Character 5 is not owned yet, so picking it leaves the screen open and the sprite
        // unchanged.
        Host.Run("pick 5");
        Wait(1.5f);
        Assert.True(app.charaSelectScreen.gameObject.activeSelf);
        Assert.Equal("0", app.chara.GetComponent<SpriteRenderer>().sprite.name);

        app.DZenkyaraKaihou();
        app.OnClickGotoCharaSelect();
        Wait(1);
        Host.Run("pick 5");
        Wait(1.5f);
        Assert.Equal(5, PlayerPrefs.GetInt("crntSpriteIndex"));
        Assert.Equal("5", app.chara.GetComponent<SpriteRenderer>().sprite.name);
        Assert.False(app.charaSelectScreen.gameObject.activeSelf);
        Assert.False(app.gachaScreen.gameObject.activeSelf);
    }

    [Fact]
    public void Job8_SoundToggleSilencesAndResumesTheMusic()
    {
        Title();
        Played();
        app.OnClickAudioBtn();
        Assert.Equal("disableAudioIcon", app.audioIconImage.sprite.name);
        Assert.False(Music.isPlaying);
        Assert.Equal(0, PlayerPrefs.GetInt("enableAudio"));
        app.OnClickTitleGachaBtn();
        // Opening the gacha with sound off still pauses the music, and turning the sound back on
        // resumes it.
        Assert.Equal(new[] { "music paused" }, Played());
        app.OnClickAudioBtn();
        Assert.True(Music.isPlaying);
        Assert.Equal(new[] { "music resumed" }, Played());
    }

    [Fact]
    public void Job9_AFinishedVideoPays25CoinsAndASkippedOneNothing()
    {
        Title();
        app.OnClickAdBtn();
        Assert.Equal(25, PlayerPrefs.GetInt("crntCoin"));
        // Both video buttons are hidden after one finished video.
        Assert.False(app.adBtn.gameObject.activeSelf);
        Assert.False(app.gameOverMovieBtn.activeSelf);
        Advertisement.viewerResult = ShowResult.Skipped;
        // Calling the handler directly again with a skipped result leaves the coins at 25.
        app.OnClickAdBtn();
        Assert.Equal("25", app.coinLabel.text);
    }

    [Fact]
    public void Job10_ABannerIsRequestedAtLaunch()
    {
        Launch();
        Assert.Contains("banner requested at the bottom", Played());
    }

    [Fact]
    public void Job11_DebugMenu()
    {
        Title("enableDebugMenu");
        Assert.True(app.debugMenuBtn.activeSelf);
        // The panel is found while it is still inactive, so Engine.objects must include inactive
        // objects.
        var panel = Engine.objects.Find(o => o.name == "debugMenu");
        Host.Run("OnClickActive debugMenu");
        Assert.True(panel.activeSelf);
        Host.Run("OnClickInactive debugMenu");
        Assert.False(panel.activeSelf);
        app.DCoinFuyasu();
        Assert.Equal("1000", app.coinLabel.text);
        app.DCoinHerasu();
        Assert.Equal("0", app.coinLabel.text);
        app.DZenkyaraKaihou();
        Assert.Equal(1, PlayerPrefs.GetInt("motteru43"));

        var old = app;
        // Resetting the save replaces App.instance, so the test switches to the new instance,
        // which shows the opening talk again and has lost the owned characters.
        app.DInitSave();
        app = App.instance;
        Assert.NotSame(old, app);
        Assert.True(app.fukidashi.activeInHierarchy);
        Assert.Equal(0, PlayerPrefs.GetInt("motteru43"));
    }

    [Fact]
    public void Job12_QuitSavesAndARelaunchRestoresWithoutTheTalk()
    {
        Title();
        app.OnClickAudioBtn();
        Land();
        JumpTo(10);
        Engine.Send("OnApplicationQuit");
        // The relaunch uses the same save file the quit wrote to.
        PlayerPrefs.path = save;
        Launch();
        Assert.False(app.novelScreen.activeSelf);
        Assert.Equal("1", app.bestScoreLabel.text);
        Assert.Equal("disableAudioIcon", app.audioIconImage.sprite.name);
        Assert.False(Music.isPlaying);

        app.OnDownBtnFilter(); // during the landing bounce: ignored
        app.OnUpBtnFilter();
        Wait(1.5f);
        Assert.Equal(1, app.tapText.color.a);
        // A touch on the title, after the bounce has ended, starts play and fades the tap text
        // out.
        app.OnDownBtnFilter();
        Wait(1.5f);
        Assert.Equal(0, app.tapText.color.a);
    }

    [Fact]
    public void Job13_LogWritesOnlyWhenEnabled()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured so the test can see what Log writes; finally restores it even
        // if a launch throws.
        Console.SetOut(output);
        try
        {
            Launch();
            app.Log("hidden");
            Launch("enableLog");
            app.Log("shown");
        }
        finally { Console.SetOut(console); }
        // Only the launch with "enableLog" writes, so exactly one line is expected.
        Assert.Equal("shown" + Environment.NewLine, output.ToString());
    }
}
