// Runs PlayerVoice as the script host does, each test in a game folder of its own with its own INI
// and clips. Every folder's clip is one steady level, so the level that the stand-in audio device
// got (WAVEOUT_FILE) tells which folder played, and at what volume; 0 is silence.
using GTA;
using NAudio.Wave;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public class PlayerVoiceTests
{
    /// <summary>
    /// Each clip folder gets its own steady level, so a frame's level names the folder that played;
    /// the expected value is that level times the section's AudioVolume, e.g. Reloading at 0.5
    /// gives 0.3.
    /// </summary>
    const float Combat = 0.1f, Aim = 0.2f, Bumped = 0.3f, CarCrash = 0.4f, Carjacking = 0.5f, Reloading = 0.6f;
    /// <summary>
    /// The {0} slot takes Player 2's model name, and Player 2 sets only a reload folder and a
    /// volume of 0.25, so its volume alone tells which section a test got.
    /// </summary>
    const string Ini = "[Player 1]\nModelName=player_zero\nCombatAudioFolder=combat\nAimAudioFolder=aim\n" +
        "BumpedAudioFolder=bumped\nCarCrashAudioFolder=crash\nCarjackingAudioFolder=jack\n" +
        "WeaponReloadingAudioFolder=reload\nAudioVolume=0.5\n[Player 2]\nModelName={0}\n" +
        "WeaponReloadingAudioFolder=reload\nAudioVolume=0.25\n";

    /// <summary>
    /// Lets a test change which window is in front, so it can check what plays in that state.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr window);

    Ped player;
    PlayerVoice script;
    StringWriter subtitles = new StringWriter();

    /// <summary>
    /// Each call sets up a fresh temp folder as the current directory, so the relative INI and clip
    /// paths resolve there and no state carries over from a previous call.
    /// </summary>
    void Start(string model = "player_zero", string player2 = "player_one", bool withIni = true)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
        Environment.SetEnvironmentVariable("WAVEOUT_FILE", Path.Combine(folder, "device.raw"));
        if (withIni)
            File.WriteAllText("scripts\\PlayerVoice.ini", string.Format(Ini, player2));
        // The reload clip sits one level below its configured folder, so the reload tests pass
        // only if clips in a subfolder are found.
        string[] clipFolders = { "combat", "aim", "bumped", "crash", "jack", "reload/sub" };
        float[] levels = { Combat, Aim, Bumped, CarCrash, Carjacking, Reloading };
        for (int i = 0; i < clipFolders.Length; i++)
        {
            Directory.CreateDirectory(clipFolders[i]);
            using (var writer = new WaveFileWriter(clipFolders[i] + "/clip.wav", new WaveFormat(8000, 16, 1)))
            {
                // 800 samples at 8000 Hz make a 0.1 s clip at one constant level.
                for (int sample = 0; sample < 800; sample++)
                    writer.WriteSample(levels[i]);
            }
        }
        player = new Ped { Model = new Model(model), IsPlayer = true };
        // Game and World are static, so each call replaces the player and clears the world's peds
        // and vehicles.
        Game.Player = new Player { Character = player };
        World.Peds.Clear();
        World.Peds.Add(player);
        World.Vehicles.Clear();
        Console.SetOut(subtitles);
        // Created last, once the INI, clips and player are all in place.
        script = new PlayerVoice();
    }

    Ped Npc()
    {
        var npc = new Ped { Model = new Model("a_m_y_hipster_01") };
        World.Peds.Add(npc);
        return npc;
    }

    // One frame, and the level of what the audio device got in it.
    float Tick()
    {
        script.RaiseTick();
        string device = Environment.GetEnvironmentVariable("WAVEOUT_FILE");
        // No device file means nothing played this frame, which counts as level 0.
        if (!File.Exists(device))
            return 0;
        byte[] samples = File.ReadAllBytes(device);
        // Deleting the file ensures the next frame measures only its own playback.
        File.Delete(device);
        float level = 0;
        // Reads the device bytes as 4-byte floats and keeps the peak; rounding to two places makes
        // a product like 0.6f × 0.5f compare equal to the expected value.
        for (int i = 0; i < samples.Length; i += 4)
            level = Math.Max(level, BitConverter.ToSingle(samples, i));
        return (float)Math.Round(level, 2);
    }

    [Fact]
    public void VoiceFollowsTheModelThatTheIniNames()
    {
        Start("player_one");
        player.IsReloading = true;
        Assert.Equal(Reloading * 0.25f, Tick());

        // When both sections name the same model, the test expects Player 2's volume of 0.25.
        Start("player_zero", player2: "player_zero");
        player.IsReloading = true;
        Assert.Equal(Reloading * 0.25f, Tick());

        Start("a_m_y_hipster_01");
        player.IsReloading = true;
        Assert.Equal(0, Tick());

        // Without an INI, nothing plays and the test expects a not-found subtitle.
        Start(withIni: false);
        player.IsReloading = true;
        Assert.Equal(0, Tick());
        Assert.Contains("PlayerVoice.ini not found!", subtitles.ToString());
    }

    [Fact]
    public void CombatLineWhenShootingAtTheLivingOrFightingTheDamaged()
    {
        Start();
        player.IsShooting = true;
        // A dead target gives no line, while a live NPC in the world does.
        Game.Player.TargetedEntity = new Ped { IsAlive = false };
        Assert.Equal(0, Tick());
        Game.Player.TargetedEntity = Npc();
        Assert.Equal(Combat * 0.5f, Tick());

        Start();
        player.IsShooting = true;
        Game.Player.TargetedEntity = new Vehicle { PassengerCount = 1 };
        Assert.Equal(Combat * 0.5f, Tick());

        Start();
        player.IsInMeleeCombat = true;
        var npc = Npc();
        Assert.Equal(0, Tick());
        // In melee, the line comes only once an NPC has been damaged by the player.
        npc.DamagedBy.Add(player);
        Assert.Equal(Combat * 0.5f, Tick());
    }

    [Fact]
    public void AimLineAfterTwoSecondsBelowWantedLevelThree()
    {
        Start();
        Game.Player.TargetedEntity = Npc();
        player.IsAiming = true;
        Game.Player.WantedLevel = 3;
        Tick();
        // Waits just past the two seconds of aiming; wanted level 3 still keeps the line silent.
        Thread.Sleep(2100);
        Assert.Equal(0, Tick());

        Game.Player.WantedLevel = 2;
        Tick();
        // At wanted level 2, aiming that has just started is still silent, and it plays only once
        // two seconds have passed.
        Assert.Equal(0, Tick());
        Thread.Sleep(2100);
        Assert.Equal(Aim * 0.5f, Tick());
    }

    [Fact]
    public void BumpLineForAnNpcOnFootOutsideMelee()
    {
        Start();
        var npc = Npc();
        player.Touching.Add(npc);
        // The bump line is expected only for an NPC on foot while the player is not in melee.
        npc.CurrentVehicle = new Vehicle();
        Assert.Equal(0, Tick());
        npc.CurrentVehicle = null;
        player.IsInMeleeCombat = true;
        Assert.Equal(0, Tick());
        player.IsInMeleeCombat = false;
        Assert.Equal(Bumped * 0.5f, Tick());
    }

    [Fact]
    public void CarCrashLineWhenTheCarHitsAnNpcOrAnOccupiedCar()
    {
        Start();
        var car = player.CurrentVehicle = new Vehicle();
        Npc().Touching.Add(car);
        Assert.Equal(0, Tick());
        // Touching alone gives no crash line; the car must also report a collision.
        car.HasCollided = true;
        Assert.Equal(CarCrash * 0.5f, Tick());

        Start();
        car = player.CurrentVehicle = new Vehicle { HasCollided = true };
        var other = new Vehicle();
        other.Touching.Add(car);
        World.Vehicles.Add(other);
        Assert.Equal(0, Tick());
        // An empty car that was hit gives no line, but once it has a driver the crash line plays.
        other.Driver = Npc();
        Assert.Equal(CarCrash * 0.5f, Tick());
    }

    [Fact]
    public void ReloadLine()
    {
        Start();
        player.IsReloading = true;
        Assert.Equal(Reloading * 0.5f, Tick());
    }

    [Fact]
    public void CarjackLine()
    {
        Start();
        player.IsJacking = true;
        Assert.Equal(Carjacking * 0.5f, Tick());
    }

    [Fact]
    public void PlaybackMovesTheFaceAndAnUnreadableClipLeavesNoCooldown()
    {
        Start();
        // An unreadable clip shows an error subtitle, plays no face animation and, as the next
        // frame shows, starts no cooldown.
        File.WriteAllText("jack/clip.wav", "not audio");
        player.IsJacking = true;
        Assert.Equal(0, Tick());
        Assert.Contains("Error playing audio: ", subtitles.ToString());
        Assert.Empty(player.Faces);

        player.IsReloading = true;
        Assert.Equal(Reloading * 0.5f, Tick());
        Assert.Equal(new[] { "mp_facial/mic_chatter", "facials@gen_male@variations@normal/mood_normal_1" }, player.Faces);
    }

    [Fact]
    public void NothingPlaysWhileAnotherWindowIsInFront()
    {
        Start();
        player.IsReloading = true;
        SetForegroundWindow((IntPtr)1);
        try
        {
            Assert.Equal(0, Tick());
        }
        finally
        {
            SetForegroundWindow(IntPtr.Zero);
        }
        // The frame blocked by the other window did not use up the held reload, so it plays once
        // the focus returns.
        Assert.Equal(Reloading * 0.5f, Tick());
    }

    [Fact]
    public void EdgeTriggersAndTheBumpWindowOutlastTheSharedCooldown()
    {
        Start();
        Ped first = Npc(), second = Npc();
        player.IsReloading = true;
        // Reload plays at once, and the jack started a frame later is held off by the cooldown.
        Assert.Equal(Reloading * 0.5f, Tick());
        player.IsJacking = true;
        Assert.Equal(0, Tick());
        Thread.Sleep(2000);
        player.Touching.Add(first);
        Assert.Equal(0, Tick());
        Thread.Sleep(3500);
        // At 5.5 s the cooldown is over, yet neither the held jack nor the earlier bump plays; a
        // touch from a new NPC does.
        Assert.Equal(0, Tick());
        player.Touching.Add(second);
        Assert.Equal(Bumped * 0.5f, Tick());
    }
}
