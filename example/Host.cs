// The example's host loop: it does what Unity's player and a player's hands would, turning typed
// commands into button clicks, key presses and frames.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Turns one typed line at a time into an action on whatever scene is loaded, then advances the
    /// engine by the frames that action needs, so the next command sees its results.
    /// </summary>
    public static class Host
    {
        /// <summary>Registers every scene, loads StartScene and runs its first frame.</summary>
        public static void Boot()
        {
            // Registration comes before the load, since the load asks for StartScene by the name
            // registered here.
            Scenes.RegisterAll();
            Engine.LoadSceneNow(Scenes.Start);
            Engine.RunFrames(1);
        }

        /// <summary>Runs one command; false when it was quit.</summary>
        public static bool Execute(string line, TextWriter output)
        {
            // Runs of spaces collapse: "  click   NewGame " gives click and NewGame; only the
            // first two words are read, plus a third for slide.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            string arg = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "click": Click(arg, output); Settle(); break;
                case "key":
                    // Enum.TryParse is case-sensitive here: "Space" parses, while "space" is
                    // reported as no key.
                    if (Enum.TryParse(arg, out KeyCode key)) { Input.Press(key); Settle(); }
                    else output.WriteLine($"no key {arg}");
                    break;
                case "slide":
                    var slider = Find<Slider>(arg);
                    // The invariant culture makes "0.5" mean one half whatever the machine's
                    // locale; a slider named without a value word is reported as missing too.
                    if (slider != null && words.Length > 2) slider.value = float.Parse(words[2], CultureInfo.InvariantCulture);
                    else output.WriteLine($"no slider {arg}");
                    Engine.RunFrames(1);
                    break;
                // An empty or non-numeric argument makes float.Parse throw, and the exception
                // leaves Execute and Main.
                case "wait": Engine.RunSeconds(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "show": output.Write(ScreenDump.Describe()); break;
                case "quit": return false;
                default: output.WriteLine($"unknown command {words[0]}"); break;
            }
            return true;
        }

        /// <summary>The frames a press needs: down and up, then any scene it asked for, started.</summary>
        static void Settle()
        {
            int loaded = Engine.ScenesLoaded;
            Engine.RunFrames(2);
            // At most ten more frames while a scene load is pending; the loop stops as soon as an
            // asynchronous load is pending.
            for (int i = 0; i < 10 && Engine.SceneLoadPending && !Engine.AsyncLoadPending; i++) Engine.RunFrames(1);
            // If a scene finished loading during these frames, one more frame lets it start.
            if (Engine.ScenesLoaded != loaded) Engine.RunFrames(1);
        }

        static void Click(string name, TextWriter output)
        {
            var button = Find<Button>(name);
            if (button == null) { output.WriteLine($"no button {name}"); return; }
            // Only an active, enabled, interactable Button is clicked, and onClick is invoked
            // directly, without any pointer events.
            if (!button.IsInteractable()) { output.WriteLine($"button {name} is not interactable"); return; }
            button.onClick.Invoke();
        }

        /// <summary>
        /// Returns the first match in Hierarchy order; a same-named object that is inactive, or
        /// whose component is disabled, is skipped, so a later duplicate can still be found.
        /// </summary>
        static T Find<T>(string name) where T : Behaviour
        {
            foreach (var go in Engine.Hierarchy())
            {
                if (go.name != name || !go.activeInHierarchy) continue;
                var c = go.GetComponent<T>();
                if (c != null && c.enabled) return c;
            }
            return null;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            Host.Boot();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Each line is echoed with "> " before it runs, so the output reads as a
                // transcript.
                Console.WriteLine("> " + line);
                if (!Host.Execute(line, Console.Out)) break;
            }
        }
    }
}
