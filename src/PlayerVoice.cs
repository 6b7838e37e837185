/*
 * Gives the player character spoken lines from audio files on disk when certain in-game events
 * happen, for character models listed in an ini file. The constructor loads per-model settings
 * keyed by model hash and hooks OnTick. On each tick, while the game window has focus and the
 * current character's model has settings, several detectors run: shooting, melee, aiming, bumping,
 * crashing, reloading and carjacking. Each can request a random clip through
 * PlayRandomAudioFromFolder. All requests share one 5-second cooldown in lastAudioPlayed, measured
 * from when the last clip finished. Playback replaces the previous NAudio output, starts a facial
 * animation and waits inside the tick until the clip ends.
 */
using GTA;
using GTA.Native;
using GTA.UI;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

public class PlayerVoice : Script
{
    /// <summary>
    /// Kept as fields so the next playback can stop and dispose them before creating new ones.
    /// </summary>
    private WaveOutEvent outputDevice;
    private AudioFileReader audioFileReader;
    private Dictionary<int, PlayerVoiceConfig> playerVoiceConfigs = new Dictionary<int, PlayerVoiceConfig>();
    private Random rng = new Random();
    /// <summary>
    /// MinValue lets the first request pass the cooldown check.
    /// </summary>
    private DateTime lastAudioPlayed = DateTime.MinValue;
    /// <summary>
    /// Holds per-NPC bump times; CheckForBump prunes entries older than 5 seconds.
    /// </summary>
    private Dictionary<Ped, DateTime> lastBumpedTime = new Dictionary<Ped, DateTime>();
    /// <summary>
    /// This and isCarjacking are edge flags, so each action plays once when it starts rather than
    /// on every tick it lasts.
    /// </summary>
    private bool isReloading = false;
    /// <summary>
    /// MinValue means no aim is currently being timed.
    /// </summary>
    private DateTime aimingStartTime = DateTime.MinValue;
    private bool isCarjacking = false;

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    public PlayerVoice()
    {
        LoadConfiguration();
        Tick += OnTick;
    }

