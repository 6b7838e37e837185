// Stand-in for the game's .NET script host (the GTA, GTA.Native and GTA.UI namespaces), which only
// runs inside the game. It holds the members that PlayerVoice calls; the game's state is plain
// state that the host's part (the example or a test) sets, and RaiseTick is one frame.
using IniParser;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;

        public void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        // In the game this hands the frame back to the game; here the time just passes.
        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
        }
    }

    public class ScriptSettings
    {
        private IniData data;

        public static ScriptSettings Load(string path)
        {
            return new ScriptSettings { data = new FileIniDataParser().ReadFile(path) };
        }

        public T GetValue<T>(string section, string key, T defaultValue)
        {
            string value = data[section]?[key];
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class Game
    {
        public static Player Player { get; set; } = new Player();

        // The game's hash of a name: Jenkins one-at-a-time over the lower-cased name.
        public static int GenerateHash(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return (int)hash;
        }
    }

    public class Player
    {
        public Ped Character { get; set; }
        public int WantedLevel { get; set; }
        public Entity TargetedEntity { get; set; }
    }

    public abstract class Entity
    {
        public bool IsAlive { get; set; } = true;
        // What the game's "has this entity collided with anything" native answers.
        public bool HasCollided { get; set; }
        public List<Entity> Touching { get; } = new List<Entity>();
        public List<Entity> DamagedBy { get; } = new List<Entity>();

        public bool IsTouching(Entity entity)
        {
            return Touching.Contains(entity) || entity.Touching.Contains(this);
        }

        public bool HasBeenDamagedBy(Entity entity)
        {
            return DamagedBy.Contains(entity);
        }
    }

    public class Ped : Entity
    {
        public Model Model { get; set; }
        public bool IsPlayer { get; set; }
        public bool IsShooting { get; set; }
        public bool IsAiming { get; set; }
        public bool IsInMeleeCombat { get; set; }
        public bool IsReloading { get; set; }
        public bool IsJacking { get; set; }
        public Vehicle CurrentVehicle { get; set; }
        // Every facial animation played on the ped, as "dictionary/animation".
        public List<string> Faces { get; } = new List<string>();

        public bool IsInVehicle()
        {
            return CurrentVehicle != null;
        }
    }

    public class Vehicle : Entity
    {
        public int PassengerCount { get; set; }
        public Ped Driver { get; set; }
        public bool IsDriveable { get; set; } = true;
    }

    public struct Model
    {
        public Model(string name)
        {
            Hash = Game.GenerateHash(name);
        }

        public int Hash { get; }
    }

    public static class World
    {
        public static List<Ped> Peds { get; } = new List<Ped>();
        public static List<Vehicle> Vehicles { get; } = new List<Vehicle>();

        public static Ped[] GetAllPeds()
        {
            return Peds.ToArray();
        }

        public static Vehicle[] GetAllVehicles()
        {
            return Vehicles.ToArray();
        }
    }
}

namespace GTA.Native
{
    public enum Hash : ulong
    {
        PLAY_FACIAL_ANIM = 0xE1E65CA8AC9C00ED,
        HAS_ENTITY_COLLIDED_WITH_ANYTHING = 0x8BAD02F0368D9E14,
    }

    public static class Function
    {
        public static void Call(Hash hash, params object[] arguments)
        {
            Call<object>(hash, arguments);
        }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            switch (hash)
            {
                case Hash.PLAY_FACIAL_ANIM:
                    ((Ped)arguments[0]).Faces.Add(arguments[2] + "/" + arguments[1]);
                    return default(T);
                case Hash.HAS_ENTITY_COLLIDED_WITH_ANYTHING:
                    return (T)(object)((Entity)arguments[0]).HasCollided;
            }
            throw new NotSupportedException("The stand-in has no native " + hash);
        }
    }
}

namespace GTA.UI
{
    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration)
        {
            Console.WriteLine("Subtitle: " + message);
        }
    }
}
