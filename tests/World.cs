using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One start of the game through the example's host, in a fresh game root, with everything the
    /// plug-ins log captured. The engine stand-in is one world per process, so tests run in turn.
    /// </summary>
    sealed class World : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "world-" + Guid.NewGuid().ToString("N"));
        public readonly Game Game;
        public static string Plugins { get { return AppContext.BaseDirectory; } }

        /// <summary>A .cfg text may be written before the start, as a user edits one.</summary>
        public World(string configName = null, string configText = null)
        {
            Console.SetOut(output);
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            if (configName != null) File.WriteAllText(Path.Combine(Root, "BepInEx", "config", configName), configText);
            Game = Game.Start(Root);
        }

        public string Log { get { return output.ToString(); } }
        public int Count(string text) { return Log.Split('\n').Count(line => line.Contains(text)); }
        public string Report { get { return File.ReadAllText(Path.Combine(Root, "BepInEx", "Pinozen-diagnosi.txt")); } }
        public string Config(string name) { return File.ReadAllText(Path.Combine(Root, "BepInEx", "config", name)); }

        public Headman Headman()
        {
            return Example.Headman.From(Game.Prefab(() => Example.Headman.Build(), h => h.Root));
        }

        public void Run(float seconds, Action<float> gameSide = null) { Game.Run(seconds, gameSide); }

        public void Dispose()
        {
            Game.Dispose();
            Console.SetOut(console);
            Directory.Delete(Root, true);
        }

        /// <summary>Puts other bytes in place of a plug-in file beside the DLLs until disposed; null removes it.</summary>
        public static IDisposable Swap(string file, byte[] bytes)
        {
            string path = Path.Combine(Plugins, file), saved = path + ".saved";
            File.Move(path, saved);
            if (bytes != null) File.WriteAllBytes(path, bytes);
            return new Undo(() => { File.Delete(path); File.Move(saved, path); });
        }

        sealed class Undo : IDisposable
        {
            readonly Action action;
            public Undo(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }

        /// <summary>A valid 16 x 16 PNG, too small for an atlas.</summary>
        public static byte[] SmallPng { get { return File.ReadAllBytes(Path.Combine(Plugins, "data", "atlas16.png")); } }
    }
}
