using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SaveLink.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaveLink.Tests
{
    // Points the user folders, the current directory (where drive-letter paths land under
    // MONO_IOMAP=all) and SAVELINK_ORIGIN at a temporary folder and a stand-in server started here.
    internal static class Sandbox
    {
        internal static readonly DateTime Noon = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        static Sandbox()
        {
            string root = Path.Combine(Path.GetTempPath(), "savelink-" + Guid.NewGuid().ToString("N"));
            foreach (string name in new[] { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
            {
                Directory.CreateDirectory(Path.Combine(root, name));
                Environment.SetEnvironmentVariable(name, Path.Combine(root, name));
            }
            Directory.SetCurrentDirectory(root);
            // The program only builds a Sync once a pairing is saved, which creates this folder.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "SaveLink"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            SyncServer.Start(port);
            Environment.SetEnvironmentVariable("SAVELINK_ORIGIN", "http://127.0.0.1:" + port + "/v1/");
        }

        internal static void Use() { }

        internal static string Saves()
        {
            return "C:/" + Guid.NewGuid().ToString("N") + "/7952987A/saves";
        }

        // Writes slot SARC0001 with one chunk, every file stamped with the given whole-second time.
        internal static string Slot(string saves, string content, DateTime time)
        {
            string dir = Path.Combine(saves, "0123456789abcdef", "00000000-0000-0000-0000-00007952987a",
                "SARC0001~" + Fnv("SARC0001"), "v1");
            Directory.CreateDirectory(dir);
            using (var manifest = new BinaryWriter(File.Create(Path.Combine(dir, "manifest"))))
                foreach (string entry in new[] { "SARC0001", "meta", "chunk" })
                {
                    manifest.Write(Encoding.UTF8.GetByteCount(entry));
                    manifest.Write(Encoding.UTF8.GetBytes(entry));
                }
            File.WriteAllText(Path.Combine(dir, "0"), content);
            foreach (string file in Directory.GetFiles(dir)) File.SetLastWriteTimeUtc(file, time);
            return saves;
        }

        static string Fnv(string text)
        {
            ulong hash = 14695981039346656037;
            foreach (byte b in Encoding.UTF8.GetBytes(text)) hash = (hash ^ b) * 1099511628211UL;
            return hash.ToString("x16");
        }
    }
}
