/*
 * Shared test setup. Tests run one at a time, and any collection whose name contains Fusion runs
 * last. Each Host test gets a fresh temporary working folder, starts the game there with
 * LabFusion, the pallet and a level as asked, then quits and deletes the folder on Dispose. Log,
 * Notes and Logged read what the mod logged and notified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bonelab;
using BoneLib.Notifications;
using MelonLoader;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("NukeStrike.Tests.FusionLast", "NukeStrike.Tests")]

namespace NukeStrike.Tests
{
    // LabFusion stays loaded once a test installed it: the singleplayer tests run first.
    public class FusionLast : ITestCollectionOrderer
    {
        /// <summary>
        /// OrderBy on a bool puts false first and keeps the original order within each group.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.Contains("Fusion")).ToList();
    }

    // BONELAB started with the mod in a fresh working folder (its own UserData), quit after the test.
    public abstract class Host : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "nukestrike-" + Guid.NewGuid().ToString("N"));

        protected Host(bool fusion = false, bool pallet = false, bool level = true)
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            Game.Start(fusion, pallet);
            if (level) Game.LoadLevel();
        }

        public virtual void Dispose()
        {
            Game.Quit();
            // Steps out of the folder before deleting it, because the current directory is inside
            // it.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Dir, true);
        }

        protected static IEnumerable<string> Log => MelonLogger.Lines;
        protected static IEnumerable<string> Notes => Notifier.Sent.Select(n => n.Message);
        protected static bool Logged(string part) => MelonLogger.Lines.Any(l => l.Contains(part));
    }
}
