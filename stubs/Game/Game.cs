// Stand-in for the game: its menu and game scenes, the HUD, the round with the local player, and the
// boomboxes. Type and member names, and whether a member is a field or a property, are the ones the
// plug-in reads by reflection.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Game
{
    public const string MenuScene = "MainMenu";
    public const string GameScene = "GameScene";

    // The HUD's font asset: the game's own pixel font, with ASCII glyphs only.
    public static TMP_FontAsset HudFont { get; private set; }

    public static void Boot()
    {
        HudFont = TMP_FontAsset.CreateFontAsset(Font.CreateDynamicFontFromOSFont("HUD Pixel", 22));
        TMP_Settings.defaultFontAsset = HudFont;
        LoadScene(MenuScene);
    }

    // Any other name opens an empty scene.
    public static void LoadScene(string name)
    {
        SceneManager.LoadScene(name);
        if (name != GameScene)
        {
            return;
        }

        new GameObject("Systems", typeof(HUDManager));
        var round = new GameObject("StartOfRound", typeof(StartOfRound)).GetComponent<StartOfRound>();
        var player = new GameObject("Player", typeof(PlayerController)).GetComponent<PlayerController>();
        var camera = new GameObject("MainCamera", typeof(Camera));
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        round.localPlayerController = player;
        var spectate = new GameObject("SpectateUI", typeof(Canvas)).GetComponent<Canvas>();
        spectate.enabled = false;
        round.spectateUI = spectate;
    }

    public static BoomboxItem SpawnBoombox(Vector3 position)
    {
        var boombox = new GameObject("Boombox", typeof(AudioSource), typeof(BoomboxItem));
        boombox.transform.position = position;
        return boombox.GetComponent<BoomboxItem>();
    }

    // Dying opens the spectate view; reviving closes it.
    public static void SetPlayerDead(bool dead)
    {
        StartOfRound round = StartOfRound.Instance;
        round.localPlayerController.isPlayerDead = dead;
        round.spectateUI.enabled = dead;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public TextMeshProUGUI weightCounter;

    private void Awake()
    {
        Instance = this;
    }

    // Builds the HUD canvas and the weight counter drawn with the HUD font.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var canvas = new GameObject("HUDCanvas", typeof(RectTransform), typeof(Canvas));
        canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(Screen.width, Screen.height);
        var counter = new GameObject("WeightCounter", typeof(RectTransform), typeof(TextMeshProUGUI));
        counter.transform.SetParent(canvas.transform, false);
        weightCounter = counter.GetComponent<TextMeshProUGUI>();
        weightCounter.font = Game.HudFont;
        weightCounter.fontSize = 22f;
        weightCounter.text = "0 lb";
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerController localPlayerController { get; set; }

    public Behaviour spectateUI;

    private void Awake()
    {
        Instance = this;
    }
}

public class PlayerController : MonoBehaviour
{
    public bool isPlayerDead { get; set; }
}

public class Battery
{
    public float charge = 1f;
}

public class BoomboxItem : MonoBehaviour
{
    // A full battery plays this many seconds of music.
    private const float BatteryLifeSeconds = 350f;
    private const float LowCharge = 0.05f;

    public AudioSource boomboxAudio;
    public bool isPlayingMusic;
    public Battery insertedBattery = new Battery();
    // The clips the boombox can play: the game's own, unless a music mod replaces them.
    public AudioClip[] musicAudios;
    // The host's choice of clip, by name with or without its extension; without one a random clip plays.
    public string requestedClip;
    private readonly System.Random _musicRandomizer = new System.Random();

    private void Awake()
    {
        boomboxAudio = GetComponent<AudioSource>();
        musicAudios = new[] { Clip("BoomboxTrack1", 180), Clip("BoomboxTrack2", 150), Clip("BoomboxTrack3", 200) };
    }

    private static AudioClip Clip(string name, int seconds)
    {
        return AudioClip.Create(name, seconds * 44100, 2, 44100, false);
    }

    // A clip answers to its name with or without its extension, in any letter case.
    public static bool IsNamed(AudioClip clip, string name)
    {
        return string.Equals(clip.name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileNameWithoutExtension(clip.name), name, StringComparison.OrdinalIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMusic(bool startMusic, bool pitchDown = false)
    {
        if (startMusic)
        {
            AudioClip chosen = Array.Find(musicAudios, c => IsNamed(c, requestedClip));
            boomboxAudio.clip = chosen ?? musicAudios[_musicRandomizer.Next(musicAudios.Length)];
            boomboxAudio.Play();
        }
        else
        {
            // The game slides the pitch down when pitchDown is set; here the music simply stops.
            boomboxAudio.Stop();
        }
        // The pitch is back to normal only when the music starts or stops.
        boomboxAudio.pitch = 1f;
        isPlayingMusic = startMusic;
    }

    // Drains the battery while playing, lowers the pitch while the charge is low and stops when empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!isPlayingMusic)
        {
            return;
        }

        insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / BatteryLifeSeconds);
        if (insertedBattery.charge <= 0f)
        {
            StartMusic(false, true);
        }
        else if (insertedBattery.charge < LowCharge)
        {
            boomboxAudio.pitch = Mathf.Min(boomboxAudio.pitch, 0.5f + insertedBattery.charge / LowCharge * 0.5f);
        }
    }
}
