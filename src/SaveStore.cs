/*
 * Finds, reads, validates and replaces a folder of save files laid out as a fixed five-level tree.
 * Read walks the tree through Scan, checks it with Inspect and serializes it in Capture into one
 * byte package that ends in a SHA-256 digest. Decode reverses that through Unpack. Apply unpacks
 * an incoming package, takes a named mutex and calls Install. Install writes a staging copy, moves
 * the current folder into a backup and moves the copy into place, re-capturing folders along the
 * way so that a change made meanwhile aborts the swap with an InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SaveLink
{
    public static class SaveStore
    {
        private const string Title = "7952987A";
        private const string BackupPrefix = "SaveLink-backup-";
        /// <summary>
        /// Upper bound on a serialized package, header and trailing digest included; Capture starts
        /// its byte budget from it and Unpack rejects anything larger.
        /// </summary>
        private const int MaxBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Most files one package may hold; Scan and Unpack both enforce it.
        /// </summary>
        private const int MaxFiles = 2048;
        /// <summary>
        /// Longest allowed record key in characters; keys are ASCII by the Segments patterns, so
        /// this also bounds the UTF-8 bytes written after the UInt16 length prefix.
        /// </summary>
        private const int MaxName = 220;
        private const string Invalid =
            "מבנה השמירה פגום או שאינו נתמך. לא ניתן לסנכרן אותה.";
        private const string Changed =
            "השמירות במחשב השתנו. יש לרענן ולבחור מחדש.";
        private const string TooLarge =
            "חבילת השמירות גדולה מדי. הגודל המרבי הוא 16 מגה־בייט.";
        private const string Unsafe =
            "נתיב השמירות אינו תקין או שהוא מכיל קישור.";

        /// <summary>
        /// Strict UTF-8 without a byte-order mark: the second argument makes decoding throw on
        /// invalid bytes instead of substituting characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SLVODA01");
        /// <summary>
        /// One pattern per tree level: indexes 0 to 3 match directory names and index 4 matches the
        /// file name, so every key has exactly five slash-separated segments. The third level is
        /// the form ContainerName produces, the fourth is v followed by a decimal version, and the
        /// fifth is manifest, blobs or a chunk number without leading zeros.
        /// </summary>
        private static readonly Regex[] Segments = new Regex[]
        {
            new Regex(@"\A[0-9a-fA-F]{16}\z"),
            new Regex(@"\A00000000-0000-0000-0000-00007952987[aA]\z"),
            new Regex(@"\A[A-Za-z0-9_%-]{1,100}~[0-9a-fA-F]{16}\z"),
            new Regex(@"\Av[1-9][0-9]{0,19}\z"),
            new Regex(@"\A(?:manifest|blobs|0|[1-9][0-9]{0,3})\z")
        };

        /// <summary>
        /// One save file: its slash-joined path relative to the saves folder, its contents and its
        /// last write time in UTC.
        /// </summary>
        private sealed class Record
        {
            public string Key;
            public byte[] Data;
            public DateTime Time;
        }

        /// <summary>
        /// Turns a failed check into an InvalidDataException carrying the given message, Invalid by
        /// default.
        /// </summary>
        private static void Require(bool ok, string error = Invalid)
        {
            if (!ok) throw new InvalidDataException(error);
        }

        /// <summary>
        /// Builds the default data folder under roaming application data and lets paths.dataDir in
        /// the launcher's JSON config override it. It then returns that folder's Title\saves
        /// subfolder after Location checks it, with backup folders refused here.
        /// </summary>
        public static string Detect()
        {
            string appData = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            string data = Path.Combine(Path.Combine(appData, "app.skuza.vodka"), "data");
            string config = Path.Combine(
                Path.Combine(appData, "app.skuza.vodka"), "launcher-config.json");
            if (File.Exists(config))
            {
                try
                {
                    // Any failure, from unreadable JSON to a non-object paths entry or a
                    // non-string dataDir that makes a cast throw, is rethrown as IOException; a
                    // null or blank dataDir keeps the default.
                    var settings = new JavaScriptSerializer().Deserialize
                        <Dictionary<string, object>>(File.ReadAllText(config));
                    object paths, value;
                    if (settings.TryGetValue("paths", out paths)
                        && ((Dictionary<string, object>)paths).TryGetValue("dataDir", out value)
                        && value != null
                        && !String.IsNullOrWhiteSpace((string)value)) data = (string)value;
                }
                catch (Exception ex)
                {
                    throw new IOException(
                        "לא ניתן לקרוא את מיקום השמירות מהגדרות VODKA.", ex);
                }
            }
            return Location(Path.Combine(Path.Combine(data, Title), "saves"), false);
        }

        /// <summary>
        /// Accepts only an absolute drive-letter path whose last folder is saves and whose parent
        /// is named Title. With allowBackup, a backup folder may sit between them, as Install lays
        /// it out. Example: D:/x/7952987A/saves passes and is returned as D:\x\7952987A\saves.
        /// </summary>
        private static string Location(string path, bool allowBackup)
        {
            Require(!String.IsNullOrWhiteSpace(path)
                && Regex.IsMatch(path, @"\A[A-Za-z]:[\\/]"), Unsafe);
            path = path.Replace('/', '\\').TrimEnd('\\');
            string rest = path.Substring(3);
            // Segments that are empty, end in a dot or a space, or contain a colon are refused
            // before GetFullPath normalizes the path, so the folder checked below is the folder
            // named.
            foreach (string part in rest.Split('\\'))
                Require(part.Length > 0 && !part.EndsWith(".")
                    && !part.EndsWith(" ") && !part.Contains(":"), Unsafe);
            string full = Path.GetFullPath(path);
            DirectoryInfo current = new DirectoryInfo(full).Parent;
            Require(current != null && String.Equals(Path.GetFileName(full),
                "saves", StringComparison.OrdinalIgnoreCase), Unsafe);
            // A backup layout is Title\SaveLink-backup-...\saves, so one extra level is skipped
            // before the Title check.
            if (allowBackup && current.Name.StartsWith(BackupPrefix, StringComparison.Ordinal))
                current = current.Parent;
            Require(current != null && String.Equals(
                current.Name, Title, StringComparison.OrdinalIgnoreCase), Unsafe);
            return full;
        }

        /// <summary>
        /// Returns false when the path or any ancestor is missing and true when all exist. An
        /// existing ancestor that is a file or a reparse point, such as a junction or symlink,
        /// throws instead. The recursion checks from the drive root downward.
        /// </summary>
        private static bool DirectoryPresent(string path)
        {
            DirectoryInfo parent = Directory.GetParent(path);
            if (parent != null && !DirectoryPresent(parent.FullName)) return false;
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            Require((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                == FileAttributes.Directory, Unsafe);
            return true;
        }

        /// <summary>
        /// Reads a whole regular file, refusing more than available bytes. FileShare.Read keeps
        /// other writers out while the file is open, and a short read or a length change throws
        /// Changed.
        /// </summary>
        private static byte[] GetBytes(string path, int available)
        {
            Require((File.GetAttributes(path) & (FileAttributes.Directory
                | FileAttributes.ReparsePoint)) == 0, Unsafe);
            using (var input = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(input))
            {
                Require(input.Length <= available, TooLarge);
                int length = (int)input.Length;
                byte[] data = reader.ReadBytes(length);
                Require(data.Length == length && input.Length == length, Changed);
                return data;
            }
        }

        /// <summary>
        /// Walks the tree depth-first, adding one Record per file. depth is the level of the
        /// entries being listed and prefix is the key so far. budget is the package space still
        /// free, and entries counts every directory entry seen, capped at 10240 across the whole
        /// walk.
        /// </summary>
        private static void Scan(string path, string prefix, int depth,
            List<Record> files, ref int budget, ref int entries)
        {
            foreach (FileSystemInfo item in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                Require(++entries <= 10240, TooLarge);
                Require((item.Attributes & FileAttributes.ReparsePoint) == 0, Unsafe);
                bool isDirectory = (item.Attributes &
                    FileAttributes.Directory) != 0;
                // These are the only names allowed to break the Segments patterns; such folders
                // and their contents are left out of the snapshot.
                if (isDirectory && depth == 3 && item.Name.EndsWith(".new",
                    StringComparison.Ordinal)) continue;
                if (isDirectory && depth == 2 && item.Name.EndsWith(".gone",
                    StringComparison.Ordinal)) continue;
                // Directories must sit at levels 0 to 3 and files only at level 4, each matching
                // its level's pattern.
                Require(isDirectory == depth < 4 && Segments[depth].IsMatch(item.Name), Invalid);
                string key = prefix + item.Name;
                if (isDirectory)
                {
                    Scan(item.FullName, key + "/", depth + 1,
                        files, ref budget, ref entries);
                    continue;
                }
                Require(files.Count < MaxFiles && key.Length <= MaxName, TooLarge);
                // The write time is taken before reading and checked again after, so a file
                // rewritten mid-read throws Changed instead of pairing new bytes with an old time.
                DateTime expected = item.LastWriteTimeUtc;
                // Each record costs its data plus its key plus 14 bytes in Capture's format: a
                // 2-byte key length, 8-byte ticks and a 4-byte data length.
                byte[] data = GetBytes(item.FullName, budget - key.Length - 14);
                Require(File.GetLastWriteTimeUtc(item.FullName) == expected, Changed);
                budget -= data.Length + key.Length + 14;
                files.Add(new Record { Key = key, Time = expected, Data = data });
            }
        }

        /// <summary>
        /// Maps a save name to its third-level folder name. Each UTF-8 byte that is an ASCII
        /// letter, digit, hyphen or underscore is kept, and any other becomes % plus two hex
        /// digits. The text is cut to 100 characters, and ~ plus a 16-digit hex hash of all bytes
        /// is appended. The hash covers the full name, so names that share a 100-character prefix
        /// still differ.
        /// </summary>
        private static string ContainerName(string name)
        {
            ulong hash = 14695981039346656037;
            var text = new StringBuilder();
            foreach (byte value in Utf8.GetBytes(name))
            {
                hash = (hash ^ value) * 1099511628211UL;
                if (text.Length >= 100) continue;
                char c = (char)value;
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')
                    || (c >= 'a' && c <= 'z') || c == '-' || c == '_')
                    text.Append(c);
                else text.Append('%').Append(value.ToString("X2"));
            }
            // An escape started at length 98 or 99 reaches 101 or 102 characters, so the text is
            // trimmed back to 100.
            if (text.Length > 100) text.Length = 100;
            return text + "~" + hash.ToString("x16");
        }

        /// <summary>
        /// Checks one version folder's files against its manifest and returns the save name when
        /// the folder is a usable slot. The manifest is a run of Int32-length-prefixed UTF-8
        /// strings. The first string is the save name, whose ContainerName must equal the folder
        /// name, and the count beyond two is the chunk count. Example: five strings give three
        /// chunks, so the folder must hold manifest, 0, 1 and 2, plus blobs holding the Int32 3 if
        /// blobs is present.
        /// </summary>
        private static string ValidateVersion(string container,
            Dictionary<string, Record> parts)
        {
            Record manifest;
            Require(parts.TryGetValue("manifest", out manifest)
                && manifest.Data.Length <= 65536, Invalid);
            var keys = new List<string>();
            using (var memory = new MemoryStream(manifest.Data, false))
            using (var reader = new BinaryReader(memory))
                while (memory.Position < memory.Length)
                {
                    // At most 2050 strings are read, which is MaxFiles chunks plus the two fixed
                    // entries, and each length is checked against the bytes left before it is
                    // read.
                    Require(memory.Length - memory.Position >= 4
                        && keys.Count < MaxFiles + 2, Invalid);
                    int length = reader.ReadInt32();
                    Require(length >= 0 && length <= memory.Length - memory.Position, Invalid);
                    keys.Add(Utf8.GetString(reader.ReadBytes(length)));
                }
            Require(keys.Count >= 2 && String.Equals(container,
                ContainerName(keys[0]), StringComparison.OrdinalIgnoreCase), Invalid);
            int chunks = keys.Count - 2;
            Record blobs;
            bool encrypted = parts.TryGetValue("blobs", out blobs);
            if (encrypted) Require(blobs.Data.Length == 4
                && BitConverter.ToInt32(blobs.Data, 0) == chunks, Invalid);
            Require(parts.Count == chunks + (encrypted ? 2 : 1), Invalid);
            for (int index = 0; index < chunks; index++)
                Require(parts.ContainsKey(index.ToString(CultureInfo.InvariantCulture)), Invalid);
            // A valid folder whose save name is not SARC followed by four digits is accepted but
            // returns null, so Inspect does not count it as a slot.
            if (!Regex.IsMatch(keys[0], @"\ASARC[0-9]{4}\z")) return null;
            Require(chunks > 0 && parts["0"].Data.Length > 0, Invalid);
            return keys[0];
        }

        /// <summary>
        /// Validates every record's key, groups records by version folder and builds the Snapshot:
        /// file count, total data size, number of usable slots, the newest slot and a content Id.
        /// Returns null when no slot qualifies; Capture passes that on as no saves and Unpack
        /// rejects it.
        /// </summary>
        private static Snapshot Inspect(List<Record> records)
        {
            var containers = new Dictionary<string,
                Dictionary<string, Record>>(StringComparer.OrdinalIgnoreCase);
            var versions = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
            var output = new Snapshot { Files = records.Count };
            foreach (Record item in records)
            {
                string[] parts = item.Key.Split('/');
                Require(parts.Length == Segments.Length, Invalid);
                for (int index = 0; index < parts.Length; index++)
                    Require(Segments[index].IsMatch(parts[index]), Invalid);
                ulong version;
                // Versions are compared numerically, so v12 beats v9 even though it sorts lower as
                // text. Twenty digits can exceed ulong, and that parse failure is rejected as
                // Invalid.
                Require(ulong.TryParse(parts[3].Substring(1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out version), Invalid);
                string savePath = String.Join("/", parts, 0, 3);
                string versionPath = savePath + "/" + parts[3];
                ulong previous;
                // Tracks the highest version per save folder, so only the latest version folder of
                // each save can become a slot below.
                if (!versions.TryGetValue(savePath, out previous) || version > previous)
                    versions[savePath] = version;
                Dictionary<string, Record> members;
                if (!containers.TryGetValue(versionPath, out members))
                    containers.Add(versionPath, members = new Dictionary<string, Record>());
                // Version folders whose paths differ only in letter case fall into one group, so a
                // file name repeated across them is rejected too.
                Require(!members.ContainsKey(parts[4]), Invalid);
                members.Add(parts[4], item);
                output.Size += item.Data.Length;
            }
            foreach (var pair in containers)
            {
                string[] parts = pair.Key.Split('/');
                // Every version folder is validated, but only one that is the latest version of
                // its save and returns a SARC name counts toward Slots.
                string name = ValidateVersion(parts[2], pair.Value);
                string expected = "v" + versions[String.Join("/", parts, 0, 3)]
                    .ToString(CultureInfo.InvariantCulture);
                if (name == null || parts[3] != expected) continue;
                output.Slots++;
                // The slot time is the manifest's write time. The newest wins, and an exact tie
                // goes to the ordinally larger save name, so the choice does not depend on
                // dictionary order.
                DateTime time = pair.Value["manifest"].Time;
                if (output.Slots == 1 || time > output.TimeUtc
                    || (time == output.TimeUtc
                        && String.CompareOrdinal(name, output.Slot) > 0))
                {
                    output.Slot = name;
                    output.TimeUtc = time;
                }
            }
            if (output.Slots == 0) return null;
            // The Id hashes each record's key, a NUL separator, its length from BitConverter and
            // its data, in ordinal key order. Write times are left out, so two snapshots with
            // equal contents share an Id even when their times differ.
            using (SHA256 hash = SHA256.Create())
            {
                foreach (Record item in records.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    byte[] key = Utf8.GetBytes(item.Key + "\0");
                    byte[] size = BitConverter.GetBytes(item.Data.Length);
                    hash.TransformBlock(key, 0, key.Length, null, 0);
                    hash.TransformBlock(size, 0, size.Length, null, 0);
                    hash.TransformBlock(item.Data, 0, item.Data.Length, null, 0);
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                output.Id = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
            return output;
        }

        /// <summary>
        /// Returns null when the folder is absent or has no usable slot. Otherwise it serializes
        /// the magic bytes and an Int32 record count. Then, per record in ordinal key order, it
        /// writes a UInt16 key length, the key bytes, Int64 UTC ticks, an Int32 data length and the
        /// data. Last comes a SHA-256 digest of everything before it.
        /// </summary>
        private static Snapshot Capture(string root)
        {
            if (!DirectoryPresent(root)) return null;
            var records = new List<Record>();
            // 44 bytes are reserved for the magic, the count and the digest, leaving 16,777,172
            // bytes for records.
            int budget = MaxBytes - Magic.Length - 4 - 32;
            int entries = 0;
            Scan(root, "", 0, records, ref budget, ref entries);
            Snapshot output = Inspect(records);
            if (output == null) return null;
            // MaxBytes minus the remaining budget is exactly the package length, so the stream
            // never has to grow.
            using (var memory = new MemoryStream(MaxBytes - budget))
            using (var writer = new BinaryWriter(memory))
            using (SHA256 hash = SHA256.Create())
            {
                writer.Write(Magic);
                writer.Write(records.Count);
                foreach (Record item in records.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    byte[] key = Utf8.GetBytes(item.Key);
                    writer.Write((UInt16)key.Length);
                    writer.Write(key);
                    writer.Write(item.Time.Ticks);
                    writer.Write(item.Data.Length);
                    writer.Write(item.Data);
                }
                writer.Write(hash.ComputeHash(memory.GetBuffer(), 0, (int)memory.Length));
                output.Bytes = memory.ToArray();
            }
            return output;
        }

        /// <summary>
        /// Also accepts a backup saves folder, so a preserved copy can be read back.
        /// </summary>
        public static Snapshot Read(string path)
        {
            return Capture(Location(path, true));
        }

        /// <summary>
        /// Parses a package built by Capture. The trailing digest must match, every length is
        /// checked against the bytes left before it is read, and the stream must end exactly at the
        /// digest. The input is cloned first, so later changes to the caller's array cannot alter
        /// what was verified.
        /// </summary>
        private static Snapshot Unpack(byte[] bytes, out List<Record> records)
        {
            Require(bytes != null && bytes.Length >= Magic.Length + 4 + 32, Invalid);
            Require(bytes.Length <= MaxBytes, TooLarge);
            byte[] data = (byte[])bytes.Clone();
            int payload = data.Length - 32;
            using (SHA256 digest = SHA256.Create())
                Require(digest.ComputeHash(data, 0, payload).SequenceEqual(
                    data.Skip(payload)), "בדיקת שלמות השמירה נכשלה. יש לסנכרן שוב.");
            records = new List<Record>();
            using (var memory = new MemoryStream(data, 0, payload, false))
            using (var reader = new BinaryReader(memory))
            {
                Require(reader.ReadBytes(Magic.Length).SequenceEqual(Magic), Invalid);
                int count = reader.ReadInt32();
                Require(count > 0 && count <= MaxFiles, Invalid);
                for (int index = 0; index < count; index++)
                {
                    // The 14 fixed header bytes must remain; once the key length is read, the key
                    // and the 12 bytes of ticks and data length must still fit.
                    Require(payload - memory.Position >= 14, Invalid);
                    int keyLength = reader.ReadUInt16();
                    Require(keyLength > 0 && keyLength <= MaxName
                        && keyLength <= payload - memory.Position - 12, Invalid);
                    string key = Utf8.GetString(reader.ReadBytes(keyLength));
                    long ticks = reader.ReadInt64();
                    // Ticks must lie between the Windows file-time epoch and DateTime.MaxValue, so
                    // the DateTime built below cannot throw.
                    Require(ticks >= DateTime.FromFileTimeUtc(0).Ticks && ticks <= DateTime.MaxValue.Ticks, Invalid);
                    int length = reader.ReadInt32();
                    Require(length >= 0 && length <= payload - memory.Position, Invalid);
                    records.Add(new Record {
                        Key = key, Time = new DateTime(ticks, DateTimeKind.Utc),
                        Data = reader.ReadBytes(length)
                    });
                }
                Require(memory.Position == payload, Invalid);
            }
            // Inspect recomputes the Id from the parsed content, and a package with no usable slot
            // is rejected.
            Snapshot output = Inspect(records);
            Require(output != null, Invalid);
            output.Bytes = data;
            return output;
        }

        /// <summary>
        /// Public entry that discards the parsed records.
        /// </summary>
        public static Snapshot Decode(byte[] bytes)
        {
            List<Record> records;
            return Unpack(bytes, out records);
        }

        /// <summary>
        /// Throws while any process with the game's name runs; the Process objects are disposed
        /// because only their count is used.
        /// </summary>
        private static void CheckClosed()
        {
            Process[] instances = Process.GetProcessesByName("vodka");
            foreach (Process process in instances) process.Dispose();
            Require(instances.Length == 0, "יש לסגור את המשחק לפני החלפת השמירות.");
        }

        /// <summary>
        /// Re-captures path and compares its Id with expected. An absent folder or one with no slot
        /// has a null Id, so a null expected means no usable saves may be there.
        /// </summary>
        private static void CheckCurrent(string path, string expected)
        {
            Snapshot value = Capture(path);
            Require((value == null ? null : value.Id) == expected, Changed);
        }

        /// <summary>
        /// Replaces the saves at path with incoming and returns the backup path, or null when
        /// nothing was backed up or nothing changed. expectedId is the Id the caller last saw
        /// locally; any difference at install time aborts.
        /// </summary>
        public static string Apply(string path, Snapshot incoming, string expectedId)
        {
            string root = Location(path, false);
            CheckClosed();
            Require(incoming != null, Invalid);
            List<Record> records;
            Snapshot decoded = Unpack(incoming.Bytes, out records);
            // The Id carried by incoming must match the one recomputed from its bytes.
            Require(decoded.Id == incoming.Id, Invalid);
            // A named mutex in the session namespace lets only one Apply run at a time, and
            // WaitOne(0) fails at once instead of waiting. AbandonedMutexException means the
            // previous holder ended without releasing it and this thread now owns the mutex, so
            // work continues.
            using (var gate = new Mutex(false, @"Local\SaveLink-7952987A-Apply"))
            {
                try { Require(gate.WaitOne(0), "מתבצע סנכרון נוסף. יש להמתין לסיומו."); }
                catch (AbandonedMutexException) { }
                try { return Install(root, decoded, records, expectedId); }
                finally { gate.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Builds the new tree in a hidden staging folder beside root and verifies it, then swaps:
        /// root moves into a fresh backup folder as backup\saves, and staging moves to root. If the
        /// second move fails, the original is moved back.
        /// </summary>
        private static string Install(string root, Snapshot fresh, List<Record> records, string expectedId)
        {
            CheckCurrent(root, expectedId);
            // Equal Ids mean the contents already match, so nothing is written and no backup is
            // made.
            if (fresh.Id == expectedId) return null;
            string parent = Path.GetDirectoryName(root);
            Directory.CreateDirectory(parent);
            Require(DirectoryPresent(parent), Unsafe);
            // Both names share one random 12-hex-digit suffix taken from a new GUID.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 12);
            string staged = Path.Combine(parent, ".SaveLink-" + suffix);
            string backup = Path.Combine(parent,
                BackupPrefix + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + suffix);
            string preserved = null;
            Require(!DirectoryPresent(staged) && !DirectoryPresent(backup), Unsafe);
            Directory.CreateDirectory(staged);
            try
            {
                foreach (Record record in records)
                {
                    string target = Path.Combine(staged, record.Key.Replace('/', '\\'));
                    string directory = Path.GetDirectoryName(target);
                    Directory.CreateDirectory(directory);
                    Require(DirectoryPresent(directory), Unsafe);
                    // CreateNew fails rather than overwrite, and Inspect has already rejected
                    // duplicate keys. Flush(true) pushes the data to disk before the swap.
                    using (var stream = new FileStream(target, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        stream.Write(record.Data, 0, record.Data.Length);
                        stream.Flush(true);
                    }
                    // Write times must round-trip exactly, because Inspect picks the slot by
                    // manifest time and Sync compares TimeUtc; a file system with coarser
                    // timestamps fails here.
                    File.SetLastWriteTimeUtc(target, record.Time);
                    Require(File.GetLastWriteTimeUtc(target) == record.Time,
                        "הכונן אינו שומר את זמני הקבצים במדויק.");
                }
                // Final checks before the swap: the staged copy must have the incoming Id, root
                // must still hold expectedId, and the game must still be closed.
                CheckCurrent(staged, fresh.Id);
                CheckCurrent(root, expectedId);
                CheckClosed();
                // An absent root is not backed up, and null is returned.
                if (DirectoryPresent(root))
                {
                    Directory.CreateDirectory(backup);
                    Require(DirectoryPresent(backup), Unsafe);
                    // backup\saves is the layout Location accepts with allowBackup, so Read can
                    // open the preserved copy.
                    preserved = Path.Combine(backup, "saves");
                    Directory.Move(root, preserved);
                }
                try
                {
                    // The moved copy is checked again, so a change that slipped in just before the
                    // move is still caught and rolled back.
                    if (preserved != null) CheckCurrent(preserved, expectedId);
                    CheckClosed();
                    Directory.Move(staged, root);
                }
                catch
                {
                    if (preserved != null)
                    {
                        // Restoring puts the original back at root; if that fails too, the message
                        // names where the saves now are.
                        try { Directory.Move(preserved, root); }
                        catch (Exception restore)
                        {
                            throw new IOException(
                                "לא ניתן להחזיר את התיקייה למקומה. השמירות המקוריות נמצאות ב־"
                                + preserved, restore);
                        }
                    }
                    throw;
                }
                return preserved;
            }
            finally
            {
                try
                {
                    // Only the exact staging folder built above is deleted, and cleanup errors are
                    // ignored so they cannot replace the result or the original exception.
                    if (DirectoryPresent(staged) && Path.GetFullPath(staged)
                        == Path.Combine(parent, ".SaveLink-" + suffix))
                        Directory.Delete(staged, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
