// The plug-in as the loader starts it, shared by every test: it starts once per process. Harmony
// patches and the hosts' statics are process-wide, so tests run one at a time, and the shutdown
// test runs last.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeyondUniques.Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BeyondUniques.Tests.ShutdownLast", "BeyondUniques.Tests")]

namespace BeyondUniques.Tests
{
    public sealed class Started
    {
        static readonly Lazy<(BeyondUniquesPlugin Plugin, string Log)> World = new(Start);
        public BeyondUniquesPlugin Plugin => World.Value.Plugin;
        /// <summary>What the start printed.</summary>
        public string StartLog => World.Value.Log;
        public Player Player => Player.m_localPlayer;

        public Started() => _ = World.Value;

        static (BeyondUniquesPlugin, string) Start()
        {
            BeyondUniquesPlugin plugin = null;
            var log = Capture(() =>
            {
                plugin = Example.World.StartPlugins();
                Example.World.Load();
                Example.World.SpawnPlayer();
                Frame.Run();
            });
            return (plugin, log);
        }

        /// <summary>Runs the action and returns what it printed.</summary>
        public static string Capture(Action action)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }
    }

    [CollectionDefinition("Started")]
    public sealed class StartedCollection : ICollectionFixture<Started> { }

    [CollectionDefinition("Shutdown")]
    public sealed class ShutdownCollection : ICollectionFixture<Started> { }

    public sealed class ShutdownLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
            => collections.OrderBy(c => c.DisplayName == "Shutdown");
    }
}
