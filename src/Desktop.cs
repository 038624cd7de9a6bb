/*
 * Runs the desktop window that checks a game's saves against the cloud copy, syncs them, starts
 * the launcher and then watches play so new saves can be uploaded afterwards. The window is loaded
 * from embedded XAML, and every control is reached by name through Find and its helpers. Refresh
 * detects the save folder and pairing, then builds a Comparison that Render shows. Begin acts on
 * that preview through Sync.Start and starts the launcher. From then on the shared flags and a 1.5
 * second timer drive Watch until Sync.Finish runs after the game closes. Main keeps a single
 * instance, and a second start only brings the open window forward.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SaveLink
{
    sealed class Desktop
    {
        const string Host = "saves.example";
        /// <summary>
        /// The left-to-right marks keep the Latin name in order inside the right-to-left Hebrew
        /// text around it; the same marks wrap machine names and sizes elsewhere.
        /// </summary>
        const string Brand = "\u200EVODKA\u200E";
        const string PostPlay = "בסיום המשחק תעלה שמירה חדשה לענן רק אם העותק בענן לא השתנה.";
        const string Green = "#69E2C7", Amber = "#FFD097";
        static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SaveLink");
        static readonly string LauncherFile = "vodka-launcher.exe";
        readonly Window win;
        Vault vault;
        Sync sync;
        Comparison preview;
        Comparison baseline;
        string folder, launcher;
        /// <summary>
        /// The flags are shared state. busy is set while a Busy operation runs. joining means no
        /// vault is paired yet. waiting means the launcher was started and the game has not
        /// appeared. running means the game was seen after waiting. watching covers the whole
        /// post-launch phase. locked means the game was already open at Refresh. saving blocks
        /// closing during a sync. allowExit lets Closing pass and makes later ticks and refreshes
        /// stop.
        /// </summary>
        bool busy, joining, waiting, running, watching, locked, saving, allowExit;
        /// <summary>
        /// These count consecutive timer ticks. quiet counts ticks with the game gone after it ran.
        /// launcherGone counts ticks with no launcher process while waiting.
        /// </summary>
        int quiet, launcherGone;

        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr handle, int command);
        T Find<T>(string n) where T : FrameworkElement { return (T)win.FindName(n); }
        Button B(string n) { return Find<Button>(n); }
        TextBlock T(string n) { return Find<TextBlock>(n); }
        static Brush Color(string s) { return (Brush)new BrushConverter().ConvertFromString(s); }
        void Show(string n, bool visible) { Find<FrameworkElement>(n).Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }

        void Label(string heading, string sub, string hint) {
            T("TitleText").Text = heading; T("Subtitle").Text = sub; T("Hint").Text = hint;
        }
        void Status(string text, bool warning = false) {
            T("Status").Text = text; Find<System.Windows.Shapes.Ellipse>("Lamp").Fill = Color(warning ? Amber : Green);
        }
        /// <summary>
        /// Disabling these controls keeps the user from starting a second operation while one is in
        /// flight. Refresh and Begin also return early while busy is set.
        /// </summary>
        void Busy(bool on) {
            busy = on; Show("Progress", on);
            foreach (var n in new[] { "Go", "Keep", "Pair", "Refresh", "Join", "Return", "Code" })
                Find<FrameworkElement>(n).IsEnabled = !on;
            Find<Grid>("Directions").IsEnabled = !on;
        }
        void DirectionButtons(bool show) {
            Show("Directions", show); Show("Go", !show);
            Grid.SetColumn(B("Keep"), show ? 0 : 2); Grid.SetColumnSpan(B("Keep"), show ? 3 : 1);
            B("Keep").Content = "פתח את " + Brand + " בלי סנכרון";
        }
        /// <summary>
        /// The result is true when any process with the game's executable name exists. Every
        /// returned Process object is disposed, since only the count is needed.
        /// </summary>
        static bool Playing() {
            var p = Process.GetProcessesByName("vodka");
            foreach (var x in p) x.Dispose();
            return p.Length != 0;
        }
        /// <summary>
        /// A message is kept as it stands when it already contains Hebrew letters (U+0590–U+05FF)
        /// or is an access error that mentions the code. Other access errors get a fixed permission
        /// message, and anything else is prefixed with a generic failure sentence.
        /// </summary>
        static string Friendly(Exception e) {
            if (e is UnauthorizedAccessException && e.Message.Contains("קוד")) return e.Message;
            if (e is UnauthorizedAccessException) return "אין הרשאה לתיקייה. יש לבדוק שהקבצים זמינים למשתמש הנוכחי.";
            if (e.Message.Any(x => x >= '\u0590' && x <= '\u05FF')) return e.Message;
            return "לא ניתן להשלים את הפעולה. " + e.Message;
        }
        void Front() {
            if (!win.IsVisible) win.Show();
            win.WindowState = WindowState.Normal; win.Activate();
        }
        /// <summary>
        /// The interval paces Watch. Its tick counts are thresholds in units of 1.5 seconds, so 2
        /// quiet ticks is about 3 seconds and 8 launcherGone ticks is about 12 seconds.
        /// </summary>
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };

        internal Desktop() {
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Window.xaml"))
                win = (Window)XamlReader.Load(s);
            // The window is capped at 724×610 but kept 8 pixels inside the work area. On a
            // 1366×600 work area, for example, the height becomes 592 and the width stays 724.
            var work = SystemParameters.WorkArea;
            win.Height = Math.Min(610, work.Height - 8);
            win.Width = Math.Min(724, work.Width - 8);
            B("Go").Click += async (o, e) => await Begin();
            B("Pull").Click += async (o, e) => await Begin(ActionKind.Download);
            B("Push").Click += async (o, e) => await Begin(ActionKind.Upload);
            B("Keep").Click += (o, e) => Keep();
            B("Refresh").Click += async (o, e) => await Refresh();
            B("Pair").Click += (o, e) => Pair();
            // While joining there is no pairing to go back to, so this button opens the game
            // without syncing. Otherwise it leaves the pairing panel and compares again.
            B("Return").Click += async (o, e) => { if (joining) Keep(); else { LeavePair(); await Refresh(); } };
            B("Join").Click += async (o, e) => await Connect();
            B("Backups").Click += (o, e) => OpenBackups();
            timer.Tick += async (o, e) => await Watch();
            // Closing is refused silently while saving, so a sync is never cut off. While
            // watching, the user must confirm, because leaving ends the post-play upload. Once the
            // close goes ahead, allowExit and the stopped timer keep any pending Watch or Refresh
            // from acting on a closing window.
            win.Closing += (o, args) => {
                if (allowExit)
                    return;
                if (saving)
                    args.Cancel = true;
                else if (watching && MessageBox.Show(win, "יציאה עכשיו תבטל את ההעלאה בסוף המשחק. לצאת בכל זאת?",
                    "SaveLink", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != MessageBoxResult.Yes)
                    args.Cancel = true;
                if (!args.Cancel) {
                    allowExit = true;
                    timer.Stop();
                }
            };
        }

        void LeavePair() {
            Find<TextBox>("Code").Clear(); Show("Connect", false); Show("Review", true);
            Show("Pair", true); Show("Refresh", true); Show("Backups", true);
        }
        /// <summary>
        /// joining is decided by whether a vault is loaded. With a vault, the panel shows its code
        /// read-only so it can be copied to another computer. Without one, the box is empty and
        /// editable for pasting a code.
        /// </summary>
        void Pair() {
            joining = vault == null;
            Show("Connect", true); Show("Review", false);
            Show("Pair", false); Show("Refresh", false); Show("Backups", false);
            T("PairTitle").Text = joining ? "חיבור המחשב לשמירות שלך" : "חיבור מחשב נוסף";
            T("PairInfo").Text = joining
                ? "במחשב הראשון, פתח את SaveLink ולחץ על ״חיבור מחשב״. העתק את הקוד והדבק אותו כאן. הקבצים יישארו במקומם עד שתבחר לסנכרן. אם זה המחשב הראשון שאתה מחבר, השאר את השדה ריק ולחץ על ״חבר ובדוק שמירות״."
                : "במחשב הנוסף, הורד את התוכנה מהכתובת הבאה והזן בה את הקוד הפרטי.\n\u200Ehttps://" + Host + "/\u200E";
            var box = Find<TextBox>("Code"); box.IsReadOnly = !joining; box.Text = joining ? "" : vault.Code;
            B("Join").Content = joining ? "חבר ובדוק שמירות" : "העתק קוד";
            B("Return").Content = joining ? "פתח את VODKA בלי סנכרון" : "חזרה";
            T("PairStatus").Text = ""; Status(joining ? "ממתין לקוד" : "קוד פרטי", false);
            if (joining) box.Focus();
        }
        async Task Connect() {
            // For an existing pairing, the button copies the code. If the clipboard call throws,
            // the text is selected instead so the user can copy it by hand.
            if (!joining) {
                try { Clipboard.SetText(vault.Code); T("PairStatus").Text = "הקוד הועתק. הדבק אותו רק בתוכנה במחשב שלך."; }
                catch { Find<TextBox>("Code").SelectAll(); T("PairStatus").Text = "העתק את הקוד המסומן באמצעות Ctrl+C."; }
                return;
            }
            Busy(true); T("PairStatus").Text = "בודק את הקוד…";
            try {
                string code = Find<TextBox>("Code").Text;
                var key = code.Length == 0 ? Vault.Create() : Vault.Parse(code);
                // Validation runs on a worker thread. If the window was closed meanwhile
                // (allowExit), the key is neither saved nor used.
                await Task.Run(() => key.IsCurrent(null));
                if (allowExit) return;
                key.Save(); vault = key; LeavePair();
            } catch (Exception e) { T("PairStatus").Text = Friendly(e); return; }
            finally { Busy(false); }
            // Refresh runs only after finally has cleared busy. Called inside the try, it would
            // see busy still set and return at once.
            await Refresh();
        }
        void Card(string side, Snapshot snap, string host, bool latest, string placeholder = null) {
            // Size is divided by 1e6. A snapshot of 2,500,000 bytes with 3 slots shows as 3 saves
            // and 2.50 MB.
            string data = snap == null ? "" : string.Format("{0} שמירות   ·   \u200E{1:0.00} MB\u200E", snap.Slots, snap.Size / 1e6);
            // When there is no snapshot, the placeholder (a dash during loading) takes the date
            // line, falling back to a no-save text.
            T(side + "Date").Text = snap == null ? (placeholder ?? "אין שמירה")
                : snap.TimeUtc.ToLocalTime().ToString("dd.MM.yyyy   HH:mm:ss");
            T(side + "Data").Text = data;
            T(side + "Host").Text = (host ?? "") + (snap != null ? "    /    " + snap.Slot : "");
            T(side + "Mark").Text = latest ? "העדכנית ביותר" : "";
            var border = Find<Border>(side + "Card");
            border.BorderBrush = Color(latest ? "#4FBDAB" : "#304055");
            border.Background = Color(latest ? "#132E32" : "#172232");
        }
        void Render(Comparison c) {
            preview = c; var plan = c.Plan;
            Card("Local", c.Local, Environment.MachineName, plan == ActionKind.Upload);
            Card("Cloud", c.Cloud, c.Machine, plan == ActionKind.Download);
            T("Direction").Text = plan == ActionKind.Match ? "\uE73E" : "\uE895";
            // Buttons for choosing a direction appear only when there is something to choose. Match
            // means the copies match, and Empty means neither side has a save.
            bool choice = plan != ActionKind.Match && plan != ActionKind.Empty;
            DirectionButtons(choice);
            B("Go").Content = "פתח עם סנכרון";
            B("Push").IsEnabled = c.Local != null; B("Pull").IsEnabled = c.Cloud != null;
            B("Pull").Content = c.Cloud == null ? "אין עותק בענן" : "משוך מהענן ופתח את " + Brand;
            B("Push").Content = c.Local == null ? "אין שמירה מקומית" : "העלה לענן ופתח את " + Brand;
            // blocked is true when the cloud copy exists and came from another machine, compared
            // without regard to case. Pull is then styled as the main action even when the plan is
            // Upload. Passing typeof(Button) to FindResource gives the default button style.
            bool blocked = c.Cloud != null && !string.Equals(c.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            B("Push").Style = (Style)win.FindResource(plan == ActionKind.Upload && !blocked ? (object)"Primary" : typeof(Button));
            B("Pull").Style = (Style)win.FindResource(plan == ActionKind.Download || blocked ? (object)"Primary" : typeof(Button));
            B("Keep").ToolTip = "פתיחה בלי להחליף שמירות ובלי להעלות לענן בסיום";

            Status("מחובר   ·   הצפנה מקצה לקצה", false);
            if (choice) {
                string machine = "\u200E" + c.Machine + "\u200E";
                Label(c.Cloud == null ? "השמירה הראשונה בענן" : c.Local == null ? "נמצאה שמירה בענן" : "מאיפה להמשיך לשחק?",
                    c.Cloud == null ? "העלה מהמחשב הזה כדי שתוכל למשוך את השמירות במחשב השני."
                    : c.Local == null ? "לחץ על משיכה כדי לקבל את השמירות של " + machine + " במחשב הזה."
                    : "למשחק עם השמירות של " + machine + " לחץ על ״משוך מהענן״. לפני ההחלפה יישמר גיבוי מקומי.", PostPlay);
                // Tie means the copies carry the same save time but differ, so the lamp turns
                // amber.
                if (plan == ActionKind.Tie) Status("אותה שעה, שמירות שונות", true);
            } else if (plan == ActionKind.Empty) {
                Label("עדיין אין שמירות", "אחרי המשחק הראשון תהיה לך שמירה שאפשר להמשיך ממנה במחשב הנוסף.", PostPlay);
                B("Go").Content = "פתח עם סנכרון";
            } else {
                Label("השמירות זהות", "הכול מוכן. אפשר להמשיך לשחק במחשב הזה.", PostPlay);
                B("Go").Content = "פתח עם סנכרון";
            }
            // Diverged replaces the hint and status set above, so it must stay after the
            // plan-specific labels.
            if (c.Diverged) {
                T("Hint").Text = "שני העותקים השתנו. בדוק מאיזה מחשב להמשיך. אחרי המשחק תעלה שמירה חדשה אם הענן לא השתנה.";
                Status("שינויים בשני המחשבים", true);
            }
        }
        void Problem(Exception ex, string title) {
            // The preview is dropped so the next Go press runs Refresh, which is why the button
            // reads as check again.
            Busy(false); preview = null; locked = false;
            DirectionButtons(false);
            Label(title, "אפשר לרענן ולהשוות שוב. תמיד אפשר להפעיל את " + Brand + " עם הקבצים המקומיים.", Friendly(ex));
            T("Direction").Text = "\uE7BA"; B("Go").Content = "בדוק שוב";
            Status("נדרשת בדיקה", true);
        }
        async Task Refresh() {
            // While watching, a refresh would reset the preview and baseline that the post-play
            // upload depends on, so it is refused.
            if (busy || watching || allowExit) return;
            locked = false; timer.Stop(); preview = null; DirectionButtons(false); Busy(true); Status("בדיקת שמירות", false);
            try {
                folder = SaveStore.Detect(); vault = Vault.Load();
                if (vault == null) { Pair(); return; }
                Card("Local", null, Environment.MachineName, false, "—"); Card("Cloud", null, null, false, "—");
                T("Direction").Text = "\uE895";
                // If the game is already open, nothing is compared. locked makes Watch poll until
                // the game closes and then refresh. The finally block disables Keep so the game is
                // not launched twice.
                if (Playing()) {
                    locked = true;
                    Label("המשחק פתוח", "אפשר להשוות ולסנכרן שמירות אחרי סגירת המשחק.",
                        "כשהמשחק ייסגר ההשוואה תתעדכן. לא תתבצע העלאה אוטומטית.");
                    B("Go").Content = "בדוק שוב"; Status("ממתין לסגירת המשחק", true); timer.Start(); return;
                }
                sync = new Sync(folder, vault);
                Label("בדיקת שמירות", "משווה בין המחשב לענן…", "הקבצים נשארים במקומם עד לבחירה שלך.");
                var result = await Task.Run(() => sync.Compare());
                Render(result);
            } catch (Exception e) { Problem(e, "ההשוואה לא הושלמה"); }
            finally { Busy(false); if (locked) B("Keep").IsEnabled = false; }
        }
        bool Confirm(string s) {
            return MessageBox.Show(win, s, "SaveLink", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == MessageBoxResult.Yes;
        }
        /// <summary>
        /// The launcher is looked up in three steps. First its default location, then a path stored
        /// in launcher.txt whose file name must match, then a file dialog whose choice is checked
        /// and saved for next time. A cancelled dialog throws OperationCanceledException, which
        /// callers ignore without a message.
        /// </summary>
        void RequireLauncher() {
            if (Playing()) throw new IOException("המשחק כבר פתוח. סגור אותו לפני הסנכרון.");
            launcher = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VODKA", LauncherFile);
            if (File.Exists(launcher)) return;
            string file = Path.Combine(Home, "launcher.txt");
            if (File.Exists(file)) {
                launcher = File.ReadAllText(file);
                if (File.Exists(launcher) && string.Equals(Path.GetFileName(launcher), LauncherFile, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            var dialog = new OpenFileDialog { Title = "בחר את קובץ ההפעלה של VODKA", Filter = "VODKA|" + LauncherFile, CheckFileExists = true };
            if (dialog.ShowDialog(win) != true) throw new OperationCanceledException();
            launcher = dialog.FileName;
            if (!string.Equals(Path.GetFileName(launcher), LauncherFile, StringComparison.OrdinalIgnoreCase))
                throw new IOException("יש לבחור בקובץ vodka-launcher.exe");
            Directory.CreateDirectory(Home);
            File.WriteAllText(file, launcher);
        }
        /// <summary>
        /// A launcher process that already has a main window is shown with command 9 and brought
        /// forward instead of starting another. Processes without a window are skipped, and only
        /// when none qualifies is the stored launcher path started.
        /// </summary>
        void Launch() {
            foreach (var p in Process.GetProcessesByName("vodka-launcher"))
                using (p) {
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    IntPtr handle = p.MainWindowHandle;
                    ShowWindowAsync(handle, 9);
                    SetForegroundWindow(handle);
                    return;
                }
            using (var p = Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = Path.GetDirectoryName(launcher), UseShellExecute = false }))
                if (p == null) throw new IOException("פתיחת VODKA נכשלה.");
        }
        void Keep() {
            if (watching) { FrontLauncher(); return; }
            try {
                // allowExit is set first so the Closing handler lets the window go without
                // prompting.
                RequireLauncher(); Launch(); allowExit = true; win.Close();
            } catch (OperationCanceledException) {
            } catch (Exception e) { MessageBox.Show(win, Friendly(e), "SaveLink"); }
        }
        void FrontLauncher() {
            try { if (!Playing()) Launch(); }
            catch (Exception e) { MessageBox.Show(win, Friendly(e), "SaveLink"); }
        }
        async Task Begin(ActionKind? manual = null) {
            if (busy) return;
            // While watching, Go only minimizes the window and never starts a second sync.
            if (watching) { win.WindowState = WindowState.Minimized; return; }
            if (preview == null) { await Refresh(); return; }
            bool launched = false;
            try {
                RequireLauncher();
                // The folder must match the one found at Refresh. Otherwise the preview describes
                // other files.
                if (!string.Equals(folder, SaveStore.Detect(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("תיקיית השמירות השתנתה. יש לרענן.");
                var plan = manual ?? preview.Plan;
                // Confirmation is asked only when both copies exist and something would be
                // replaced. The prefix notes a tie, or that the user chose the direction other
                // than the recommended plan, for example Upload when the plan was Download.
                if (preview.Local != null && preview.Cloud != null && plan != ActionKind.Match) {
                    bool down = plan == ActionKind.Download;
                    string machine = "\u200E" + preview.Machine + "\u200E";
                    string prefix = preview.Plan == ActionKind.Tie ? "שני העותקים שונים למרות שעת השמירה הזהה.\n" :
                        plan != preview.Plan ? "בחרת בעותק הישן יותר.\n" : "";
                    if (!Confirm(prefix + (down
                        ? "לשמור גיבוי מקומי ולהחליף את כל השמירות במחשב הזה בשמירות של " + machine + " מהענן?"
                        : "להחליף את כל השמירות בענן של " + machine + " בשמירות מהמחשב הזה?")
                        + "\n\nלאחר מכן ייפתח " + Brand + "."))
                        return;
                }
                saving = true; Busy(true);
                Label("מכין את השמירות", plan == ActionKind.Download ? "בודק את העותק ומכין גיבוי מקומי…"
                    : plan == ActionKind.Upload ? "מצפין ומעלה את העותק המקומי…" : "מוודא שהשמירות עדיין עדכניות…",
                    "בסיום הפעולה ייפתח הלאנצ׳ר.");
                // Whether the user picked the direction by hand is passed on. The returned
                // comparison becomes the baseline that Finish later uses to judge whether new
                // saves exist.
                var result = await Task.Run(() => sync.Start(preview, plan, manual != null));
                // launched is set before Launch so a failure from here on is reported as a
                // finished sync with a failed game start.
                baseline = result; launched = true; Launch(); Render(baseline);
                // This enters the watch phase. waiting lasts until the game process appears, and
                // both counters start from zero.
                waiting = watching = true; running = false; quiet = launcherGone = 0;
                Label("מוכן למשחק", "הסנכרון פעיל. אפשר להתחיל לשחק דרך " + Brand + ".",
                    "השאר את SaveLink ממוזערת. בסיום המשחק היא תבדוק אם יש שמירה חדשה ותעלה אותה.");
                Busy(false); Show("Pair", false); Show("Refresh", false);
                B("Go").Content = "מזער והמשך ברקע";
                B("Keep").Content = "הצג את VODKA";
                B("Keep").ToolTip = null; Status("ממתין לפתיחת המשחק", false); timer.Start();
                win.WindowState = WindowState.Minimized;
            } catch (OperationCanceledException) {
            } catch (Exception e) { Problem(e, launched ? "הסנכרון הסתיים, פתיחת VODKA נכשלה" : "הסנכרון נעצר"); }
            finally { saving = false; }
        }
        void Unwatch() {
            timer.Stop(); watching = waiting = running = false;
            Show("Pair", true); Show("Refresh", true); Busy(false);
        }
        async Task Watch() {
            // Ticks are ignored while another operation runs, after exit is allowed, or while the
            // pairing panel is shown.
            if (busy || allowExit || Find<Grid>("Connect").IsVisible) return;
            if (locked) {
                if (!Playing()) await Refresh();
                return;
            }
            if (!watching) return;
            if (Playing()) {
                quiet = 0;
                if (waiting) {
                    waiting = false; running = true;
                    Status("משחק פעיל", false);
                    Label("המשחק פועל", "השמירות ייבדקו שוב עם סגירת המשחק.", "אפשר להשאיר את החלון ממוזער בזמן המשחק.");
                    B("Keep").IsEnabled = false;
                }
                return;
            }
            // While still waiting for the game, the launcher's absence for 8 ticks in a row closes
            // the helper. A launcher that returns resets the count.
            if (waiting) {
                var launchers = Process.GetProcessesByName("vodka-launcher");
                foreach (var p in launchers)
                    p.Dispose();
                launcherGone = launchers.Length == 0 ? launcherGone + 1 : 0;
                if (launcherGone >= 8) {
                    allowExit = true;
                    timer.Stop();
                    win.Close();
                }
                return;
            }
            // The game must stay gone for 2 consecutive ticks before the post-play check. The
            // timer is stopped first so no tick re-enters during the upload.
            if (!running || ++quiet < 2) return;
            timer.Stop(); saving = true; Busy(true); Status("בדיקה אחרי משחק", false);
            try {
                if (!string.Equals(folder, SaveStore.Detect(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("תיקיית השמירות השתנתה. יש לרענן.");
                // Finish reports whether a new save was uploaded. The watch state is cleared
                // either way.
                bool uploaded = await Task.Run(() => sync.Finish(baseline));
                Unwatch(); preview = null;
                // When nothing was uploaded and the window is minimized, the helper exits without
                // showing anything.
                if (!uploaded && win.WindowState == WindowState.Minimized) {
                    allowExit = true;
                    win.Close();
                    return;
                }
                if (uploaded) {
                    // After an upload, local and cloud hold the same saves, so the local snapshot
                    // is read once and shown on both cards.
                    var snap = SaveStore.Read(folder);
                    Card("Local", snap, Environment.MachineName, false);
                    Card("Cloud", snap, Environment.MachineName, false);
                    Label("השמירה עלתה לענן", "אפשר להמשיך מהמחשב השני. בפעם הבאה פתח את SaveLink לפני המשחק.", "אפשר לסגור את החלון.");
                } else {
                    Label("המשחק נסגר", "לא זוהתה שמירה חדשה. העותק בענן נשאר כפי שהיה.", "אפשר לסגור את החלון.");
                }
                B("Go").Content = "השווה שוב"; B("Keep").Content = "פתח את " + Brand + " בלי סנכרון";
                Status("הבדיקה הושלמה", false);
                if (win.WindowState == WindowState.Minimized) {
                    allowExit = true;
                    win.Close();
                }
            } catch (Exception e) { Unwatch(); Problem(e, "יש לבדוק את השמירה אחרי המשחק"); Front(); }
            finally { saving = false; }
        }
        void OpenBackups() {
            try {
                // Backups are looked for in the parent of the detected save folder. Of the folders
                // that match the backup pattern, the one whose name sorts last is selected in
                // Explorer.
                string save = Path.GetDirectoryName(SaveStore.Detect());
                string latest = Directory.Exists(save)
                    ? Directory.GetDirectories(save, "SaveLink-backup-*").OrderByDescending(s => s).FirstOrDefault() : null;
                if (latest == null) { MessageBox.Show(win, "אין עדיין גיבויים. לפני החלפת השמירות המקומיות יישמר כאן גיבוי.", "SaveLink"); return; }
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + latest + "\"") { UseShellExecute = true });
            } catch (Exception e) { MessageBox.Show(win, Friendly(e), "SaveLink"); }
        }
        [STAThread]
        static void Main() {
            try {
                var application = new Application();
                bool created;
                // The named mutex allows one running instance. A later instance only signals the
                // event, which makes the first instance's registered wait call Front on the UI
                // dispatcher. The wait stays registered until Run returns, so every later signal
                // raises the window again.
                using (new Mutex(true, "Local\\SaveLink-7952987A-v1", out created))
                using (var open = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SaveLink-7952987A-Open")) {
                    if (!created) { open.Set(); return; }
                    var app = new Desktop();
                    var wait = ThreadPool.RegisterWaitForSingleObject(open, (o, timedOut) =>
                        app.win.Dispatcher.BeginInvoke((Action)app.Front), null, Timeout.Infinite, false);
                    // The first comparison starts once the window has loaded, since Refresh reads
                    // and changes its named controls.
                    app.win.Loaded += async (o, e) => await app.Refresh();
                    application.Run(app.win);
                    wait.Unregister(null);
                }
            } catch (Exception e) { MessageBox.Show(Friendly(e), "SaveLink"); }
        }
    }
}
