/*
 * Checks two SaveStore behaviours against the sandboxed user folders: Detect finding the save
 * folder through the launcher's JSON config, and Apply refusing local saves it did not expect
 * while leaving them untouched. The constructor calls Sandbox.Use so that Sandbox's static setup
 * runs before any test body.
 */
using System;
using System.IO;
using Xunit;

namespace SaveLink.Tests
{
    public class SaveStoreTests
    {
        public SaveStoreTests() { Sandbox.Use(); }

        /// <summary>
        /// Writes a minimal launcher config whose paths.dataDir is the given text, pasted in
        /// without JSON escaping, so only forward-slash paths are safe to pass.
        /// </summary>
        static void Config(string dataDir)
        {
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "app.skuza.vodka");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "launcher-config.json"),
                "{\"paths\":{\"dataDir\":\"" + dataDir + "\"}}");
        }

        [Fact]
        public void DetectTakesTheLauncherDataFolder()
        {
            string folder = Guid.NewGuid().ToString("N");
            Config("C:/" + folder + "/data");
            // A drive-letter path comes back with backslashes and the game's subfolders appended,
            // so C:/<folder>/data ends in <folder>\data\7952987A\saves.
            Assert.EndsWith(folder + "\\data\\7952987A\\saves", SaveStore.Detect());
            Config("/home/player/data");
            // A path with no drive letter is rejected.
            Assert.Throws<InvalidDataException>(() => SaveStore.Detect());
        }

        [Fact]
        public void ApplyRefusesUnexpectedLocalSaves()
        {
            Snapshot incoming = SaveStore.Read(Sandbox.Slot(Sandbox.Saves(), "theirs", Sandbox.Noon));
            string saves = Sandbox.Slot(Sandbox.Saves(), "mine", Sandbox.Noon);
            var error = Assert.Throws<InvalidDataException>(() => SaveStore.Apply(saves, incoming, null));
            Assert.Equal("השמירות במחשב השתנו. יש לרענן ולבחור מחדש.", error.Message);
            Assert.Equal("mine", File.ReadAllText(Directory.GetFiles(saves, "0", SearchOption.AllDirectories)[0]));
        }
    }
}
