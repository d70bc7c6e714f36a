// Starts the plug-in as BepInEx starts it inside the game, then reads console lines from standard
// input: each line goes to the game's console and one frame runs. A line ending in a Tab shows the
// tab options of the command typed. At the end of input the plug-in is destroyed.
using System;
using UnityEngine;

namespace BeyondUniques.Example
{
    static class Program
    {
        static void Main()
        {
            var plugin = World.StartPlugins();
            World.Load();
            World.SpawnPlayer();
            Frame.Run();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.EndsWith('\t')) ShowTabOptions(line.TrimEnd('\t'));
                else if (line.Trim().Length > 0) World.Console.TryRunCommand(line);
                Frame.Run();
            }
            UnityEngine.Object.Destroy(plugin);
        }

        static void ShowTabOptions(string typed)
        {
            var word = typed.Trim().Split(' ')[0].ToLowerInvariant();
            if (!Terminal.commands.TryGetValue(word, out var command)) return;
            System.Console.WriteLine(string.Join(" ", command.GetTabOptions() ?? new System.Collections.Generic.List<string>()));
        }
    }
}