    private void LoadConfiguration()
    {
        // A relative path, so it resolves against the process working directory.
        string configFilePath = "scripts\\PlayerVoice.ini";
        if (!File.Exists(configFilePath))
        {
            // With no file, no configs are loaded, so OnTick never finds a matching model and
            // stays silent.
            Screen.ShowSubtitle("PlayerVoice.ini not found!", 5000);
            return;
        }

        var settings = ScriptSettings.Load(configFilePath);
        string[] sections = new string[] { "Player 1", "Player 2" };

        foreach (var section in sections)
        {
            // A section with a missing or empty ModelName is skipped entirely.
            string modelName = settings.GetValue<string>(section, "ModelName", "");
            if (!string.IsNullOrEmpty(modelName))
            {
                var config = new PlayerVoiceConfig
                {
                    ModelHash = Game.GenerateHash(modelName),
                    CombatAudioFolder = settings.GetValue<string>(section, "CombatAudioFolder", ""),
                    AimAudioFolder = settings.GetValue<string>(section, "AimAudioFolder", ""),
                    BumpedAudioFolder = settings.GetValue<string>(section, "BumpedAudioFolder", ""),
                    CarCrashAudioFolder = settings.GetValue<string>(section, "CarCrashAudioFolder", ""),
                    CarjackingAudioFolder = settings.GetValue<string>(section, "CarjackingAudioFolder", ""),
                    WeaponReloadingAudioFolder = settings.GetValue<string>(section, "WeaponReloadingAudioFolder", ""),
                    AudioVolume = settings.GetValue<float>(section, "AudioVolume", 1.0f),
                };

                // If both sections name the same model, the second one overwrites the first.
                playerVoiceConfigs[config.ModelHash] = config;
            }
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Nothing is detected or played while another window has focus.
        if (!IsGameFocused())
            return;

        Ped playerPed = Game.Player.Character;

        if (playerVoiceConfigs.ContainsKey(playerPed.Model.Hash))
        {
            var config = playerVoiceConfigs[playerPed.Model.Hash];

            // Because of the else-if chain, the melee and vehicle checks run only on ticks when
            // the player is not shooting.
            if (playerPed.IsShooting)
            {
                if (IsPlayerShootingAtTarget(playerPed))
                {
                    PlayRandomAudioFromFolder(config.CombatAudioFolder, config);
                }
            }
            else if (IsPlayerPerformingMeleeOnNPC(playerPed))
            {
                PlayRandomAudioFromFolder(config.CombatAudioFolder, config);
            }
            else if (IsPlayerShootingAtOccupiedVehicle(playerPed))
            {
                PlayRandomAudioFromFolder(config.CombatAudioFolder, config);
            }

            // Aiming must last 2 seconds below wanted level 3. For example, aim starts at 10.0 s;
            // at 12.0 s, if a living ped is targeted, a clip is requested and the timer resets, so
            // the next line needs another 2 seconds. The reset happens even if the cooldown
            // blocked the clip.
            if (playerPed.IsAiming && Game.Player.WantedLevel < 3)
            {
                if (aimingStartTime == DateTime.MinValue)
                {
                    aimingStartTime = DateTime.Now;
                }
                else if ((DateTime.Now - aimingStartTime).TotalSeconds >= 2)
                {
                    var target = Game.Player.TargetedEntity as Ped;
                    if (target != null && target.IsAlive)
                    {
                        PlayRandomAudioFromFolder(config.AimAudioFolder, config);
                        aimingStartTime = DateTime.MinValue;
                    }
                }
            }
            else
            {
                aimingStartTime = DateTime.MinValue;
            }

            // Skipped during melee, so contact while fighting is not treated as a bump.
            if (!playerPed.IsInMeleeCombat)
            {
                CheckForBump(config);
            }

            if (IsCarCrashNear())
            {
                PlayRandomAudioFromFolder(config.CarCrashAudioFolder, config);
            }

            // These run every tick to keep their edge flags current. If a clip already played
            // earlier in this tick, playback blocked until it ended, so their requests fall inside
            // the cooldown.
            CheckForWeaponReloading(config);
            CheckForCarjacking(config);
        }
    }

    private bool IsPlayerShootingAtTarget(Ped player)
    {
        Ped target = Game.Player.TargetedEntity as Ped;
        if (target != null && target.IsAlive)
        {
            return true;
        }
        else if (IsPlayerShootingAtOccupiedVehicle(player))
        {
            return true;
        }
        return false;
    }

    private bool IsPlayerShootingAtOccupiedVehicle(Ped player)
    {
        Vehicle targetVehicle = Game.Player.TargetedEntity as Vehicle;
        if (targetVehicle != null)
        {
            if (player.IsShooting)
            {
                // A vehicle counts as occupied if it has passengers or a driver who is not a
                // player.
                if (targetVehicle.PassengerCount > 0 || (targetVehicle.Driver != null && !targetVehicle.Driver.IsPlayer))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void CheckForBump(PlayerVoiceConfig config)
    {
        // An NPC whose 5-second window is over is forgotten, so only recent bumps are kept.
        foreach (Ped npc in new List<Ped>(lastBumpedTime.Keys))
        {
            if ((DateTime.Now - lastBumpedTime[npc]).TotalSeconds >= 5)
            {
                lastBumpedTime.Remove(npc);
            }
        }

        // Several peds touched in one tick each produce a request; the first one plays, and the
        // cooldown stops the rest. Each of them still gets a timestamp.
        foreach (Ped npc in World.GetAllPeds())
        {
            // Peds in vehicles are excluded here; contact with them is handled by the crash check.
            if (npc.IsAlive && npc != Game.Player.Character && !npc.IsPlayer && !npc.IsInVehicle())
            {
                if (HasPlayerBumpedIntoNPC(npc))
                {
                    PlayRandomAudioFromFolder(config.BumpedAudioFolder, config);
                }
            }
        }
    }

    private bool HasPlayerBumpedIntoNPC(Ped npc)
    {
        if (Game.Player.Character.IsTouching(npc))
        {
            // Each NPC gets its own 5-second window, so staying in contact does not retrigger
            // every tick.
            if (lastBumpedTime.ContainsKey(npc) && (DateTime.Now - lastBumpedTime[npc]).TotalSeconds < 5)
            {
                return false;
            }
            // The time is recorded whether or not the cooldown lets the clip play.
            lastBumpedTime[npc] = DateTime.Now;
            return true;
        }

        return false;
    }

    private bool IsPlayerPerformingMeleeOnNPC(Ped player)
    {
        foreach (Ped npc in World.GetAllPeds())
        {
            if (npc.IsAlive && npc != player && !npc.IsPlayer)
            {
                // The check does not limit when the damage happened, only that the player is in
                // melee combat now.
                if (npc.HasBeenDamagedBy(player) && player.IsInMeleeCombat)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void CheckForWeaponReloading(PlayerVoiceConfig config)
    {
        Ped playerPed = Game.Player.Character;
        // Plays on the tick reloading starts; the flag stays set until a tick where the ped is not
        // reloading.
        if (playerPed.IsReloading && !isReloading)
        {
            isReloading = true;
            PlayRandomAudioFromFolder(config.WeaponReloadingAudioFolder, config);
        }

        if (!playerPed.IsReloading)
        {
            isReloading = false;
        }
    }

    private void CheckForCarjacking(PlayerVoiceConfig config)
    {
        Ped playerPed = Game.Player.Character;
        if (playerPed.IsJacking && !isCarjacking)
        {
            isCarjacking = true;
            PlayRandomAudioFromFolder(config.CarjackingAudioFolder, config);
        }

        if (!playerPed.IsJacking)
        {
            isCarjacking = false;
        }
    }

    private void PlayRandomAudioFromFolder(string folderPath, PlayerVoiceConfig config)
    {
        // lastAudioPlayed is set only after a clip finishes successfully, so the 5 seconds count
        // from the end of playback.
        if ((DateTime.Now - lastAudioPlayed).TotalSeconds < 5)
            return;

        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            return;

        // Files of any extension in all subfolders are candidates; one that AudioFileReader cannot
        // open ends in the catch block below.
        string[] audioFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
        if (audioFiles.Length == 0)
            return;

        // Uniform pick: with 4 files, Next(4) returns an index from 0 to 3.
        string selectedFile = audioFiles[rng.Next(audioFiles.Length)];
        PlayAudioWithLipSync(selectedFile, config);
    }

    private bool PlayAudioWithLipSync(string filePath, PlayerVoiceConfig config)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return false;

        try
        {
            // Stops and releases the previous clip before the fields are replaced.
            outputDevice?.Stop();
            outputDevice?.Dispose();
            audioFileReader?.Dispose();

            audioFileReader = new AudioFileReader(filePath)
            {
                Volume = config.AudioVolume
            };

            outputDevice = new WaveOutEvent();

            outputDevice.Init(audioFileReader);

            outputDevice.Play();

            PlaySpeechAnim(Game.Player.Character);

            // Polls every 100 ms. Script.Wait yields to the game, but this script's tick does not
            // resume until the clip ends, so no detectors run meanwhile.
            while (outputDevice.PlaybackState == PlaybackState.Playing)
            {
                Script.Wait(100);
            }

            // Returns the face to a neutral mood animation once the audio stops.
            StopSpeechAnim(Game.Player.Character);
        }
        catch (Exception ex)
        {
            // On failure the cooldown time is not updated, so the next event may try again at
            // once.
            Screen.ShowSubtitle("Error playing audio: " + ex.Message, 5000);
            return false;
        }

        lastAudioPlayed = DateTime.Now;

        return true;
    }

    private void PlaySpeechAnim(Ped ped)
    {
        Function.Call(Hash.PLAY_FACIAL_ANIM, ped, "mic_chatter", "mp_facial");
    }

    private void StopSpeechAnim(Ped ped)
    {
        Function.Call(Hash.PLAY_FACIAL_ANIM, ped, "mood_normal_1", "facials@gen_male@variations@normal");
    }

    private bool IsCarCrashNear()
    {
        // Crashes are detected only while the player is inside a vehicle.
        if (Game.Player.Character.IsInVehicle())
        {
            Vehicle playerVehicle = Game.Player.Character.CurrentVehicle;
            // The crash check runs only once the player's vehicle has collided with anything;
            // then it needs a touching living NPC or an occupied drivable vehicle.
            if (Function.Call<bool>(Hash.HAS_ENTITY_COLLIDED_WITH_ANYTHING, playerVehicle))
            {
                foreach (Ped npc in World.GetAllPeds())
                {
                    if (npc.IsAlive && !npc.IsPlayer && npc.IsTouching(playerVehicle))
                    {
                        return true;
                    }
                }

                foreach (Vehicle vehicle in World.GetAllVehicles())
                {
                    if (vehicle.IsDriveable && vehicle.IsTouching(playerVehicle))
                    {
                        // The other vehicle must also be drivable and occupied, using the same
                        // occupancy rule as the shooting check.
                        if (vehicle.PassengerCount > 0 || (vehicle.Driver != null && !vehicle.Driver.IsPlayer))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    private bool IsGameFocused()
    {
        // Compares the foreground window with the game's main window handle.
        return GetForegroundWindow() == Process.GetCurrentProcess().MainWindowHandle;
    }
}

/// <summary>
/// Settings for one character model. Folder keys missing from the ini become empty strings, which
/// makes PlayRandomAudioFromFolder return without playing. AudioVolume defaults to 1.0 and is
/// applied to AudioFileReader.Volume.
/// </summary>
public class PlayerVoiceConfig
{
    public int ModelHash { get; set; }
    public string CombatAudioFolder { get; set; }
    public string AimAudioFolder { get; set; }
    public string BumpedAudioFolder { get; set; }
    public string CarCrashAudioFolder { get; set; }
    public string CarjackingAudioFolder { get; set; }
    public string WeaponReloadingAudioFolder { get; set; }
    public float AudioVolume { get; set; }
}
