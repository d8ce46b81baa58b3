using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SulfurDamageNumbersMod.Example;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and Harmony patches per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SulfurDamageNumbersMod.Tests
{
    /// <summary>
    /// Each test runs in a working directory of its own, loads the plug-in with the example's scene
    /// after writing the settings it names into the loader's cfg file, and reads the log and the
    /// numbers on the screen.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly string _directory = Directory.CreateTempSubdirectory("damage-numbers-").FullName;
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        protected PluginTest()
        {
            Directory.SetCurrentDirectory(_directory);
            Console.SetOut(_log);
        }

        protected Scene S { get; private set; }
        protected string Log => _log.ToString();
        protected static string CfgPath => Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");

        /// <summary>Settings are "Section.Key = Value".</summary>
        protected Scene Load(params string[] settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllLines(CfgPath, settings.GroupBy(s => s.Substring(0, s.IndexOf('.')))
                .SelectMany(section => section.Select(s => s.Substring(s.IndexOf('.') + 1)).Prepend("[" + section.Key + "]")));
            return S = new Scene();
        }

        /// <summary>Runs frames, then returns what is on the screen.</summary>
        protected List<ShownNumber> Frame(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Engine.RunFrame();
            return S.Numbers();
        }

        protected Vector3 ScreenPointOf(string unit) =>
            Camera.main.WorldToScreenPoint(((PerfectRandom.Sulfur.Core.Units.Npc)S.Units[unit]).overhead.position);

        protected static void Near(float expected, float actual, float tolerance = 0.01f) =>
            Assert.InRange(actual, expected - tolerance, expected + tolerance);

        public void Dispose()
        {
            Engine.Reset();
            Console.SetOut(_previousOut);
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_directory, true);
        }
    }
}
