// Each test starts the plug-in the way the host does, through the example host, in a world of its
// own with a fresh config folder, and reads back what the input lines printed.
using System;
using System.IO;
using ChestSnapping.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestSnapping.Tests
{
    public abstract class PluginTest : IDisposable
    {
        protected readonly Host Host = new Host(Path.Combine(Path.GetTempPath(), "chestsnapping-test-" + Guid.NewGuid().ToString("N")));

        protected string Run(params string[] lines) => Host.RunAll(lines);

        public void Dispose() => Host.Dispose();
    }
}
