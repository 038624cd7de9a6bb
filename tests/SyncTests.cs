using System;
using System.IO;
using Xunit;

namespace SaveLink.Tests
{
    public class SyncTests
    {
        public SyncTests() { Sandbox.Use(); }

        // Another computer, with its own folder and state file, uploads a save.
        static void Upload(Vault key, string content, DateTime time)
        {
            var other = new Sync(Sandbox.Slot(Sandbox.Saves(), content, time),
                Path.GetTempFileName(), key.Fetch, key.Put, key.IsCurrent);
            other.Start(other.Compare(), ActionKind.Upload, manual: true);
        }

        [Fact]
        public void CompareFollowsBothSides()
        {
            Vault key = Vault.Create();
            string saves = Sandbox.Saves();
            var sync = new Sync(saves, key);
            // Nothing local and nothing in the cloud gives Empty.
            Assert.Equal(ActionKind.Empty, sync.Compare().Plan);
            Sandbox.Slot(saves, "mine", Sandbox.Noon);
            // Only a local save gives Upload.
            Assert.Equal(ActionKind.Upload, sync.Compare().Plan);
            Upload(key, "theirs", Sandbox.Noon.AddHours(1));
            // A cloud copy an hour newer than the local noon save gives Download.
            Assert.Equal(ActionKind.Download, sync.Compare().Plan);
            Upload(key, "same time", Sandbox.Noon);
            // Different content at the same time is a Tie.
            Assert.Equal(ActionKind.Tie, sync.Compare().Plan);
            Upload(key, "mine", Sandbox.Noon.AddHours(-1));
            // The same content as the local save still gives Match even though its files are
            // stamped an hour earlier.
            Assert.Equal(ActionKind.Match, sync.Compare().Plan);
        }

        [Fact]
        public void CompareFlagsBothSidesChangedSinceTheLastSync()
        {
            Vault key = Vault.Create();
            string saves = Sandbox.Slot(Sandbox.Saves(), "first", Sandbox.Noon);
            var sync = new Sync(saves, key);
            // This upload becomes the last sync that the later comparisons measure against.
            sync.Start(sync.Compare(), ActionKind.Upload);
            Sandbox.Slot(saves, "local", Sandbox.Noon.AddHours(1));
            // Only the local side changed since that sync, so the two sides have not diverged.
            Assert.False(sync.Compare().Diverged);
            Upload(key, "cloud", Sandbox.Noon.AddHours(2));
            // Now the cloud changed too, so both sides moved since the last sync.
            Assert.True(sync.Compare().Diverged);
        }

        [Fact]
        public void StartUploadsTheLocalSave()
        {
            Vault key = Vault.Create();
            string saves = Sandbox.Slot(Sandbox.Saves(), "mine", Sandbox.Noon);
            var sync = new Sync(saves, key);
            Comparison after = sync.Start(sync.Compare(), ActionKind.Upload);
            // The local snapshot and the decoded cloud bytes have the same Id, so the upload sent
            // this slot.
            Assert.Equal(SaveStore.Read(saves).Id, SaveStore.Decode(key.Fetch().Bytes).Id);
            // Start returns a fresh comparison, which now shows both sides as equal.
            Assert.Equal(ActionKind.Match, after.Plan);
        }

        [Fact]
        public void StartDownloadsTheCloudSaveAndKeepsABackup()
        {
            Vault key = Vault.Create();
            Upload(key, "theirs", Sandbox.Noon.AddHours(1));
            string saves = Sandbox.Slot(Sandbox.Saves(), "mine", Sandbox.Noon);
            var sync = new Sync(saves, key);
            sync.Start(sync.Compare(), ActionKind.Download);
            Assert.Equal(SaveStore.Decode(key.Fetch().Bytes).Id, SaveStore.Read(saves).Id);
            // The backup lies inside a folder whose name starts with SaveLink-backup-, and it
            // keeps the replaced local chunk.
            Assert.StartsWith("SaveLink-backup-", Path.GetFileName(Path.GetDirectoryName(sync.Backup)));
            Assert.Equal("mine", File.ReadAllText(Directory.GetFiles(sync.Backup, "0", SearchOption.AllDirectories)[0]));
        }

        [Fact]
        public void ManualChoiceOverridesThePlan()
        {
            Vault key = Vault.Create();
            Upload(key, "theirs", Sandbox.Noon);
            string saves = Sandbox.Slot(Sandbox.Saves(), "mine", Sandbox.Noon.AddHours(1));
            var sync = new Sync(saves, key);
            Comparison shown = sync.Compare();
            // The local save is newer, so the plan is Upload, and asking for Download without
            // manual throws.
            Assert.Throws<InvalidOperationException>(() => sync.Start(shown, ActionKind.Download));
            // With manual: true, the same shown comparison runs the other way.
            sync.Start(shown, ActionKind.Download, manual: true);
            Assert.Equal(shown.Cloud.Id, SaveStore.Read(saves).Id);
        }

        [Fact]
        public void StartRefusesACloudChangedSinceTheComparison()
        {
            Vault key = Vault.Create();
            string saves = Sandbox.Slot(Sandbox.Saves(), "mine", Sandbox.Noon.AddHours(1));
            var sync = new Sync(saves, key);
            Comparison shown = sync.Compare();
            // The cloud changes after the comparison was shown, so Start with that stale
            // comparison must throw RevisionChangedException.
            Upload(key, "theirs", Sandbox.Noon);
            Assert.Throws<RevisionChangedException>(() => sync.Start(shown, ActionKind.Upload));
        }

        [Fact]
        public void FinishUploadsOnlyANewerSave()
        {
            Vault key = Vault.Create();
            string saves = Sandbox.Slot(Sandbox.Saves(), "before", Sandbox.Noon);
            var sync = new Sync(saves, key);
            Comparison baseline = sync.Start(sync.Compare(), ActionKind.Upload);
            // Nothing changed since the baseline, so nothing is uploaded.
            Assert.False(sync.Finish(baseline));
            Sandbox.Slot(saves, "rewritten", Sandbox.Noon);
            // Different content with the same whole-second time makes Finish throw IOException.
            Assert.Throws<IOException>(() => sync.Finish(baseline));
            Sandbox.Slot(saves, "played", Sandbox.Noon.AddHours(1));
            // A later time makes the local save newer, so it is uploaded and Finish returns true.
            Assert.True(sync.Finish(baseline));
            Assert.Equal(SaveStore.Read(saves).Id, SaveStore.Decode(key.Fetch().Bytes).Id);
        }
    }
}
