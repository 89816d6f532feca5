// A run of the game as the example starts it: a fresh engine, a save file of its own, StartScene,
// then typed commands.
using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class Play : IDisposable
    {
        static readonly string PrefsFile = Path.Combine(Path.GetTempPath(), $"prefs-{Environment.ProcessId}.json");
        readonly TextWriter console = Console.Out;
        public readonly StringWriter Out = new StringWriter();

        public Play(bool keepSaves = false)
        {
            Console.SetOut(Out);
            Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", PrefsFile);
            if (!keepSaves) File.Delete(PrefsFile);
            PlayerPrefs.Reload();
            Engine.Reset();
            UnityEngine.Random.InitState(1);
            Host.Boot();
        }

        public Play Do(params string[] commands)
        {
            foreach (var c in commands) Host.Execute(c, Out);
            return this;
        }

        public GameSession Session => GameSession.Instance;
        public string Scene => Engine.ActiveSceneName;
        public string Screen => ScreenDump.Describe();

        /// <summary>The named object's component, as the scene built it.</summary>
        public T Get<T>(string name) where T : Component
            => Find<T>(name) ?? throw new InvalidOperationException($"no {typeof(T).Name} on {name} in {Scene}");

        /// <summary>The named object's component, or null when the scene has none.</summary>
        public T Find<T>(string name) where T : Component
        {
            foreach (var go in Engine.Hierarchy())
                if (go.name == name && go.GetComponent<T>() != null) return go.GetComponent<T>();
            return null;
        }

        public string Text(string name) => Get<TMPro.TMP_Text>(name).text;

        /// <summary>Stops the engine, as quitting the program would; the save file stays.</summary>
        public void Dispose()
        {
            int exceptions = Engine.ExceptionCount;
            Engine.Reset();
            Console.SetOut(console);
            Assert.True(exceptions == 0, $"{exceptions} exception(s) in the scripts:\n{Out}");
        }
    }
}
