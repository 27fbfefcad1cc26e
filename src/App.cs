/*
 * Runs a one-button jumping game together with its title screen, story scenes, character gacha,
 * audio and ads. A press starts the CharaAction coroutine: holding charges power, and releasing
 * launches the character toward the next of three recycled floors. The jump then ends in a scored
 * landing that repositions the floors, in Death, or in Goal and the next stage. Update sinks the
 * standing character each frame, and shared flags (start, down, jump, death, goNextStage,
 * nowEvent) decide which taps and frames have any effect. Progress, coins, owned characters and
 * settings are written to PlayerPrefs as they change and read back in Awake, which also chooses
 * between the opening dialogue and the title screen.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections;
using System;
using System.Collections.Generic;
using GoogleMobileAds.Api;
using UnityEngine.Advertisements;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class App : MonoBehaviour {

    /// <summary>
    /// All heights here are local y positions shared by the character, floors, coin and light. The
    /// character's feet sit floorHeight above the floor it stands on, as every landing and reset
    /// sets its y to the floor's y plus floorHeight.
    /// </summary>
    const float upLimit = 4.52f; // この高さに止まったら死ぬ
    const float bottomLimit = -5.135f; // この高さまで落ちたら死ぬ
    const float bottomFloorPosition = -7.17f; // 下の床のy座標
    const float upFloorPositionY = 6.57f; // 上の床のy座標
    const float floorHeight = .47f; // 床の厚み
    /// <summary>
    /// These bound the random heights chosen after each landing in CharaAction. The landed floor
    /// moves into [crntFloorBottom, min(its y, crntFloorUp)], and the floor after it moves into
    /// [that value + 1.175, nextFloorUp].
    /// </summary>
    const float crntFloorBottom = -3.73f; // 現在の床の最低点
    const float crntFloorUp = 1.7f; // 現在の床の最高点
    const float nextFloorUp = 2.8f; // 次の床の最高点
    const float coinUpLimit = 3.81f; // コインの縦方向の最大位置
    const float charaHeight = .85f; // キャラの高さ
    const float goalUpLimit = 6f; // これよりも上に行くとゴール
    const float lightPositionMaxY = 3.24f; // 光の位置の最高点
    /// <summary>
    /// Incremented once each game-over view finishes fading in. When it is a multiple of intePer,
    /// an interstitial is shown there, and a fresh one is requested on retry.
    /// </summary>
    int sindaNum = 0; // 死んだ回数
    /// <summary>
    /// Replaced by every RequestInterstitial call; ShowInte shows it only once it reports loaded.
    /// </summary>
    InterstitialAd interstitial;

    /// <summary>
    /// Each character index maps to one of these four kinds through voices, and PlayVoice turns the
    /// kind into one of four clip fields.
    /// </summary>
    enum VoiceType
    {
        OtokooshoT,
        OtokooshoR,
        OnnanokooT,
        OnnanokooR
    }

    /// <summary>
    /// Indexed by the same character index as charaSprites and voices, so all three must stay in
    /// the same order. Both arrays here hold 44 entries, and charaSprites should not be longer,
    /// since gacha and character select index these names with every sprite index.
    /// </summary>
    static readonly string[] charaNames = new string[] {
        "アカカ",
        "アオオ",
        "ドスコイ",
        "ピカタ",
        "もこた",
        "マサオ",
        "キノコ",
        "マサッシー",
        "パンツゴルオ",
        "サルオ",
        "スポオ",
        "アザラシ",
        "アルパカ",
        "リポポ",
        "ニンジャ",
        "サムライ",
        "モオウ",
        "バンディグ",
        "シンスケ",
        "スラオ",
        "ひろすぅ",
        "みさそぉ",
        "しろお",
        "ひまそう",
        "カトゥオ",
        "シモ・ナミヘ",
        "ワカカ",
        "オフフ",
        "サザーランド",
        "マリー",
        "フナサカー",
        "タマー",
        "ルビキャンテ",
        "バルバリシン",
        "カイナッツォ",
        "スカルミリョン",
        "ブッチャラテ",
        "トモ・ゾー",
        "チビマル",
        "バッチャ",
        "ドラネコ",
        "ノビゴルゴ",
        "スネチャン",
        "ジャイゴリアン"
    };

    /// <summary>
    /// One voice kind per character, in the same order as charaNames; PlayVoice reads it with
    /// crntSpriteIndex.
    /// </summary>
    static readonly VoiceType[] voices = new VoiceType[] {
        VoiceType.OtokooshoT,
        VoiceType.OtokooshoR,
        VoiceType.OtokooshoT,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooT,
        VoiceType.OtokooshoT,
        VoiceType.OnnanokooT,
        VoiceType.OtokooshoR,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooR,
        VoiceType.OtokooshoR,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooT,
        VoiceType.OtokooshoT,
        VoiceType.OtokooshoT,
        VoiceType.OtokooshoR,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooT,
        VoiceType.OnnanokooR,
        VoiceType.OtokooshoT,
        VoiceType.OnnanokooT,
        VoiceType.OtokooshoT,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooT,
        VoiceType.OtokooshoT,
        VoiceType.OtokooshoT,
        VoiceType.OtokooshoR,
        VoiceType.OnnanokooR,
        VoiceType.OnnanokooT,
        VoiceType.OtokooshoT,
        VoiceType.OtokooshoR,
        VoiceType.OtokooshoR,
        VoiceType.OtokooshoR,
    };

    /// <summary>
    /// Interstitial spacing in deaths, counted with sindaNum, which is never reset. The spacing is
    /// every 5th death on stage 0 and every 3rd from stage index 1 on. For example, deaths 5 and 10
    /// on the first stage each show one.
    /// </summary>
    int intePer { get { return crntStage >= 1 ? 3 : 5; } }

    /// <summary>
    /// The rest of the code only calls SetInt; saving here writes those values out when the
    /// application quits.
    /// </summary>
    void OnApplicationQuit()
    {
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Runs from the ad button. The dialog and both movie buttons are hidden before the readiness
    /// check, so they disappear even when no ad can be shown.
    /// </summary>
    void RequestMovie()
    {
        kaenaiDialog.gameObject.SetActive(false);
        gameOverMovieBtn.SetActive(false);
        adBtn.gameObject.SetActive(false);

        if (!ReadyMovie())
        {
            return;
        }

        // Only a fully watched ad pays out; skipped or failed results leave coins unchanged. The
        // 25 coins are saved and shown right away.
        var options = new ShowOptions { resultCallback = result =>
        {
            if (result == ShowResult.Finished)
            {
                crntCoin += 25;
                PlayerPrefs.SetInt("crntCoin", crntCoin);
                coinLabel.text = crntCoin.ToString();
            }
        } };
        Advertisement.Show(null, options);
    }

    /// <summary>
    /// True only when ads are supported, initialised and ready, and none is currently on screen. It
    /// has no side effects, so callers use it to decide whether movie buttons are visible.
    /// </summary>
    bool ReadyMovie() {
        return Advertisement.isSupported && Advertisement.isInitialized && Advertisement.IsReady() && !Advertisement.isShowing;
    }

    public void OnClickAdBtn()
    {
        RequestMovie();
    }

    /// <summary>
    /// Creates a smart-size banner at the bottom of the screen and loads it; the view is held only
    /// in a local, not in a field.
    /// </summary>
    void RequestBanner()
    {
        var adUnitId = "YOUR_BANNER_AD_UNIT_ID";
        BannerView bannerView = new BannerView(adUnitId, AdSize.SmartBanner, AdPosition.Bottom);
        AdRequest request = new AdRequest.Builder().Build();
        bannerView.LoadAd(request);
    }

    /// <summary>
    /// Builds a new interstitial and starts loading it. It is called once in Awake and again on
    /// retry after a death count that showed one, so each shown ad gets a replacement.
    /// </summary>
    void RequestInterstitial()
    {
        var adUnitId = "YOUR_INTERSTITIAL_AD_UNIT_ID";
        interstitial = new InterstitialAd(adUnitId);
        AdRequest request = new AdRequest.Builder().Build();
        interstitial.LoadAd(request);
    }

    /// <summary>
    /// Shows the interstitial only if one exists and has finished loading; otherwise that chance is
    /// skipped without notice.
    /// </summary>
    void ShowInte()
    {
        if (interstitial != null && interstitial.IsLoaded())
        {
            interstitial.Show();
        }
    }

    /// <summary>
    /// Set in Awake to the running component.
    /// </summary>
    public static App instance;
    public bool enableLog;
    public bool skipEvent; // イベントシーンスキップできる
    public bool enableDebugMenu; // デバッグメニュー
    /// <summary>
    /// When set, nextStageScore drops to 3; EnableRakuraku turns it on at runtime, and nothing here
    /// turns it off.
    /// </summary>
    public bool rakuraku; // 楽勝チート

    public Transform chara; // キャラ
    public Text tapText; // タップしてスタート
    public Text scoreLabel; // スコア
    public Transform coin; // コイン
    public Text coinLabel; // コイン所持数
    public RectTransform upToge; // 上とげ
    public RectTransform rankingBtn; // ランキング獲得ボタン
    public RectTransform gatchaBtn; // ガチャボタン
    public RectTransform audioBtn; // サウンドボタン
    public RectTransform adBtn; // 動画広告ボタン
    public RectTransform toges; // とげのコンテナ
    public GameObject header; // ヘッダー部分
    public CanvasGroup btnGroup; // 右上のボタンたち
    public CanvasGroup gameOverView; // ゲームオーバー画面
    public GameObject mainScreen;
    public GameObject scoreGroup; // ゲーム画面のスコアたち
    public Text titleLogo; // タイトルロゴ
    public GameObject novelScreen; // ADVみたいなやつ
    public GameObject fukidashi;
    public Text fukidashiText;
    public SpriteRenderer hikari;
    public Image filter;
    public CanvasGroup stage2; // ステージ2移行時のイベントスクリーン
    public CanvasGroup stage3; // ステージ3移行時のイベントスクリーン
    public Transform stage2Features; // ステージ2で使える表示類
    public Transform stage3Features; // ステージ3で使える表示類
    /// <summary>
    /// Exactly three floors are assumed. CharaAction cycles through them modulo 3 as the current
    /// floor, the landing target, and one parked above the screen.
    /// </summary>
    public Transform[] floors;
    /// <summary>
    /// Floor positions captured in Awake before anything moves; Goal and retry copy them back to
    /// restore the starting layout.
    /// </summary>
    Vector3[] originalFloorPositions;
    Vector3 originalCharaScale;
    float originalUpTogeY;

    /// <summary>
    /// Index into floors of the floor the character stands on. It advances modulo 3 after each
    /// successful landing and is reset to 0 on retry and goal.
    /// </summary>
    int crntFloorIndex;
    /// <summary>
    /// Set by the first press of a round and cleared on reset; Update sinks the character only
    /// while this is true and neither jump nor death is.
    /// </summary>
    bool start;
    bool down; // ★を溜め中
    bool jump; // ジャンプ中
    bool death;
    /// <summary>
    /// Charge built while the press is held. It grows 1.4 per second, is capped at 1, and sets the
    /// launch speed.
    /// </summary>
    float power = 0; // ★を溜めたときのpower
    /// <summary>
    /// Set after a landing once the score reaches nextStageScore on stage 0 or 1. It turns the
    /// ceiling into a goal line and reveals the light.
    /// </summary>
    bool goNextStage; // 次のステージへ
    int crntScore; // 現在のスコア
    int bestScore;
    int crntCoin; // 所持金
    int crntStage; // 現在のステージ
    /// <summary>
    /// While true, presses only advance dialogue through clickMsg and never start CharaAction.
    /// </summary>
    bool nowEvent; // イベント中は、スキップしつつも操作されないように
    bool clickMsg; // これがtrueへする＞次へ
    /// <summary>
    /// Opening progress kept in PlayerPrefs: 0 means the opening has not run, 1 means it finished
    /// but no round has started, and 2 means a round has been started since. It decides whether
    /// Awake plays Op and whether the first press slides the title buttons away.
    /// </summary>
    int sinkoudo;
    /// <summary>
    /// Handle of the most recent CharaAction; Update stops it when the character sinks to
    /// bottomLimit, so that Death runs on its own.
    /// </summary>
    Coroutine action;
    public CanvasGroup gachaScreen; // ガチャ機械置き場
    public Transform gachaMachine; // ガチャ機械
    public RectTransform gachaChara; // ガチャで獲得したキャラ
    public RectTransform gachaMoji;
    public RectTransform gachaBakuhatsu; // ガチャ機械の爆発
    public Text charaNameText; // キャラ名表示
    public Button gachaBackBtn; // ガチャ画面を閉じるボタン
    public Sprite[] charaSprites; // キャラ絵
    public CanvasGroup charaSelectScreen; // キャラ選択画面
    public RectTransform charaSelectContent; // ScrollViewのcontent
    public RectTransform charaSelectRowPrefab;
    public RectTransform charaSelectColPrefab;
    public GameObject charaSelectBtn; // キャラ選択ボタン
    public Text bestScoreLabel;
    public Text gameOverViewScoreLabel;
    public CanvasGroup kaenaiDialog; // お金足りないやつ
    public CanvasGroup urikireDialog; // 全キャラ入手済み

    /// <summary>
    /// Index into charaSprites, charaNames and voices for the character in use; saved whenever
    /// gacha or character select changes it.
    /// </summary>
    int crntSpriteIndex; // 現在のキャラ絵のインデックス
    // 各種SE
    public AudioClip btnClip;
    public AudioClip jumpClip;
    public AudioClip coinClip;
    public AudioClip successClip;
    public AudioClip togeClip;
    public AudioClip chargeClip;
    public AudioClip bgmClip;
    public AudioClip gachaClip;
    public AudioClip bakuhatuClip;
    public AudioClip pageClip;
    public AudioClip newCharaClip;
    public AudioClip hikariDeruClip;
    public AudioClip warpClip;
    public AudioClip machineDousaClip;
    /// <summary>
    /// All AudioSource components on this object, used by position: 0 for sound effects, 1 for BGM
    /// and 2 for voices. At least three must be attached.
    /// </summary>
    AudioSource[] audioSources;
    bool enableAudio;
    public Sprite enableAudioIcon;
    public Sprite disableAudioIcon;
    public Image audioIconImage;
    public GameObject gameOverMovieBtn;
    public AudioClip voiceOtoko1;
    public AudioClip voiceOtoko2;
    public AudioClip voiceKawa1;
    public AudioClip voiceKawa2;
    /// <summary>
    /// Owned characters by index; only the keys are read. Index 0 is always added in Awake, and
    /// each gacha draw adds an index not yet present, so keys never repeat.
    /// </summary>
    Dictionary<int, bool> charaMotteruDic = new Dictionary<int, bool>();
    /// <summary>
    /// True from a death until retry runs, so a gacha draw opened from the game-over screen also
    /// restarts the round when it closes.
    /// </summary>
    bool gachaFromGameOver;
    public GameObject debugMenuBtn;
    /// <summary>
    /// CharaAction ignores presses until this is set. On later launches it is set when the landing
    /// bounce ends. On the first launch it is set before the opening starts, where nowEvent still
    /// blocks presses.
    /// </summary>
    bool inited;
    public Image bg;
    public Sprite soraBg;
    public Sprite tikaBg;
    public Sprite utyuuBg;
    public Sprite yukaTika;
    public Sprite yukaSora;
    public Sprite yukaUtyuu;
    public Image bottomToge;
    public Sprite tikaToge;
    public Sprite soraToge;
    public Sprite utyuuToge;

    /// <summary>
    /// Writes to the Unity console only when enableLog is on.
    /// </summary>
    public void Log(object message)
    {
        if (!enableLog) { return; }
        Debug.Log(message);
    }

    public void EnableRakuraku()
    {
        rakuraku = true;
    }

    /// <summary>
    /// The score that triggers goNextStage: 20 on stage 0, 100 on stage 1, or 3 with rakuraku.
    /// CharaAction checks it only while crntStage is below 2, so the last stage has no target.
    /// </summary>
    int nextStageScore
    {
        get
        {
            if (rakuraku)
            {
                return 3;
            }
            else
            {
                return crntStage == 1 ? 100 : 20; 
            }
        }
    }

    /// <summary>
    /// The character's voice kind picks one of four clips, and an unknown kind or an unassigned
    /// clip throws. Voices play on source 2, apart from the sound-effect source.
    /// </summary>
    public void PlayVoice()
    {
        if (!enableAudio) { return; }

        var crntVoiceType = voices[crntSpriteIndex];

        AudioClip voiceClip = null;
        if (crntVoiceType == VoiceType.OtokooshoT)
        {
            voiceClip = voiceOtoko1;
        }
        else if (crntVoiceType == VoiceType.OtokooshoR)
        {
            voiceClip = voiceOtoko2;
        }
        else if (crntVoiceType == VoiceType.OnnanokooT)
        {
            voiceClip = voiceKawa1;
        }
        else if (crntVoiceType == VoiceType.OnnanokooR)
        {
            voiceClip = voiceKawa2;
        }
        else
        {
            throw new Exception();
        }

        if (voiceClip == null)
        {
            throw new Exception();
        }

        var aud = audioSources[2];
        aud.clip = voiceClip;
        aud.PlayOneShot(voiceClip);
    }

    /// <summary>
    /// Toggles sound. Only the BGM source is paused or resumed; effects and voices are skipped
    /// instead by the enableAudio checks in PlaySE and PlayVoice. The choice is saved as 1 or 0.
    /// </summary>
    public void OnClickAudioBtn()
    {
        enableAudio = !enableAudio; // toggle
        if (enableAudio)
        {
            audioIconImage.sprite = enableAudioIcon;
            audioSources[1].UnPause();
        }
        else
        {
            audioIconImage.sprite = disableAudioIcon;
            audioSources[1].Pause();
        }

        PlayerPrefs.SetInt("enableAudio", enableAudio ? 1 : 0);
    }

    public void OnClickActive(GameObject obj)
    {
        obj.SetActive(true);
    }

    public void OnClickInactive(GameObject obj)
    {
        obj.SetActive(false);
    }

    /// <summary>
    /// Restores saved progress, captures starting positions and applies the stage look through
    /// Setup. It then either starts the opening (sinkoudo 0) or shows the title screen with a
    /// landing bounce. Ads are requested last.
    /// </summary>
    void Awake()
    {
        audioSources = GetComponents<AudioSource>();

        debugMenuBtn.SetActive(enableDebugMenu);

        bestScore = PlayerPrefs.GetInt("bestScore", 0);
        crntStage = PlayerPrefs.GetInt("crntStage", 0);
        sinkoudo = PlayerPrefs.GetInt("sinkoudo", 0);
        crntCoin = PlayerPrefs.GetInt("crntCoin", 0);

        // Ownership is stored as one motteru key per sprite index; a missing key reads as 0, so
        // characters never saved stay unowned.
        for (int i = 0; i < charaSprites.Length; ++i)
        {
            if (PlayerPrefs.GetInt("motteru" + i) == 1)
            {
                charaMotteruDic.Add(i, true);
            }
        }

        // Falls back to the field's current value, 0, when nothing has been saved.
        crntSpriteIndex = PlayerPrefs.GetInt("crntSpriteIndex", crntSpriteIndex); // 最後に選択したスプライト
        chara.GetComponent<SpriteRenderer>().sprite = charaSprites[crntSpriteIndex];

        bestScoreLabel.text = bestScore.ToString();
        coinLabel.text = crntCoin.ToString();

        // The first character is always owned, though only in memory here; only DZenkyaraKaihou
        // writes it to PlayerPrefs.
        if (!charaMotteruDic.ContainsKey(0))
        {
            charaMotteruDic.Add(0, true);
        }

        instance = this;
        tapText.SetAlpha(1);
        scoreLabel.SetAlpha(0);

        // Captured before Setup or any tween moves the floors, so these are the scene's starting
        // positions.
        originalFloorPositions = new Vector3[floors.Length];
        for (int i = 0; i < floors.Length; ++i)
        {
            originalFloorPositions[i] = floors[i].localPosition;
        }

        originalUpTogeY = upToge.anchoredPosition.y;
        originalCharaScale = chara.localScale;

        gameOverView.gameObject.SetActive(false);
        gachaScreen.gameObject.SetActive(false);
        hikari.gameObject.SetActive(false);
        // Presses during the opening only page the dialogue; Op clears this when it ends, and the
        // else branch below clears it at once.
        nowEvent = true;
        mainScreen.SetActive(true);
        novelScreen.SetActive(true);
        scoreGroup.GetComponent<CanvasGroup>().alpha = 0;
        fukidashi.SetActive(false);
        fukidashiText.gameObject.SetActive(true);
        tapText.SetAlpha(0);

        Setup(crntStage);

        // First launch: the title buttons are pushed 140 units outward and made non-interactive,
        // so they stay hidden through the opening and the first round. The first retry or goal
        // slides them back by the same 140.
        if (sinkoudo == 0)
        {
            btnGroup.interactable = false;
            rankingBtn.SetLocalX(rankingBtn.anchoredPosition.x - 140);
            gatchaBtn.SetLocalX(gatchaBtn.anchoredPosition.x - 140);
            audioBtn.SetLocalX(audioBtn.anchoredPosition.x + 140);
            adBtn.SetLocalX(adBtn.anchoredPosition.x + 140);
            titleLogo.SetAlpha(0);

            inited = true;
            StartCoroutine(Op());
        }
        else
        {
            nowEvent = false;
            novelScreen.SetActive(false);
            scoreGroup.GetComponent<CanvasGroup>().alpha = 1;
            tapText.SetAlpha(1);
            // Returning players go straight to the title; presses are ignored until the landing
            // bounce ends and sets inited.
            ChakuchiSeq().AppendCallback(() =>
            {
                inited = true;
            }).Play();
        }

        // Each stage's story screen stays active only while that stage is current, so Goal can
        // show it over the new stage.
        if (crntStage != 1)
        {
            stage2.gameObject.SetActive(false);
        }
        if (crntStage != 2)
        {
            stage3.gameObject.SetActive(false);
        }

        // BGM always starts and is paused right below if the saved setting is off, so unpausing
        // later resumes it.
        PlayBGM(bgmClip);

        enableAudio = true;
        // The default of 1 means sound is on when nothing has been saved.
        if (PlayerPrefs.GetInt("enableAudio", 1) == 0)
        {
            enableAudio = false;
        }

        if (enableAudio)
        {
            audioIconImage.sprite = enableAudioIcon;
        }
        else
        {
            audioIconImage.sprite = disableAudioIcon;
            audioSources[1].Pause();
        }

        // The movie button starts hidden; Death and retry show it only when ReadyMovie reports an
        // ad.
        RequestBanner();
        RequestInterstitial();
        ReadyMovie();
        adBtn.gameObject.SetActive(false);
    }

    /// <summary>
    /// While the character stands on a floor, it and that floor sink 0.2 units per second. From the
    /// lowest landing height, crntFloorBottom plus floorHeight = -3.26, reaching bottomLimit -5.135
    /// takes 1.875 / 0.2 = 9.375 seconds.
    /// </summary>
    void Update()
    {
        if (!start) { return; }
        if (death) { return; }
        if (jump) { return; }

        var floor = floors[crntFloorIndex];

        var y = chara.localPosition.y - Time.deltaTime * 0.2f;
        chara.SetLocalY(y);
        floor.SetLocalY(y - floorHeight);

        // Sinking to bottomLimit kills even mid-charge: the running CharaAction is stopped so it
        // never launches, and Death is started directly.
        if (chara.localPosition.y <= bottomLimit)
        {
            death = true;
            chara.SetLocalY(bottomLimit);
            floor.SetLocalY(chara.localPosition.y - floorHeight);
            StopCoroutine(action);
            StartCoroutine(Death());
        }
    }

    /// <summary>
    /// One press-and-release turn. The first press of a round also fades the title UI and sets
    /// start. Extra presses made while charging or jumping start a coroutine that exits at the down
    /// or jump check. After release it simulates the jump, then branches to Goal, to Death, or to a
    /// scored landing that repositions the floors and coin.
    /// </summary>
    IEnumerator CharaAction()
    {
        if (!inited) { yield break; }
        if (death) { yield break; }

        if (!start)
        {
            var seq = DOTween.Sequence();
            seq.Append(tapText.DOFade(0, 1));
            seq.Join(scoreLabel.DOFade(1, 1));
            seq.Join(titleLogo.DOFade(0, 1));

            // With sinkoudo 1 the buttons are still off-screen from Awake, so they are not moved
            // again; the value advances to 2 instead.
            if (sinkoudo != 1)
            {
                btnGroup.interactable = false;
                seq.Join(rankingBtn.DOLocalMoveX(-140, 1).SetRelative());
                seq.Join(gatchaBtn.DOLocalMoveX(-140, 1).SetRelative());
                seq.Join(audioBtn.DOLocalMoveX(140, 1).SetRelative());
                seq.Join(adBtn.DOLocalMoveX(140, 1).SetRelative());
            }
            else
            {
                sinkoudo = 2;
                PlayerPrefs.SetInt("sinkoudo", sinkoudo);
            }

            seq.Play();
        }

        start = true;

        // start is already set here, so a press during a jump marks the round as started and does
        // nothing else.
        if (down) { yield break; }
        if (jump) { yield break; }

        down = true;
        bool getCoin = false;
        power = 0;
        var originalScaleX = chara.localScale.x;
        var originalScaleY = chara.localScale.y;

        // 上がっていく間に床を移動させ、ジャンプの準備
        PlaySE(chargeClip);
        // Runs every frame until OnUpBtnFilter clears down. Power reaches its cap of 1 after about
        // 0.71 seconds, when the character is 1/6 wider and 0.4 shorter than before the charge.
        yield return new WaitWhile(() =>
        {
            power += Time.deltaTime * 1.4f;
            if (power > 1) { power = 1; }
            var scaleX = power / 6 + originalScaleX;
            var scaleY = originalScaleY - power * 0.4f;
            chara.localScale = new Vector3(scaleX, scaleY, chara.localScale.z);
            return down;
        });

        // The floor being left drops out of view to bottomFloorPosition while the character is in
        // the air.
        var crntFloor = floors[crntFloorIndex];
        crntFloor.DOLocalMoveY(bottomFloorPosition, 0.5f).Play();

        // The three floors rotate: with crntFloorIndex 2, next is 0 and last is 1. next is the
        // landing target, and last becomes the target after that.
        var nextFloorIndex = (crntFloorIndex + 1) % 3;
        var nextFloor = floors[nextFloorIndex];

        var lastFloorIndex = (crntFloorIndex + 2) % 3;
        var lastFloor = floors[lastFloorIndex];

        // ジャンプする
        PlaySE(jumpClip);
        jump = true;
        bool goal = false;
        // Launch speed is 25 per unit of power against a gravity of 25 per second squared, so the
        // rise is 12.5 × power² units. A full charge climbs 12.5 units, and a half charge climbs
        // 3.125.
        var vy = power * 25;
        bool passNextFloor = false;
        // Integrates the jump each frame and eases the squash back toward the pre-charge scale. It
        // returns true on landing, goal or death.
        yield return new WaitUntil(() =>
        {
            vy -= Time.deltaTime * 25;
            var y = chara.localPosition.y + vy * Time.deltaTime;
            chara.SetLocalY(y);

            var x = chara.localScale.x - Time.deltaTime * (1 / 2.0f);
            var sy = chara.localScale.y + Time.deltaTime * (1 / 2.0f);
            if (x < originalScaleX)
            {
                x = originalScaleX;
            }
            if (sy > originalScaleY)
            {
                sy = originalScaleY;
            }

            chara.localScale = new Vector3(x, sy, chara.localScale.z);

            // A landing counts only after the character has been above the next floor's top, so
            // passing upward through that floor does not stop the jump. The flag is set at the end
            // of a frame, so the earliest landing check comes one frame later.
            if (passNextFloor)
            {
                if (chara.localPosition.y <= nextFloor.localPosition.y + floorHeight)
                {
                    chara.SetLocalY(nextFloor.localPosition.y + floorHeight);
                    return true;
                }
            }

            // In goal mode the killing ceiling upLimit is replaced by the higher goalUpLimit, so a
            // strong jump finishes the stage instead of hitting the spikes.
            if (goNextStage)
            {
                if (chara.localPosition.y >= goalUpLimit)
                {
                    goal = true;
                    return true;
                }
            }
            else
            {
                if (chara.localPosition.y >= upLimit)
                {
                    chara.SetLocalY(upLimit);
                    death = true;
                    return true;
                }
            }

            // Falling short of the next floor ends at bottomLimit with death.
            if (chara.localPosition.y <= bottomLimit)
            {
                chara.SetLocalY(bottomLimit);
                death = true;
                return true;
            }

            if (chara.localPosition.y > nextFloor.localPosition.y + floorHeight)
            {
                passNextFloor = true;
            }

            // Pickup compares only the character's top with the coin's height and ignores x. The
            // coin is then moved far above the play area, so it cannot be collected twice in one
            // jump.
            if (chara.localPosition.y + charaHeight >= coin.localPosition.y)
            {
                PlaySE(coinClip);
                getCoin = true;
                coin.SetLocalY(657f); // わかりにくい位置へ
                crntCoin++;
                PlayerPrefs.SetInt("crntCoin", crntCoin);
                coinLabel.text = crntCoin.ToString();
            }

            return false;
        });

        if (goal)
        {
            yield return StartCoroutine(Goal());
            yield break;
        }
        else if (death)
        {
            yield return StartCoroutine(Death());
            yield break;
        }
        else
        {
            crntScore++;
            scoreLabel.text = crntScore.ToString();
            PlaySE(successClip);
        }

        // The landing squash plays out fully before the floors move, so the character is not being
        // rescaled while it is carried.
        bool readyNext = false; // 着地アニメが終わるまで待つ
        ChakuchiSeq().AppendCallback(() =>
        {
            readyNext = true;
        }).Play();
        yield return new WaitUntil(() => { return readyNext; });

        // Checked after scoring, so the landing that reaches the target already prepares the goal
        // layout below.
        if (crntStage < 2 && crntScore >= nextStageScore)
        {
            goNextStage = true;
        }

        // The light starts transparent and fades in only in goal mode.
        hikari.SetAlpha(0);
        hikari.gameObject.SetActive(true);

        // 次の足場へジャンプする
        bool jumpEnd = false;

        // The landed floor, carrying the character, slides to a random height no higher than
        // crntFloorUp or its own current height. The floor after it is placed at least 1.175 above
        // that. For example, with the floor at 2.0 and -1.0 picked, the following floor lands
        // between 0.175 and 2.8.
        var crntFloorNextY = UnityEngine.Random.Range(crntFloorBottom, Mathf.Min(nextFloor.localPosition.y, crntFloorUp));
        var nextFloorNextY = UnityEngine.Random.Range(crntFloorNextY + 1.175f, nextFloorUp);

        var nextSeq = DOTween.Sequence();

        if (goNextStage)
        {
            nextSeq.AppendCallback(() =>
            {
                PlaySE(hikariDeruClip);
            });
        }

        nextSeq.Append(nextFloor.DOLocalMoveY(crntFloorNextY, 0.5f).SetRelative(false));
        nextSeq.Join(chara.DOLocalMoveY(crntFloorNextY + floorHeight, 0.5f).SetRelative(false));
        // Normally the parked floor slides into place as the next target. In goal mode no floor is
        // offered: the top spikes move up by their height plus 10, and the light rises and fades
        // in.
        if (!goNextStage)
        {
            nextSeq.Join(lastFloor.DOLocalMoveY(nextFloorNextY, 0.5f).SetRelative(false));
        }
        else
        {
            nextSeq.Join(upToge.DOLocalMoveY(upToge.sizeDelta.y + 10, 0.5f).SetRelative());
            nextSeq.Join(hikari.transform.DOLocalMoveY(lightPositionMaxY, 0.5f));
            nextSeq.Join(hikari.DOFade(1, 0.5f));
        }
        // The coin is placed on the first scored landing and after each pickup. It drops from
        // upFloorPositionY to a random height at least 2 above the next floor's top, capped at
        // coinUpLimit. With the next floor at 0.5 the range is 2.97 to 3.81; with it at 2.8 the
        // coin goes exactly to 3.81.
        if (crntScore == 1 || getCoin)
        {
            var coinYMin = Mathf.Min(nextFloorNextY + floorHeight + 2, coinUpLimit);
            var coinY = UnityEngine.Random.Range(coinYMin, coinUpLimit);
            coin.SetLocalY(upFloorPositionY);
            nextSeq.Join(coin.DOLocalMoveY(coinY, 0.5f).SetRelative(false));
        }
        nextSeq.AppendCallback(() =>
        {
            jumpEnd = true;
        });
        nextSeq.Play();

        yield return new WaitUntil(() => { return jumpEnd; });

        // The floor left behind waits above the screen at upFloorPositionY until it slides down as
        // a later target.
        crntFloor.SetLocalY(upFloorPositionY);

        // jump is cleared last, so Update resumes sinking and a new press can charge only once
        // everything is in place.
        crntFloorIndex = (crntFloorIndex + 1) % 3;
        jump = false;
    }

    // ゴールしたとき
    IEnumerator Goal()
    {
        // Runs when a goal-mode jump passes goalUpLimit. A filter fades in over 3 seconds, or
        // instantly with skipEvent, and behind it the next stage is applied, round state is reset
        // and the title UI is restored. The filter then fades out and the story scene plays.
        // goNextStage needs crntStage below 2, so play only reaches stages 1 and 2 here.
        if (crntScore > bestScore)
        {
            bestScore = crntScore;
            PlayerPrefs.SetInt("bestScore", bestScore);
            bestScoreLabel.text = bestScore.ToString();
        }

        filter.gameObject.SetActive(true);
        filter.SetAlpha(0);

        var seq = DOTween.Sequence();
        var dur = skipEvent ? 0 : 3;
        seq.AppendCallback(() =>
        {
            PlaySE(warpClip);
        });
        seq.Append(filter.DOFade(1, dur));

        yield return Seq(seq);

        // The goal layout raised the top spikes and the light; both are put back before the next
        // stage is shown.
        upToge.SetLocalY(originalUpTogeY);
        hikari.gameObject.SetActive(false);
        hikari.transform.SetLocalY(10.5f);

        crntStage++;
        PlayerPrefs.SetInt("crntStage", crntStage);

        Setup(crntStage);

        novelScreen.SetActive(true);
        fukidashi.SetActive(false);
        if (crntStage == 1)
        {
            stage2.gameObject.SetActive(true);
        }
        else if (crntStage == 2)
        {
            stage3.gameObject.SetActive(true);
            // The story image shows the selected character at its sprite's native size.
            var stage3Chara = stage3.transform.Find("Chara");
            stage3Chara.GetComponent<Image>().sprite = chara.GetComponent<SpriteRenderer>().sprite;
            stage3Chara.GetComponent<Image>().SetNativeSize();
        }
        else
        {
            throw new Exception();
        }

        scoreLabel.SetAlpha(0);
        tapText.SetAlpha(1);
        // Reverses the 140-unit slide that hid the title buttons when the round started.
        rankingBtn.SetLocalX(rankingBtn.anchoredPosition.x + 140);
        gatchaBtn.SetLocalX(gatchaBtn.anchoredPosition.x + 140);
        audioBtn.SetLocalX(audioBtn.anchoredPosition.x - 140);
        adBtn.SetLocalX(adBtn.anchoredPosition.x - 140);
        titleLogo.SetAlpha(1);
        btnGroup.interactable = true;
        crntFloorIndex = 0;
        start = false;
        down = false;
        jump = false;
        death = false;
        power = 0;
        goNextStage = false;
        crntScore = 0;
        scoreLabel.text = crntScore.ToString();
        chara.localScale = originalCharaScale;
        for (int i = 0; i < floors.Length; ++i)
        {
            floors[i].localPosition = originalFloorPositions[i];
        }
        chara.SetLocalY(floors[0].localPosition.y + floorHeight);

        seq = DOTween.Sequence();
        seq.Append(filter.DOFade(0, dur));
        seq.AppendCallback(() =>
        {
            filter.gameObject.SetActive(false);
        });
        yield return Seq(seq);

        if (crntStage == 1)
        {
            yield return StartCoroutine(Stage2Novel());
        }
        else if (crntStage == 2)
        {
            yield return StartCoroutine(Stage3Novel());
        }
        else
        {
            throw new Exception();
        }
    }

    /// <summary>
    /// Plays the story after reaching stage 1. The selected character fades in while growing from
    /// 0.8 to 1 and moving to y -22, three lines are paged by taps, and then the screen fades out.
    /// With skipEvent the novel screen is only hidden.
    /// </summary>
    IEnumerator Stage2Novel()
    {
        if (skipEvent)
        {
            novelScreen.SetActive(false);
            yield break;
        }

        nowEvent = true;
        var seq = DOTween.Sequence();

        var stage2Chara = stage2.transform.Find("Chara");
        stage2Chara.GetComponent<Image>().sprite = chara.GetComponent<SpriteRenderer>().sprite;
        stage2Chara.GetComponent<Image>().SetNativeSize();
        stage2Chara.localScale = new Vector3(.8f, .8f, .8f);
        // This bubble from the stage screen hides the field of the same name, so the lines appear
        // inside the stage 2 screen.
        var fukidashi = stage2.transform.Find("Fukidashi").gameObject;
        fukidashi.SetActive(false);
        seq.Append(stage2Chara.GetComponent<Image>().DOFade(1, 1));
        seq.Join(stage2Chara.DOScale(1, 1));
        seq.Join(stage2Chara.DOLocalMoveY(-22, 1).SetRelative(false));

        yield return Seq(seq);

        yield return Fukidashi("ここは・・・\n外か・・・？", fukidashi);
        yield return Fukidashi("やっと出られた！", fukidashi);
        yield return new WaitForSeconds(0.5f);
        yield return Fukidashi("でもまだ僕の旅は続くぞ！", fukidashi);
        yield return new WaitForSeconds(0.5f);

        seq = DOTween.Sequence();
        seq.Append(stage2.DOFade(0, 1));
        yield return Seq(seq);

        novelScreen.SetActive(false);
        nowEvent = false;
    }

    /// <summary>
    /// Same flow as Stage2Novel for entering stage 2, with two lines and no character animation;
    /// Goal already set the character image.
    /// </summary>
    IEnumerator Stage3Novel()
    {
        if (skipEvent)
        {
            novelScreen.SetActive(false);
            yield break;
        }
        nowEvent = true;

        var seq = DOTween.Sequence();

        var fukidashi = stage3.transform.Find("Fukidashi").gameObject;
        fukidashi.SetActive(false);

        yield return Fukidashi("おうちにかえるためには\n宇宙に出ないと・・・", fukidashi);
        yield return Fukidashi("こっそり宇宙船で\n途中まで乗せてもらおう", fukidashi);

        seq = DOTween.Sequence();
        seq.Append(stage3.DOFade(0, 1));

        yield return Seq(seq);

        novelScreen.SetActive(false);
        nowEvent = false;
    }

    /// <summary>
    /// Starts a coroutine that plays the sequence and finishes when it completes, so callers can
    /// yield on it. The sequence must not have been started, because a completion callback is
    /// appended to it first.
    /// </summary>
    Coroutine Seq(Sequence seq)
    {
        return StartCoroutine(_Seq(seq));
    }

    IEnumerator _Seq(Sequence seq)
    {
        bool tugi = false;
        seq.AppendCallback(() =>
        {
            tugi = true;
        });
        seq.Play();
        yield return new WaitUntil(() => { return tugi; });
    }

    /// <summary>
    /// Applies a stage's look: stage 1 sky, stage 2 space, any other value underground. The spike
    /// images take their native size, which later sets how far the goal layout moves the top
    /// spikes. Only the matching feature group stays active.
    /// </summary>
    void Setup(int stage)
    {
        Sprite yuka = null;
        Sprite toge = null;

        if (stage == 1)
        {
            bg.sprite = soraBg;
            yuka = yukaSora;
            toge = soraToge;

            stage2Features.gameObject.SetActive(true);
            stage3Features.gameObject.SetActive(false);
        }
        else if (stage == 2)
        {
            bg.sprite = utyuuBg;
            yuka = yukaUtyuu;
            toge = utyuuToge;

            stage3Features.gameObject.SetActive(true);
            stage2Features.gameObject.SetActive(false);
        }
        else
        {
            bg.sprite = tikaBg;
            yuka = yukaTika;
            toge = tikaToge;
            stage2Features.gameObject.SetActive(false);
            stage3Features.gameObject.SetActive(false);
        }

        upToge.GetComponent<Image>().sprite = toge;
        bottomToge.GetComponent<Image>().sprite = toge;

        upToge.GetComponent<Image>().SetNativeSize();
        bottomToge.GetComponent<Image>().SetNativeSize();

        foreach (var f in floors)
        {
            f.GetComponent<SpriteRenderer>().sprite = yuka;
        }
    }

    /// <summary>
    /// Game over: plays the hit sound and voice, shakes the camera, and saves a higher score to
    /// PlayerPrefs, then fades in the game-over view. The bestScore field itself is updated in
    /// OnClickRetry. The movie button is shown only if an ad is ready at this moment.
    /// </summary>
    IEnumerator Death()
    {
        gachaFromGameOver = true;

        PlaySE(togeClip);
        PlayVoice();

        // Clears the charge state, which can be left true when Update killed the character
        // mid-press, so it cannot block the next round's press.
        down = false;
        bool shaked = false;
        // The shake lasts 1 s with strength 0.4, vibrato 15 and randomness 90, not snapped: whole
        // units would round every offset under 0.5 away.
        var shake = Camera.main.DOShakePosition(1, 0.4f, 15, 90, false).Play().OnComplete(() => {
            shaked = true;
        });
        yield return new WaitUntil(() => { return shaked; });

        if (crntScore > bestScore)
        {
            PlayerPrefs.SetInt("bestScore", crntScore);
        }
        gameOverMovieBtn.SetActive(ReadyMovie());
        gameOverView.gameObject.SetActive(true);
        gameOverViewScoreLabel.text = crntScore.ToString();
        gameOverView.interactable = true;
        gameOverView.alpha = 0;
        // The death counter rises only after the fade, and every intePer-th death shows the loaded
        // interstitial.
        gameOverView.DOFade(1, 0.5f).Play().OnComplete(() =>
        {
            sindaNum++;
            if (sindaNum % intePer == 0)
            {
                ShowInte();
            }
        });
    }

    /// <summary>
    /// Restarts from the game-over view, or after a gacha draw with se false. Character, floors,
    /// coin and title UI animate in parallel for about 0.7 seconds. Round state is reset only in
    /// the final callback, so presses during the animation still see death and do nothing.
    /// </summary>
    public void OnClickRetry(bool se = true) // もういっかい、ガチャ
    {
        // An interstitial was shown at this death count, so a new one is requested for the next
        // time.
        if (sindaNum % intePer == 0)
        {
            RequestInterstitial();
        }
        gachaFromGameOver = false;

        if (se) { PlaySE(btnClip); }

        if (crntScore > bestScore)
        {
            bestScore = crntScore;
            bestScoreLabel.text = bestScore.ToString();
        }

        scoreLabel.SetAlpha(0);
        gameOverView.interactable = false;

        var seq = DOTween.Sequence();

        // キャラを非表示→初期位置に移動させて→表示
        float seconds = 0.25f;
        var spriteRenderer = chara.GetComponent<SpriteRenderer>();
        var charaSeq = DOTween.Sequence();
        // The light returns to its parked height of 10.5 whether or not it was used.
        charaSeq.Join(hikari.transform.DOLocalMoveY(10.5f, seconds));
        charaSeq.Join(spriteRenderer.DOFade(0, seconds));
        charaSeq.AppendCallback(() =>
        {
            // Moved while invisible onto the first floor's starting height.
            chara.SetLocalY(originalFloorPositions[0].y + floorHeight);
        });
        charaSeq.Append(spriteRenderer.DOFade(1, seconds));
        charaSeq.Append(ChakuchiSeq());
        seq.Join(charaSeq);

        // 足場が出てくる
        var floorSeq = DOTween.Sequence();
        for (int i = 0; i < floors.Length; ++i)
        {
            floorSeq.Join(floors[i].GetComponent<SpriteRenderer>().DOFade(0, seconds));
        }
        floorSeq.Join(chara.DOScale(originalCharaScale, seconds));
        floorSeq.Join(coin.GetComponent<SpriteRenderer>().DOFade(0, seconds));
        // Floors and coin fade out, are put back at their starting places while invisible, then
        // fade in; the joins after this callback start at its time.
        floorSeq.AppendCallback(() =>
        {
            coin.SetLocalY(upFloorPositionY);
            // 下へ下へと流れてかず、スコアが0の状態のもどす
            for (int i = 0; i < floors.Length; ++i)
            {
                floors[i].localPosition = originalFloorPositions[i];
            }
        });
        floorSeq.Join(coin.GetComponent<SpriteRenderer>().DOFade(1, seconds));
        for (int i = 0; i < floors.Length; ++i)
        {
            floorSeq.Join(floors[i].GetComponent<SpriteRenderer>().DOFade(1, seconds));
        }
        seq.Join(floorSeq);

        // Shown again only when an ad is ready; it slides in with the other title buttons below.
        adBtn.gameObject.SetActive(ReadyMovie());

        // キャラが表示される前にFadeOutする
        var titleSeq = DOTween.Sequence();
        titleSeq.AppendInterval(seconds);
        titleSeq.Join(tapText.DOFade(1, seconds * 2));
        titleSeq.Join(titleLogo.DOFade(1, seconds * 2));
        titleSeq.Join(gameOverView.DOFade(0, seconds * 2));
        // Dying in goal mode leaves the top spikes raised, so they are lowered by the same amount.
        if (goNextStage)
        {
            titleSeq.Join(upToge.DOLocalMoveY(-(upToge.sizeDelta.y + 10), seconds * 2).SetRelative());
        }
        // Brings the title buttons back by the 140 units they moved out when the round started.
        titleSeq.Join(rankingBtn.DOLocalMoveX(140, seconds * 2).SetRelative());
        titleSeq.Join(gatchaBtn.DOLocalMoveX(140, seconds * 2).SetRelative());
        titleSeq.Join(audioBtn.DOLocalMoveX(-140, seconds * 2).SetRelative());
        titleSeq.Join(adBtn.DOLocalMoveX(-140, seconds * 2).SetRelative());
        seq.Join(titleSeq);

        seq.AppendCallback(() =>
        {
            hikari.gameObject.SetActive(false);
            gameOverView.gameObject.SetActive(false);
            btnGroup.interactable = true;
            crntFloorIndex = 0;
            start = false;
            down = false;
            jump = false;
            death = false;
            power = 0;
            goNextStage = false;
            crntScore = 0;
            scoreLabel.text = crntScore.ToString();
        });

        seq.Play();
    }

    /// <summary>
    /// Landing bounce: 2% wider and 10% shorter over 0.1 seconds, then back to the original scale
    /// over 0.1 seconds. It is returned unplayed, so callers can append callbacks or nest it before
    /// playing.
    /// </summary>
    Sequence ChakuchiSeq()
    {
        var seq = DOTween.Sequence();
        seq.Append(chara.DOScaleX(originalCharaScale.x * 1.02f, 0.1f));
        seq.Join(chara.DOScaleY(originalCharaScale.y * 0.9f, 0.1f));
        seq.Append(chara.DOScaleX(originalCharaScale.x, 0.1f));
        seq.Join(chara.DOScaleY(originalCharaScale.y, 0.1f));
        return seq;
    }

    /// <summary>
    /// The opening dialogue on first launch, skipped with skipEvent. Afterwards presses control the
    /// character, and sinkoudo 1 records that the opening is done.
    /// </summary>
    IEnumerator Op()
    {
        if (!skipEvent)
        {
            yield return Fukidashi("おうちかえりたい", fukidashi);
            yield return Fukidashi("え、君が手伝ってくれるの？", fukidashi);
            yield return Fukidashi("ありがとう！", fukidashi);
            yield return Fukidashi("じゃあ\n僕が飛べばいいタイミングを\n教えてくれるかな", fukidashi);
            yield return Fukidashi("君がタップして\n離すタイミングで\n飛ぶからね", fukidashi);
        }

        nowEvent = false;
        novelScreen.SetActive(false);
        scoreGroup.GetComponent<CanvasGroup>().DOFade(1, 1).Play();
        tapText.DOFade(1, 1).Play();

        sinkoudo = 1;
        PlayerPrefs.SetInt("sinkoudo", sinkoudo);
    }

    /// <summary>
    /// Shows one line in a bubble and waits for a tap. clickMsg is cleared before waiting, so only
    /// a tap after the line appears advances it, and the 0.25-second pause separates consecutive
    /// lines. A null bubble falls back to the main one.
    /// </summary>
    IEnumerator _Fukidashi(string text, GameObject f)
    {
        if (f == null)
        {
            f = fukidashi;
        }
        f.SetActive(true);
        f.transform.Find("Text").GetComponent<Text>().text = text;
        clickMsg = false;
        yield return new WaitUntil(() => { return clickMsg; });
        f.SetActive(false);
        yield return new WaitForSeconds(0.25f);
    }

    Coroutine Fukidashi(string text, GameObject f)
    {
        return StartCoroutine(_Fukidashi(text, f));
    }

    // ボタンを押したときじゃなくて、ボタン外で押した
    public void OnDownBtnFilter()
    {
        // During events a press only advances dialogue. The page sound plays once per line,
        // because clickMsg stays true until the next line resets it.
        if (nowEvent)
        {
            if (!clickMsg)
            {
                PlaySE(pageClip);
            }
            clickMsg = true;
            return;
        }
        // Each press starts a new CharaAction and replaces the stored handle; the flags inside it
        // decide whether it does anything.
        action = StartCoroutine(CharaAction());
    }

    /// <summary>
    /// Releasing ends the charge wait in CharaAction; releases are ignored while jumping or dead.
    /// </summary>
    public void OnUpBtnFilter()
    {
        if (jump) { return; }
        if (death) { return; }
        down = false;
    }

    /// <summary>
    /// Opens the gacha screen from the title. It first resets the machine's colour, scale and
    /// overlays from the previous draw, then fades in over 1 second. Input and the result display
    /// are enabled only after the fade.
    /// </summary>
    public void OnClickTitleGachaBtn()
    {
        PlaySE(btnClip);

        gachaScreen.gameObject.SetActive(true);
        gachaBakuhatsu.gameObject.SetActive(false);
        gachaChara.gameObject.SetActive(false);
        charaNameText.gameObject.SetActive(false);
        gachaMachine.GetComponent<Image>().color = Color.white;
        gachaMachine.localScale = new Vector3(0.9f, 0.9f, 1);
        gachaMoji.GetComponent<Image>().SetAlpha(1);
        gachaBakuhatsu.GetComponent<Image>().SetAlpha(1);
        gachaBackBtn.gameObject.SetActive(true);
        charaSelectBtn.SetActive(true);

        gachaScreen.interactable = false;
        gachaScreen.alpha = 0;
        var seq = DOTween.Sequence();
        seq.Append(gachaScreen.DOFade(1, 1));
        seq.AppendCallback(() =>
        {
            gachaScreen.interactable = true;
            gachaChara.gameObject.SetActive(true);
            charaNameText.gameObject.SetActive(true);
        });
        seq.Play();
    }

    /// <summary>
    /// Clears the last result before the 1-second fade-out, so it is gone when the screen reopens.
    /// </summary>
    public void OnClickBackFromGachaBtn()
    {
        gachaChara.gameObject.SetActive(false);
        charaNameText.text = string.Empty;

        PlaySE(btnClip);

        var seq = DOTween.Sequence();
        seq.Append(gachaScreen.DOFade(0, 1));
        seq.AppendCallback(() =>
        {
            gachaScreen.gameObject.SetActive(false);
        });
        seq.Play();
    }

    /// <summary>
    /// One draw: picks an unowned character, charges 50 coins, equips and saves it, then plays the
    /// machine animation. Sold-out is checked before price, so with every character owned the
    /// sold-out dialog appears even without enough coins.
    /// </summary>
    public void OnClickGachaMachine()
    {
        List<int> restIndexList = new List<int>();
        for (int i = 0; i < charaSprites.Length; ++i)
        {
            restIndexList.Add(i);
        }
        foreach (var obtainedIndex in charaMotteruDic.Keys)
        {
            restIndexList.Remove(obtainedIndex);
        }
        if (restIndexList.Count == 0)
        {
            urikireDialog.gameObject.SetActive(true);
            return;
        }
        const int price = 50;
        if (crntCoin < price)
        {
            kaenaiDialog.gameObject.SetActive(true);
            return;
        }

        // Seeded with the whole seconds of Time.time, so draws started within the same second of
        // play use the same seed.
        var random = new System.Random((int)Time.time);

        var index = restIndexList[random.Next(0, restIndexList.Count)];

        crntCoin -= price;
        PlayerPrefs.SetInt("crntCoin", crntCoin);
        coinLabel.text = crntCoin.ToString();

        gachaScreen.interactable = false;
        gachaBackBtn.gameObject.SetActive(false);
        charaSelectBtn.SetActive(false);

        PlaySE(gachaClip);

        var sprite = charaSprites[index];
        gachaChara.GetComponent<Image>().sprite = sprite;
        gachaChara.GetComponent<Image>().SetNativeSize();
        gachaChara.gameObject.SetActive(true);
        charaNameText.text = charaNames[index];

        chara.GetComponent<SpriteRenderer>().sprite = sprite;

        // Ownership and the new selection are recorded before the animation starts.
        charaMotteruDic.Add(index, true);
        PlayerPrefs.SetInt("motteru" + index, 1);

        var seq = DOTween.Sequence();
        var machineImage = gachaMachine.GetComponent<Image>();

        // The timeline reaches the new-character sound about 6.3 seconds in. It runs a 2-second
        // punch while the BGM fades out, a 3-second shake turning red, the explosion with a 0.4 to
        // 0.7-second burst, then a 0.5-second pause. A 3.5-second hold follows before closing.
        seq.Append(gachaMachine.DOPunchScale(new Vector3(0.1f, 0.1f, 0), 2, 10, 1));
        seq.Join(audioSources[1].DOFade(0, 1));
        seq.Join(gachaMoji.GetComponent<Image>().DOFade(0, 1));
        seq.AppendCallback(() =>
        {
            PlaySE(machineDousaClip);
        });
        seq.Append(gachaMachine.DOPunchScale(new Vector3(0.3f, 0.3f, 0), 3, 30, 1));
        seq.Join(machineImage.DOColor(Color.red, 3));
        seq.AppendInterval(0.1f);
        seq.AppendCallback(() =>
        {
            gachaBakuhatsu.gameObject.SetActive(true);
            PlaySE(bakuhatuClip);
        });
        seq.Append(gachaMachine.DOScale(new Vector3(1.4f, 1.4f, 1), 0.4f));
        seq.Join(machineImage.DOFade(0, 0.4f));
        seq.Join(gachaBakuhatsu.GetComponent<Image>().DOFade(0, 0.7f));

        crntSpriteIndex = index;
        PlayerPrefs.SetInt("crntSpriteIndex", crntSpriteIndex); // タイトル画面に残りたいのでここで保存する

        seq.AppendInterval(0.5f);
        seq.AppendCallback(() =>
        {
            PlaySE(newCharaClip);
        });

        seq.AppendInterval(3.5f);

        // From the title, the screen fades out while the BGM fades back in. From the game-over
        // screen, the same fade runs as a separate sequence while OnClickRetry restarts the round
        // at once.
        if (!gachaFromGameOver)
        {
            seq.Append(gachaScreen.DOFade(0, 1));
            seq.Join(audioSources[1].DOFade(1, 1));
            seq.AppendCallback(() =>
            {
                gachaScreen.gameObject.SetActive(false);
            });
        }
        else
        {
            seq.AppendCallback(()=> {
                var closeSeq = DOTween.Sequence();
                closeSeq.Append(gachaScreen.DOFade(0, 1));
                closeSeq.Join(audioSources[1].DOFade(1, 1));
                closeSeq.AppendCallback(() =>
                {
                    gachaScreen.gameObject.SetActive(false);
                });
                closeSeq.Play();
                OnClickRetry(false);
            });
        }

        seq.Play();
    }

    /// <summary>
    /// Builds the selection grid on first open: one row per two characters, with every cell a dark
    /// silhouette named ???. Each owned character is then revealed and given a click handler; index
    /// 5, for example, is row 2, column 1. Unowned cells get no handler here.
    /// </summary>
    public void OnClickGotoCharaSelect()
    {
        PlaySE(btnClip);

        if (charaSelectContent.childCount == 0)
        {
            RectTransform row = null;
            for (int i = 0; i < charaSprites.Length; ++i)
            {
                if (i % 2 == 0)
                {
                    row = Instantiate(charaSelectRowPrefab);
                    row.SetParent(charaSelectContent);
                    row.localScale = new Vector3(1, 1, 1);
                }

                var col = Instantiate(charaSelectColPrefab);
                col.SetParent(row);
                col.localScale = new Vector3(1, 1, 1);
                col.Find("Text").GetComponent<Text>().text = "???";
                var image = col.Find("Image").GetComponent<Image>();
                image.sprite = charaSprites[i];
                image.color = new Color(0, 0, 0, 0.7f);
                image.SetNativeSize();
            }
        }

        foreach (var obtainedIndex in charaMotteruDic.Keys)
        {
            var rowIndex = obtainedIndex / 2;
            var row = charaSelectContent.GetChild(rowIndex);
            var colIndex = obtainedIndex % 2;
            var col = row.GetChild(colIndex);
            col.Find("Text").GetComponent<Text>().text = charaNames[obtainedIndex];
            var image = col.Find("Image").GetComponent<Image>();
            image.color = Color.white;

            // Listeners are replaced rather than added, so reopening the screen does not stack
            // handlers.
            SetOnClickCharaSelectListener(col.GetComponent<Button>(), obtainedIndex);
        }

        charaSelectScreen.gameObject.SetActive(true);
        charaSelectScreen.interactable = false;
        charaSelectScreen.alpha = 0;
        var seq = DOTween.Sequence();
        seq.Append(charaSelectScreen.DOFade(1, 1));
        seq.AppendCallback(() =>
        {
            charaSelectScreen.interactable = true;
        });
        seq.Play();
    }

    /// <summary>
    /// Selecting equips and saves the character, then fades out the select screen and deactivates
    /// both it and the gacha screen. The gacha screen's alpha is set to 0 at once, so it vanishes
    /// immediately.
    /// </summary>
    void SetOnClickCharaSelectListener(Button btn, int index)
    {
        btn.onClick.RemoveAllListeners();
        btn.onClick.AddListener(()=>
        {
            PlaySE(btnClip);

            var mochiSprite = charaSprites[index];
            chara.GetComponent<SpriteRenderer>().sprite = mochiSprite;
            crntSpriteIndex = index;
            PlayerPrefs.SetInt("crntSpriteIndex", crntSpriteIndex); // タイトル画面に残りたいのでここで保存する

            charaSelectScreen.interactable = false;
            gachaScreen.alpha = 0;
            var seq = DOTween.Sequence();
            seq.Append(charaSelectScreen.DOFade(0, 1));
            seq.AppendCallback(() =>
            {
                charaSelectScreen.gameObject.SetActive(false);
                gachaScreen.gameObject.SetActive(false);
            });
            seq.Play();
        });
    }

    public void OnClickBackFromCharaSelect()
    {
        PlaySE(btnClip);

        charaSelectScreen.interactable = false;
        var seq = DOTween.Sequence();
        seq.Append(charaSelectScreen.DOFade(0, 1));
        seq.AppendCallback(() =>
        {
            charaSelectScreen.gameObject.SetActive(false);
        });
        seq.Play();
    }

    public void OnClickDialog(GameObject obj)
    {
        PlaySE(btnClip);
        obj.SetActive(false);
    }

    /// <summary>
    /// Hides the explosion and resets its SpriteAnimator.
    /// </summary>
    public void OnBakuhatsuEnd()
    {
        gachaBakuhatsu.gameObject.SetActive(false);
        gachaBakuhatsu.GetComponent<SpriteAnimator>().Reset();
    }

    /// <summary>
    /// Effects share source 0 through PlayOneShot. The audio check comes first, so a missing clip
    /// throws only while sound is on.
    /// </summary>
    public void PlaySE(AudioClip clip)
    {
        if (!enableAudio) { return; }
        if (clip == null) { throw new Exception(); }
        AudioSource aud = audioSources[0];
        aud.clip = clip;
        aud.PlayOneShot(clip);
    }

    /// <summary>
    /// BGM plays on source 1 and replaces whatever clip it held. It is not gated by enableAudio,
    /// which pauses this source instead.
    /// </summary>
    public void PlayBGM(AudioClip clip)
    {
        if (clip == null) { throw new Exception(); }
        AudioSource aud = audioSources[1];
        aud.clip = clip;
        aud.Play();
    }

    /// <summary>
    /// Debug unlock: marks every character owned and writes a motteru key for each, including index
    /// 0.
    /// </summary>
    public void DZenkyaraKaihou()
    {
        for (int i = 0; i < charaSprites.Length; ++i)
        {
            if (!charaMotteruDic.ContainsKey(i))
            {
                charaMotteruDic.Add(i, true);
            }
        }

        foreach (var key in charaMotteruDic.Keys)
        {
            PlayerPrefs.SetInt("motteru" + key, 1);
        }
    }

    /// <summary>
    /// Debug coin setters change only the amount and label; the value is written to PlayerPrefs the
    /// next time a pickup, reward or draw saves crntCoin.
    /// </summary>
    public void DCoinFuyasu()
    {
        crntCoin = 1000;
        coinLabel.text = crntCoin.ToString();
    }

    public void DCoinHerasu()
    {
        crntCoin = 0;
        coinLabel.text = crntCoin.ToString();
    }

    /// <summary>
    /// Debug reset: deletes every saved value and loads the scene named main; with no saved values,
    /// Awake there takes the first-launch path.
    /// </summary>
    public void DInitSave()
    {
        PlayerPrefs.DeleteAll();
        SceneManager.LoadScene("main");
    }
}
