using System;
using System.IO;
using System.Text;
using SaveLink.Stubs;
using Xunit;

namespace SaveLink.Tests
{
    public class VaultTests
    {
        public VaultTests() { Sandbox.Use(); }

        [Fact]
        public void PairingCodeRoundTripsAndRefusesATypo()
        {
            Vault key = Vault.Create();
            string code = key.Code;
            // Parse accepts the code lowercased with spaces in place of dashes and gives back the
            // same canonical code.
            Assert.Equal(code, Vault.Parse(code.ToLowerInvariant().Replace("-", " ")).Code);
            // One character is changed, to 8 if it was 7 and to 7 otherwise, and Parse must reject
            // it as a typo.
            char wrong = code[3] == '7' ? '8' : '7';
            Assert.Throws<FormatException>(() => Vault.Parse(code.Substring(0, 3) + wrong + code.Substring(4)));
        }

        [Fact]
        public void FirstComputerPairsAndKeepsItsKey()
        {
            Vault key = Vault.Create();
            // A new pairing with nothing uploaded counts as current for a null revision.
            Assert.True(key.IsCurrent(null));
            key.Save();
            Assert.Equal(key.Code, Vault.Load().Code);
        }

        [Fact]
        public void DamagedPairFileIsAnErrorNotANewPairing()
        {
            Vault.Create().Save();
            string file = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "SaveLink", "pair.dat");
            // Three bytes overwrite the saved pair file, and Load must report this as an
            // IOException instead of starting a new pairing.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            var error = Assert.Throws<IOException>(() => Vault.Load());
            Assert.Equal("לא ניתן לפתוח את קוד החיבור השמור במחשב הזה. יש להתחבר מחדש.", error.Message);
        }

        [Fact]
        public void UploadThenDownloadGivesTheSameSave()
        {
            Vault key = Vault.Create();
            byte[] save = Encoding.UTF8.GetBytes("snapshot");
            // The first Put passes null as the expected revision and returns the new one.
            string revision = key.Put(save, null);
            Remote remote = key.Fetch();
            Assert.Equal(save, remote.Bytes);
            Assert.Equal(Environment.MachineName, remote.Machine);
            Assert.Equal(revision, remote.Revision);
            Assert.True(key.IsCurrent(revision));
            // Putting again with the current revision succeeds but makes that revision stale, so
            // IsCurrent turns false and a further Put with it is refused.
            key.Put(save, revision);
            Assert.False(key.IsCurrent(revision));
            Assert.Throws<RevisionChangedException>(() => key.Put(save, revision));
        }

        [Fact]
        public void AlteredCloudCopyFailsTheIntegrityCheck()
        {
            Vault key = Vault.Create();
            key.Put(Encoding.UTF8.GetBytes("snapshot"), null);
            lock (SyncServer.Store)
                foreach (var copy in SyncServer.Store.Values) copy.Bytes[30] ^= 1;
            var error = Assert.Throws<InvalidDataException>(() => key.Fetch());
            Assert.Equal("לא ניתן לאמת את השמירה מהענן. יש לבדוק את קוד החיבור ולרענן.", error.Message);
        }
    }
}
