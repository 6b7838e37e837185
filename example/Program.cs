// Does the script host's part outside the game: puts Michael and a passer-by into the stand-in
// world, creates PlayerVoice as the host does and raises its Tick every 100 ms. Michael reloads,
// then, once the 5 s cooldown is over, walks into the passer-by.
using GTA;
using NAudio.Wave;
using System;
using System.IO;

class Program
{
    static void Main()
    {
        // The output folder is the game's folder, and the shipped INI goes where the script reads it.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        File.Copy("PlayerVoice.ini", "scripts\\PlayerVoice.ini", true);
        foreach (string folder in new[] { "scripts/PlayerVoice/Michael/Reloading", "scripts/PlayerVoice/Michael/Bumped" })
        {
            // A silent placeholder, 0.2 s long, for the user's own clips.
            Directory.CreateDirectory(folder);
            using (var writer = new WaveFileWriter(folder + "/placeholder.wav", new WaveFormat(8000, 16, 1)))
            {
                writer.Write(new byte[3200], 0, 3200);
            }
        }

        var michael = new Ped { Model = new Model("player_zero"), IsPlayer = true };
        var passerBy = new Ped { Model = new Model("a_m_y_hipster_01") };
        Game.Player.Character = michael;
        World.Peds.AddRange(new[] { michael, passerBy });
        var script = new PlayerVoice();

        for (int frame = 1; frame <= 60; frame++)
        {
            michael.IsReloading = frame == 1;
            if (frame == 1)
                Console.WriteLine("frame 1: Michael reloads");
            if (frame == 60)
            {
                Console.WriteLine("frame 60: Michael walks into the passer-by");
                michael.Touching.Add(passerBy);
            }
            script.RaiseTick();
            foreach (string face in michael.Faces)
                Console.WriteLine("  face: " + face);
            michael.Faces.Clear();
            Script.Wait(100);
        }
    }
}
