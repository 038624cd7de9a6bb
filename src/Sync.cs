/*
 * Decides and carries out transfers between the local save folder and the cloud copy. Compare
 * captures both sides into a Comparison whose Plan picks an action from Ids and slot times. Start
 * performs the chosen action, checking both sides before and after. Finish later uploads a newer
 * local save. A small state file holds the Id last synced, which Compare uses to flag when both
 * sides changed since.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SaveLink
{
    internal sealed class Comparison
    {
        internal Snapshot Local, Cloud;
        internal string Revision;
        internal string Machine;
        internal bool Diverged;

        /// <summary>
        /// Example: with both present and different Ids, a local slot newer than the cloud's gives
        /// Upload, while equal times give Tie, which needs a manual choice.
        /// </summary>
        internal ActionKind Plan
        {
            get
            {
                return Local == null ? (Cloud == null ? ActionKind.Empty : ActionKind.Download)
                    : Cloud == null ? ActionKind.Upload
                    : Local.Id == Cloud.Id ? ActionKind.Match
                    : Local.TimeUtc == Cloud.TimeUtc ? ActionKind.Tie
                    : Local.TimeUtc > Cloud.TimeUtc ? ActionKind.Upload : ActionKind.Download;
            }
        }
    }

    internal sealed class Sync
    {
        private readonly string path, state;
        private readonly Func<Remote> get;
        private readonly Func<byte[], string, string> put;
        private readonly Func<string, bool> current;
        internal string Backup;

        /// <summary>
        /// The state file sits under local application data, named from the first 12 characters of
        /// vault.TokenHash.
        /// </summary>
        internal Sync(string path, Vault vault)
            : this(path, Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "SaveLink",
                "last-" + vault.TokenHash.Substring(0, 12) + ".txt"),
                vault.Fetch, vault.Put, vault.IsCurrent) { }

        internal Sync(string path, string state, Func<Remote> get,
            Func<byte[], string, string> put, Func<string, bool> current)
        {
            this.path = path;
            this.state = state;
            this.get = get;
            this.put = put;
            this.current = current;
        }

        internal static string Id(Snapshot s) { return s == null ? null : s.Id; }

        private static void Closed()
        {
            Process[] instances = Process.GetProcessesByName("vodka");
            foreach (Process process in instances) process.Dispose();
            if (instances.Length != 0) throw new IOException(
                "המשחק פתוח כרגע. יש לסגור אותו ולרענן.");
        }

        /// <summary>
        /// Writes the Id to a temporary file and then replaces or moves it over the state file, so
        /// the old value is never overwritten in place.
        /// </summary>
        private void Record(Snapshot s)
        {
            if (s == null) return;
            string temp = state + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, s.Id);
            if (File.Exists(state)) File.Replace(temp, state, null);
            else File.Move(temp, state);
        }

        internal Comparison Compare()
        {
            Closed();
            Snapshot local = SaveStore.Read(path);
            Remote remote = get();
            var output = new Comparison { Local = local,
                Cloud = remote == null ? null : SaveStore.Decode(remote.Bytes),
                Machine = remote == null ? null : remote.Machine,
                Revision = remote == null ? null : remote.Revision };
            if (local != null && output.Cloud != null && local.Id != output.Cloud.Id
                && File.Exists(state))
            {
                string last = File.ReadAllText(state);
                // Diverged is set when the last synced Id matches neither side, meaning both
                // changed since. Example: last A, local B, cloud C.
                output.Diverged = last != local.Id && last != output.Cloud.Id;
            }
            return output;
        }

        internal void EnsureLocal(Snapshot previous)
        {
            Closed();
            Snapshot now = SaveStore.Read(path);
            // Ids ignore write times, so the slot time is compared as well.
            if (Id(now) != Id(previous) || (now != null && now.TimeUtc != previous.TimeUtc))
                throw new IOException("השמירה במחשב השתנתה. יש לרענן ולהשוות שוב.");
        }

        internal void EnsureCloud(string version)
        {
            if (!current(version)) throw new RevisionChangedException();
        }

        /// <summary>
        /// An automatic choice must equal Plan; a manual choice or a Tie needs the chosen side to
        /// exist and a Plan other than Match. Both sides are verified unchanged before acting and
        /// again after, then the applied Id is recorded. The returned Comparison has equal Local
        /// and Cloud, so its Plan is Match, or Empty without saves, and it serves as the baseline
        /// for Finish.
        /// </summary>
        internal Comparison Start(Comparison shown, ActionKind choice, bool manual = false)
        {
            bool possible = (choice == ActionKind.Upload && shown.Local != null)
                || (choice == ActionKind.Download && shown.Cloud != null && shown.Revision != null);
            if (manual || shown.Plan == ActionKind.Tie)
            {
                if (!possible || shown.Plan == ActionKind.Match)
                    throw new InvalidOperationException();
            }
            else if (shown.Plan != choice)
                throw new InvalidOperationException();
            EnsureLocal(shown.Local);
            EnsureCloud(shown.Revision);
            string revision = shown.Revision;
            Snapshot applied = shown.Local;
            Backup = null;
            if (choice == ActionKind.Download)
            {
                applied = shown.Cloud;
                Backup = SaveStore.Apply(path, applied, Id(shown.Local));
            }
            else if (choice == ActionKind.Upload)
            {
                Closed();
                // The upload names the revision it was based on, and put returns the new revision
                // that is checked below.
                revision = put(applied.Bytes, shown.Revision);
            }
            EnsureLocal(applied);
            if (choice == ActionKind.Download || choice == ActionKind.Upload)
                EnsureCloud(revision);
            Record(applied);
            return new Comparison { Local = applied, Cloud = applied, Revision = revision };
        }

        /// <summary>
        /// Uploads the local saves when they changed since baseline and carry a newer slot time,
        /// returning true; returns false when the Id is unchanged. A change that is not newer, or a
        /// save folder that is gone, throws without uploading.
        /// </summary>
        internal bool Finish(Comparison baseline)
        {
            Closed();
            Snapshot now = SaveStore.Read(path);
            if (Id(now) == Id(baseline.Local)) return false;
            if (now == null || baseline.Local != null
                && now.TimeUtc <= baseline.Local.TimeUtc)
                throw new IOException(
                    "הקבצים השתנו בלי שמירה חדשה יותר. לא הועלה דבר. אפשר להשוות שוב.");
            EnsureCloud(baseline.Revision);
            EnsureLocal(now);
            string revision = put(now.Bytes, baseline.Revision);
            EnsureCloud(revision);
            Record(now);
            return true;
        }
    }
}
