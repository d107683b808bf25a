/*
 * Runs a helper process that registers a folder as a Windows cloud-files sync root for the current
 * user and serves file contents on demand. It reads one JSON command per line from standard input,
 * dispatches on cmd through Handle and writes one reply per line, while native callbacks, pool
 * threads and a file watcher push events over the same locked output. Register must come first: it
 * sets rootPath, connects and starts the watcher. A fetch event is answered later by one or more
 * data commands that stream a local file into the placeholder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Windows.Storage;
using Windows.Storage.Provider;

namespace VelsaVan.Shell
{
    /// <summary>
    /// Everything is static, because the native fetch and cancel callbacks, the watcher handler and
    /// pool threads all reach the same connection and fetch table without an instance.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Marker line written into desktop.ini. RemoveFolderIcon deletes that file only when it
        /// contains this text, so a desktop.ini written by anything else stays in place.
        /// </summary>
        private const string IniMark = "; VelsaVan folder icon";

        /// <summary>
        /// Guards whole lines on stdout. Replies from the command loop and events from native
        /// callbacks, pool threads and the watcher would otherwise interleave inside a line.
        /// </summary>
        private static readonly object outLock = new object();
        /// <summary>
        /// One shared serializer with a 64 MiB length limit, so large batches of items still parse.
        /// The item handlers accept an array value only when it arrives as an ArrayList.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>
        /// Full root path with no trailing backslash. It is empty until Register and again after
        /// Unregister, and Unregister uses it when no path is given.
        /// </summary>
        private static string rootPath = "";
        /// <summary>
        /// Sync root id built from IdPrefix and the account. It is set and cleared together with
        /// rootPath.
        /// </summary>
        private static string rootId = "";
        /// <summary>
        /// Key returned by CfConnectSyncRoot. It is meaningful only while connected is true, and
        /// Disconnect checks that flag before using it.
        /// </summary>
        private static long connKey = 0;
        private static bool connected = false;
        /// <summary>
        /// Pending fetches by generated key. Locking this dictionary also guards fetchSeq, because
        /// callbacks add and cancel entries while Data reads and removes them.
        /// </summary>
        private static readonly Dictionary<string, Fetch> fetches = new Dictionary<string, Fetch>();
        private static int fetchSeq = 0;
        /// <summary>
        /// Paths that currently carry the error property, compared case-insensitively. SetState
        /// checks it to skip the shell call when the mark already matches. It lives only in memory
        /// and starts empty on each run.
        /// </summary>
        private static readonly HashSet<string> errorMarked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Number of online-only files that RevertTree deleted on its latest run. Unregister
        /// reports it as onlineRemoved.
        /// </summary>
        private static int lastOnlineRemoved = 0;
        /// <summary>
        /// Icon resource for the error property. It comes from a state command's errorIcon field
        /// and stays set for later commands that omit it.
        /// </summary>
        private static string errorIcon = "";

        /// <summary>
        /// One outstanding fetch: the three keys CfExecute needs to answer it, the full path, the
        /// requested file size, and Sent, the count of bytes already transferred.
        /// </summary>
        private class Fetch
        {
            public string Key;
            public string Path;
            /// <summary>
            /// Sent only grows. Data resumes from it, so each byte range goes out once.
            /// </summary>
            public long ConnectionKey, TransferKey, RequestKey, Size, Sent;
        }

        // ---------------- trim working set after a burst ----------------

        private static Timer trimTimer;
        /// <summary>
        /// Passing -1 for both sizes asks Windows to trim the process working set.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);
        /// <summary>
        /// Debounces a memory trim. Every call restarts one shared timer, so the GC run and the
        /// working-set trim happen once, after commands have stopped for 8 seconds.
        /// </summary>
        private static void TrimSoon()
        {
            // The timer is created disarmed, with an infinite due time, on the first call only.
            // Only Change arms it.
            if (trimTimer == null) trimTimer = new Timer(delegate(object _) {
                try { GC.Collect(); GC.WaitForPendingFinalizers();
                      // Trimming is best effort, so failures at either level are swallowed.
                      try { SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch {}
                } catch {} }, null, Timeout.Infinite, Timeout.Infinite);
            // Resets the one-shot due time on each call. For example, commands at 0 s and 5 s make
            // the trim fire at 13 s.
            trimTimer.Change(8000, Timeout.Infinite);
        }

        // ---------------- one-shot commands ----------------

        private static int Main(string[] args)
        {
            // With no argument the mode is serve. An unrecognised first argument also falls
            // through to Serve.
            string cmd = args.Length > 0 ? args[0] : "serve";
            try {
                if (cmd == "list") {
                    // Prints the tab-separated id and path of each of this user's roots, one per
                    // line.
                    foreach (RootRef r in OurRoots()) Console.WriteLine(r.Id + "\t" + SafePath(r));
                    return 0;
                }
                // Exits with 0 when every root was removed and 1 if any failed. --revert anywhere
                // in the arguments also converts placeholders back.
                if (cmd == "cleanup") return Cleanup(Array.IndexOf(args, "--revert") >= 0) ? 0 : 1;
                if (cmd == "version") { Console.WriteLine("1.0.0"); return 0; }
            } catch (Exception e) { Console.Error.WriteLine(e.Message); return 2; }
            // Serve runs outside the try, so an exception there does not become exit code 2.
            Serve();
            return 0;
        }

        // ---------------- pipe protocol ----------------

        [DllImport("shell32.dll")] private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
        /// <summary>
        /// This overload takes a path string and is used with the path flag in Refresh. The IntPtr
        /// overload serves notifications that carry no items.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        /// <summary>
        /// Serializes before taking the lock, then writes the line and flushes it under the lock,
        /// so each event reaches the peer at once and whole.
        /// </summary>
        private static void Send(Dictionary<string, object> m)
        {
            string line = json.Serialize(m);
            lock (outLock) { Console.Out.Write(line + "\n"); Console.Out.Flush(); }
        }
        /// <summary>
        /// Builds a message from alternating key and value arguments. An odd trailing argument is
        /// ignored, and a repeated key keeps its last value; for example, Obj("a", 1, "b") gives
        /// {a: 1}.
        /// </summary>
        private static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        private static void Log(string msg) { Send(Obj("ev", "log", "msg", msg)); }

        /// <summary>
        /// A missing or null field reads as an empty string, so callers test Length and never null.
        /// </summary>
        private static string S(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
        /// <summary>
        /// A missing, null or non-numeric field reads as 0.
        /// </summary>
        private static long L(Dictionary<string, object> m, string k)
        {
            object v;
            if (!m.TryGetValue(k, out v) || v == null) return 0L;
            try { return Convert.ToInt64(v); } catch { return 0L; }
        }
        /// <summary>
        /// Only a real JSON true counts. The string "true" or the number 1 reads as false.
        /// </summary>
        private static bool B(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v is bool && (bool)v; }

        /// <summary>
        /// Command loop: it handles one line at a time, so handlers never run concurrently with
        /// each other, though callbacks and the watcher still run beside them.
        /// </summary>
        private static void Serve()
        {
            // UTF-8 without a byte order mark and with \n line ends, so the peer sees plain JSON
            // lines with no leading marker bytes.
            var sw = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Console.SetOut(sw);
            var inp = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // Announces itself before reading anything, including the user SID, which is part of
            // every root id this process manages.
            Send(Obj("ev", "hello", "version", "1.0.0", "pid", Process.GetCurrentProcess().Id, "sid", Sid()));

            string line;
            // Reads until standard input closes or a quit command arrives, then disconnects.
            while ((line = inp.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                Dictionary<string, object> m = null;
                // A line that is not JSON gets an error event without a rid, since no rid could be
                // read from it.
                try { m = json.Deserialize<Dictionary<string, object>>(line); }
                catch { Send(Obj("ev", "error", "msg", "bad json")); continue; }
                string rid = S(m, "rid");
                try {
                    // A handler may return null and a reply still goes out. ok defaults to true
                    // unless the handler set it, so handlers report soft failures as ok false
                    // instead of throwing.
                    Dictionary<string, object> reply = Handle(m) ?? Obj();
                    // ev and rid overwrite any same-named keys from the handler, so the peer can
                    // always match the reply to its request.
                    reply["ev"] = "reply"; reply["rid"] = rid;
                    if (!reply.ContainsKey("ok")) reply["ok"] = true;
                    Send(reply);
                } catch (Exception e) { Send(Obj("ev", "reply", "rid", rid, "ok", false, "error", e.Message)); }
                // The quit reply is sent before the loop ends.
                if (S(m, "cmd") == "quit") break;
                // Each processed line postpones the memory trim by another 8 seconds.
                TrimSoon();
            }
            // Stops the watcher and the sync-root connection when input ends.
            Disconnect();
        }

        /// <summary>
        /// Dispatches on cmd. Each handler returns the reply's fields. An unknown command throws,
        /// which Serve turns into a reply with ok false and the message.
        /// </summary>
        private static Dictionary<string, object> Handle(Dictionary<string, object> m)
        {
            string cmd = S(m, "cmd");
            switch (cmd)
            {
                case "register": return Register(m);
                case "unregister": return Unregister(S(m, "path"), B(m, "revert"));
                case "state": return SetStates(m);
                case "info": return Info(S(m, "path"));
                case "placeholders": return CreatePlaceholders(m);
                case "dehydrate": return Dehydrate(S(m, "path"));
                case "hydrate": return HydrateAsync(S(m, "path"));
                case "pin": return Pin(S(m, "path"), S(m, "pin"));
                case "data": return Data(m);
                case "folder": return FolderIcon(S(m, "path"), S(m, "icon"), B(m, "on"));
                case "navpane": return NavPane(S(m, "path"), S(m, "icon"), B(m, "on"));
                case "list":
                {
                    var arr = new List<object>();
                    foreach (RootRef r in OurRoots()) arr.Add(Obj("id", r.Id, "path", SafePath(r)));
                    return Obj("roots", arr);
                }
                case "quit": return Obj();
                case "ping": return Obj("pong", true);
                default: throw new Exception("unknown command");
            }
        }

        private static string Sid()
        {
            // Returns the current user's SID string, or S-0 on failure, so ids can still be
            // formed.
            try { return WindowsIdentity.GetCurrent().User.Value; } catch { return "S-0"; }
        }
        /// <summary>
        /// Every root id of this program starts with this prefix and the user's SID. OurRoots
        /// relies on it to tell its own roots apart from those of other providers and other users.
        /// </summary>
        private static string IdPrefix() { return "VelsaVan!" + Sid() + "!"; }

        // ---------------- winrt helpers ----------------

        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            // Blocks on a WinRT operation. Completed sets the event, and the wait happens only
            // while the operation is still Started, so one that has already finished returns at
            // once. After at most 30 seconds, GetResults is called either way.
            using (var ev = new ManualResetEvent(false))
            {
                op.Completed = delegate { ev.Set(); };
                if (op.Status == Windows.Foundation.AsyncStatus.Started) ev.WaitOne(30000);
                return op.GetResults();
            }
        }
        /// <summary>
        /// Same pattern for operations without a result. GetResults raises the operation's failure,
        /// if any, as an exception.
        /// </summary>
        private static void WaitAction(Windows.Foundation.IAsyncAction op)
        {
            using (var ev = new ManualResetEvent(false))
            {
                op.Completed = delegate { ev.Set(); };
                if (op.Status == Windows.Foundation.AsyncStatus.Started) ev.WaitOne(30000);
                op.GetResults();
            }
        }

        /// <summary>
        /// A registered sync root: its registry id and the path recorded for the current user,
        /// which may be empty.
        /// </summary>
        private class RootRef
        {
            public string Id, Path;
        }

        /// <summary>
        /// Turns a null path into an empty string, so callers can Trim and compare without null
        /// checks.
        /// </summary>
        private static string SafePath(RootRef r) { return r.Path ?? ""; }

        /// <summary>
        /// Scans the machine-wide sync-root registry key and keeps the subkeys that start with
        /// IdPrefix. Each is paired with the path stored under UserSyncRoots for this SID. A
        /// missing key gives an empty list.
        /// </summary>
        private static List<RootRef> OurRoots()
        {
            var list = new List<RootRef>();
            string prefix = IdPrefix();
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager"))
            {
                if (k == null) return list;
                foreach (string name in k.GetSubKeyNames())
                {
                    if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    string path = "";
                    using (RegistryKey sub = k.OpenSubKey(name + @"\UserSyncRoots"))
                        if (sub != null) path = Convert.ToString(sub.GetValue(Sid()) ?? "");
                    list.Add(new RootRef { Id = name, Path = path });
                }
            }
            return list;
        }

        // ---------------- register / connect ----------------

        private static Dictionary<string, object> Register(Dictionary<string, object> m)
        {
            // Normalises to a full path without a trailing backslash, so it compares equal to
            // registered paths after their own TrimEnd.
            string path = Path.GetFullPath(S(m, "path")).TrimEnd('\\');
            string account = S(m, "account"); if (account.Length == 0) account = "default";
            // The id is the prefix plus the account, with every ! replaced. For example, account
            // a!b becomes prefix + a_b, which keeps ! as the separator alone.
            string id = IdPrefix() + account.Replace("!", "_");
            // The folder must exist before it can be opened as a StorageFolder.
            Directory.CreateDirectory(path);

            // one root per account: drop any other of ours
            bool fresh = true;
            // Keeping a root needs both the same id and the same path, compared
            // case-insensitively. A root for the same account at a new path is unregistered here
            // and then registered fresh, and failures to unregister are ignored.
            foreach (RootRef r in OurRoots())
            {
                string p = SafePath(r).TrimEnd('\\');
                if (r.Id == id && string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) { fresh = false; continue; }
                try { StorageProviderSyncRootManager.Unregister(r.Id); } catch {}
            }

            // Only a fresh registration builds and registers the info. An exact match keeps its
            // existing registration unchanged.
            if (fresh)
            {
                var info = new StorageProviderSyncRootInfo();
                info.Id = id;
                info.Path = Wait(StorageFolder.GetFolderFromPathAsync(path));
                info.DisplayNameResource = S(m, "name").Length > 0 ? S(m, "name") : "VelsaVan";
                info.IconResource = S(m, "icon");
                // Full hydration with automatic dehydration allowed. Together with AlwaysFull
                // population, this is why Connect registers only fetch and cancel callbacks.
                info.HydrationPolicy = StorageProviderHydrationPolicy.Full;
                info.HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.AutoDehydrationAllowed;
                info.PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull;
                info.InSyncPolicy = StorageProviderInSyncPolicy.PreserveInsyncForSyncEngine;
                info.HardlinkPolicy = StorageProviderHardlinkPolicy.None;
                info.ShowSiblingsAsGroup = false;
                info.Version = S(m, "version").Length > 0 ? S(m, "version") : "1.0.0";
                info.AllowPinning = true;
                info.ProtectionMode = StorageProviderProtectionMode.Unknown;

                string recycle = S(m, "trash");
                // Only a value starting with http is tried as the recycle-bin URI, and a malformed
                // one is skipped.
                if (recycle.StartsWith("http"))
                {
                    try { info.RecycleBinUri = new Uri(recycle); } catch {}
                }

                // Declares custom property id 1 on the root. SetErrorMark uses the same id when it
                // marks an item.
                var err = new StorageProviderItemPropertyDefinition();
                err.Id = 1;
                err.DisplayNameResource = "Sync problem";
                info.StorageProviderItemPropertyDefinitions.Add(err);

                StorageProviderSyncRootManager.Register(info);
            }

            // The state is set before Connect, which reads rootPath.
            rootPath = path; rootId = id;
            // Connect throws when the connection fails. rootPath and rootId stay set in that case,
            // and Serve returns the message with ok false.
            Connect();
            return Obj("id", id, "fresh", fresh, "connected", connected);
        }

        /// <summary>
        /// The delegates are kept in static fields so the GC cannot collect them while native code
        /// holds their function pointers.
        /// </summary>
        private static Native.CF_CALLBACK fetchCb, cancelCb;

        private static void Connect()
        {
            // Drops any earlier connection and watcher first, so registering again never leaves
            // two connections open.
            Disconnect();
            fetchCb = OnFetch; cancelCb = OnCancel;
            // The registration table ends with a NONE entry that marks its end.
            var regs = new Native.CF_CALLBACK_REGISTRATION[3];
            regs[0].Type = Native.CF_CALLBACK_TYPE_FETCH_DATA;
            regs[0].Callback = Marshal.GetFunctionPointerForDelegate(fetchCb);
            regs[1].Type = Native.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA;
            regs[1].Callback = Marshal.GetFunctionPointerForDelegate(cancelCb);
            regs[2].Type = Native.CF_CALLBACK_TYPE_NONE;
            regs[2].Callback = IntPtr.Zero;
            long key;
            // The full-path flag makes callback info carry the path that OnFetch joins to the
            // volume name.
            int hr = Native.CfConnectSyncRoot(rootPath, regs, IntPtr.Zero,
                Native.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH, out key);
            // A non-zero HRESULT becomes an exception with the code in eight hex digits.
            if (hr != 0) throw new Exception("CfConnectSyncRoot 0x" + hr.ToString("x8"));
            connKey = key; connected = true;
            // The attribute watcher starts only after a successful connect.
            StartWatcher();
        }

        /// <summary>
        /// Each step checks its own state first and then clears it, so a second call does nothing
        /// more.
        /// </summary>
        private static void Disconnect()
        {
            if (watcher != null) { try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch {} watcher = null; }
            if (connected) { try { Native.CfDisconnectSyncRoot(connKey); } catch {} connected = false; }
        }

        private static Dictionary<string, object> Unregister(string path, bool revert)
        {
            // An empty path means the current root.
            if (path.Length == 0) path = rootPath;
            // With revert, placeholders are converted back while still connected. This also
            // refreshes lastOnlineRemoved, which the reply reports.
            if (path.Length > 0 && revert && Directory.Exists(path)) RevertTree(path);
            Disconnect();
            int n = 0;
            foreach (RootRef r in OurRoots())
            {
                // When both path and rootPath are empty, every one of this user's roots is
                // removed.
                if (path.Length > 0)
                {
                    string p = SafePath(r).TrimEnd('\\');
                    if (!string.Equals(p, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                }
                // Unlike Register and Cleanup, this loop does not catch a failed unregister. The
                // exception ends the loop, and the reply carries ok false.
                StorageProviderSyncRootManager.Unregister(r.Id); n++;
            }
            // The state is cleared even if no root matched.
            rootPath = ""; rootId = "";
            return Obj("removed", n, "onlineRemoved", lastOnlineRemoved);
        }

        // ---------------- folder icon (own path) ----------------

        private static void Refresh(string path)
        {
            try
            {
                // Tells the shell that this path changed and then that associations changed, so
                // Explorer reads the folder's icon again.
                SHChangeNotify(0x00002000 /*SHCNE_UPDATEITEM*/, 0x0005 /*SHCNF_PATHW*/, path, IntPtr.Zero);
                SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch {}
        }

        private static Dictionary<string, object> FolderIcon(string path, string icon, bool on)
        {
            // A missing folder is reported as ok false in the reply instead of being thrown.
            if (path.Length == 0 || !Directory.Exists(path))
                return Obj("ok", false, "error", "no such folder");
            string ini = Path.Combine(path, "desktop.ini");
            if (on)
            {
                // the shell only reads this when the FOLDER has the ReadOnly attribute
                if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
                // Overwriting a hidden system file fails, which is why its attributes are reset
                // just before this write. The content is UTF-16 and ends with IniMark, so
                // RemoveFolderIcon can recognise it.
                File.WriteAllText(ini,
                    "[.ShellClassInfo]\r\nIconResource=" + icon + ",0\r\nInfoTip=VelsaVan - your files, on every device\r\nConfirmFileOp=0\r\n" + IniMark + "\r\n",
                    Encoding.Unicode);
                // Hidden and System keep the file out of normal listings.
                File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
                var di = new DirectoryInfo(path);
                // ReadOnly is added to the folder's attributes, and its other attributes are kept.
                di.Attributes |= FileAttributes.ReadOnly;
            }
            else RemoveFolderIcon(path);
            Refresh(path);
            // The reply names the desktop.ini path it wrote or removed.
            return Obj("ini", ini);
        }

        /// <summary>
        /// Removes only a desktop.ini that contains IniMark and then clears ReadOnly on the folder.
        /// Any error is swallowed, since cleanup calls this on folders that may be gone.
        /// </summary>
        private static void RemoveFolderIcon(string path)
        {
            try
            {
                string ini = Path.Combine(path, "desktop.ini");
                if (File.Exists(ini) && File.ReadAllText(ini).Contains(IniMark))
                {
                    File.SetAttributes(ini, FileAttributes.Normal);
                    File.Delete(ini);
                    var di = new DirectoryInfo(path);
                    di.Attributes = di.Attributes & ~FileAttributes.ReadOnly;
                }
                // Refreshes even when nothing was removed.
                Refresh(path);
            }
            catch {}
        }

        // ---------------- navigation pane entry ----------------

        private const string NavClsid = "{9092F20E-2FC9-44E8-B192-F9FC64CF9E84}";
        private const string NavDesk = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + NavClsid;
        /// <summary>
        /// A value of 1 for the CLSID under this key hides the entry's desktop icon, leaving it in
        /// the navigation pane only.
        /// </summary>
        private const string NavHide = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";

        /// <summary>
        /// Writes a per-user shell class whose instance points at path, lists it under the desktop
        /// namespace, hides its desktop icon and then notifies the shell. Calling it with on false
        /// removes the entry instead.
        /// </summary>
        private static Dictionary<string, object> NavPane(string path, string icon, bool on)
        {
            RegistryKey hkcu = Registry.CurrentUser;
            if (!on) { RemoveNavPane(); return Obj("removed", true); }

            // Everything goes under HKCU\Software\Classes, so no machine-wide rights are needed.
            using (RegistryKey k = hkcu.CreateSubKey(@"Software\Classes\CLSID\" + NavClsid))
            {
                k.SetValue("", "VelsaVan");
                k.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                k.SetValue("SortOrderIndex", 66, RegistryValueKind.DWord);
                // The icon string is used as a resource path with index 0.
                using (RegistryKey d = k.CreateSubKey("DefaultIcon")) d.SetValue("", icon + ",0");
                using (RegistryKey ip = k.CreateSubKey("InProcServer32")) ip.SetValue("", "%SystemRoot%\\system32\\shell32.dll", RegistryValueKind.ExpandString);
                using (RegistryKey inst = k.CreateSubKey("Instance")) inst.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}");
                using (RegistryKey bag = k.CreateSubKey(@"Instance\InitPropertyBag"))
                {
                    bag.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                    // Stored as ExpandString. NavTarget reads it back unexpanded, so Cleanup gets
                    // exactly the text written here.
                    bag.SetValue("TargetFolderPath", path, RegistryValueKind.ExpandString);
                }
                using (RegistryKey sf = k.CreateSubKey("ShellFolder"))
                {
                    sf.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                    // unchecked keeps the high bit when the value is stored as a DWord.
                    sf.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
                }
            }
            using (RegistryKey reg = hkcu.CreateSubKey(NavDesk)) reg.SetValue("", "VelsaVan");
            using (RegistryKey hide = hkcu.CreateSubKey(NavHide)) hide.SetValue(NavClsid, 1, RegistryValueKind.DWord);
            // An association-change notice makes Explorer rebuild its navigation pane.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            return Obj("clsid", NavClsid);
        }

        /// <summary>
        /// Returns the folder the navigation entry points at, or an empty string if there is none.
        /// Cleanup uses it to remove the icon from that folder.
        /// </summary>
        private static string NavTarget()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + NavClsid + @"\Instance\InitPropertyBag"))
            {
                if (k == null) return "";
                return Convert.ToString(k.GetValue("TargetFolderPath", "", RegistryValueOptions.DoNotExpandEnvironmentNames) ?? "");
            }
        }

        /// <summary>
        /// Each step runs on its own and ignores its errors, so a partly written entry is still
        /// taken apart.
        /// </summary>
        private static void RemoveNavPane()
        {
            RegistryKey hkcu = Registry.CurrentUser;
            try { hkcu.DeleteSubKeyTree(@"Software\Classes\CLSID\" + NavClsid, false); } catch {}
            try { hkcu.DeleteSubKeyTree(NavDesk, false); } catch {}
            try { using (RegistryKey hide = hkcu.OpenSubKey(NavHide, true)) if (hide != null) hide.DeleteValue(NavClsid, false); } catch {}
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch {}
        }

        // ---------------- cleanup (uninstall) ----------------

        private static bool Cleanup(bool revert)
        {
            bool ok = true;
            string nav = NavTarget();
            // The navigation target may not be any of the roots, so its folder icon is removed
            // separately.
            if (nav.Length > 0) RemoveFolderIcon(nav);
            RemoveNavPane();
            foreach (RootRef r in OurRoots())
            {
                string path = SafePath(r);
                try
                {
                    // The icon is removed before the revert, while the folder is still a sync
                    // root.
                    if (path.Length > 0 && Directory.Exists(path)) RemoveFolderIcon(path);
                    if (revert && path.Length > 0 && Directory.Exists(path)) RevertTree(path);
                    // A failure on one root sets ok to false, and the loop still goes on to the
                    // remaining roots.
                    StorageProviderSyncRootManager.Unregister(r.Id);
                    Console.WriteLine("removed " + r.Id + " " + path);
                }
                catch (Exception e) { ok = false; Console.WriteLine("failed " + r.Id + ": " + e.Message); }
            }
            return ok;
        }

        /// <summary>
        /// Walks the tree with an explicit stack and reverts each placeholder file and directory
        /// back to a plain item. It deletes placeholder files whose data is online only. It returns
        /// the number reverted; deletions are counted separately in lastOnlineRemoved and noted in
        /// a hidden file at the top of the tree.
        /// </summary>
        private static int RevertTree(string dir)
        {
            int n = 0, removed = 0;
            var stack = new Stack<string>(); stack.Push(dir);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                string[] files = new string[0], subs = new string[0];
                // An unreadable directory is skipped with empty lists.
                try { files = Directory.GetFiles(d); subs = Directory.GetDirectories(d); } catch {}
                foreach (string f in files)
                {
                    uint a = Native.GetFileAttributesW(f);
                    // A file without a reparse point is not a placeholder and is left alone.
                    if (a == Native.INVALID_FILE_ATTRIBUTES || (a & Native.FILE_ATTRIBUTE_REPARSE_POINT) == 0) continue;
                    // online only cannot be reverted into anything
                    if ((a & (Native.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS | Native.FILE_ATTRIBUTE_RECALL_ON_OPEN | (uint)FileAttributes.Offline)) != 0)
                    {
                        // Attributes are cleared so Delete can succeed. A file that still fails
                        // stays in place and is not counted.
                        try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); removed++; } catch {}
                        continue;
                    }
                    if (WithHandle(f, false, delegate(IntPtr h) { return Native.CfRevertPlaceholder(h, Native.CF_REVERT_FLAG_NONE, IntPtr.Zero); }) == 0) n++;
                }
                foreach (string sd in subs)
                {
                    uint a = Native.GetFileAttributesW(sd);
                    // A directory is pushed whether its revert succeeded or not, so its contents
                    // are still visited.
                    if (a != Native.INVALID_FILE_ATTRIBUTES && (a & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                        if (WithHandle(sd, true, delegate(IntPtr h) { return Native.CfRevertPlaceholder(h, Native.CF_REVERT_FLAG_NONE, IntPtr.Zero); }) == 0) n++;
                    stack.Push(sd);
                }
            }
            if (removed > 0)
                try
                {
                    // The note sits in the top directory only and records the count, e.g.
                    // "online-only files removed: 3".
                    File.WriteAllText(Path.Combine(dir, ".velsavan-reset"), "online-only files removed: " + removed);
                    File.SetAttributes(Path.Combine(dir, ".velsavan-reset"), FileAttributes.Hidden);
                }
                catch {}
            // Set even when it is zero, so an older count does not linger.
            lastOnlineRemoved = removed;
            return n;
        }

        /// <summary>Open a placeholder for a cfapi call, trying less access when access is denied.</summary>
        private static int WithHandle(string path, bool dir, Func<IntPtr, int> fn)
        {
            // Directories can be opened with CreateFileW only when backup semantics are requested.
            uint flags = dir ? Native.FILE_FLAG_BACKUP_SEMANTICS : 0;
            // read/write attributes + write data, read/write attributes, generic read/write
            uint[] mode = { 0x182u, 0x180u, 0xC0000000u };
            int last = -1;
            foreach (uint acc in mode)
            {
                IntPtr h = Native.CreateFileW(path, acc, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE | Native.FILE_SHARE_DELETE,
                    IntPtr.Zero, Native.OPEN_EXISTING, flags, IntPtr.Zero);
                // A failed open becomes an HRESULT built from the Win32 error code, and the next
                // mode is tried. For example, Win32 error 5 gives 0x80070005, the access-denied
                // value the loop retries on.
                if (h == Native.INVALID) { last = unchecked((int)0x80070000) | Marshal.GetLastWin32Error(); continue; }
                // The handle is closed even if fn throws.
                try { last = fn(h); } finally { Native.CloseHandle(h); }
                // Success returns at once. Only access denied moves on to the next, narrower mode;
                // any other result is final.
                if (last == 0) return 0;
                if (last != unchecked((int)0x80070005)) return last;
            }
            return last;
        }

        /// <summary>pin state and in-sync state of one placeholder, or null if it is none.</summary>
        private static int[] PlaceholderInfo(IntPtr h)
        {
            // 256 bytes hold the leading fields of the basic info. Pin state is read at offset 0
            // and in-sync state at offset 4.
            byte[] buf = new byte[256];
            uint got;
            int hr = Native.CfGetPlaceholderInfo(h, Native.CF_PLACEHOLDER_INFO_BASIC, buf, (uint)buf.Length, out got);
            // Besides success, one more result code still counts, so a partly filled buffer is
            // read. Any other code means the item is not a placeholder or cannot be queried, and
            // yields null.
            if (hr != 0 && hr != unchecked((int)0x800700EA)) return null;
            return new[] { BitConverter.ToInt32(buf, 0), BitConverter.ToInt32(buf, 4) };
        }

        /// <summary>synced | modified | excluded | error.</summary>
        private static string SetState(string path, string s, string identity, bool keep)
        {
            // s is the wanted state. The result is gone for a missing path, an eight-digit hex
            // HRESULT when a placeholder call fails, and ok otherwise.
            uint a = Native.GetFileAttributesW(path);
            if (a == Native.INVALID_FILE_ATTRIBUTES) return "gone";  // removed since the scan
            bool dir = (a & Native.FILE_ATTRIBUTE_DIRECTORY) != 0;

            // convert a plain file to a placeholder once
            byte[] ident = Encoding.UTF8.GetBytes(identity ?? "");
            // All the native work happens under one handle: the item is converted if needed, then
            // its in-sync and pin states are adjusted.
            int hr = WithHandle(path, dir, delegate(IntPtr h)
            {
                int[] p = PlaceholderInfo(h);
                // synced and excluded count as in sync. Any other state leaves the item not in
                // sync.
                bool want = (s == "synced" || s == "excluded");
                if (p == null)
                {
                    // A plain item becomes a placeholder with the given identity, and an empty
                    // identity is passed as null. Directories also get flag 8.
                    int c = Native.CfConvertToPlaceholder(h, ident.Length > 0 ? ident : null, (uint)ident.Length,
                        (want ? Native.CF_CONVERT_FLAG_MARK_IN_SYNC : Native.CF_CONVERT_FLAG_NONE) | (dir ? 8 /*CF_CONVERT_FLAG_ALWAYS_FULL*/ : Native.CF_CONVERT_FLAG_NONE),
                        IntPtr.Zero, IntPtr.Zero);
                    if (c != 0) return c;
                    // After a conversion the states are assumed, not read again: pin unspecified,
                    // and in-sync exactly as just requested.
                    p = new[] { Native.CF_PIN_STATE_UNSPECIFIED, want ? Native.CF_IN_SYNC_STATE_IN_SYNC : Native.CF_IN_SYNC_STATE_NOT_IN_SYNC };
                }
                int r = 0;
                // The in-sync state changes only when it differs. For example, synced on a
                // not-in-sync placeholder makes the call, while synced on an in-sync one makes
                // none.
                if ((p[1] == Native.CF_IN_SYNC_STATE_IN_SYNC) != want) r = Native.CfSetInSyncState(h, want ? Native.CF_IN_SYNC_STATE_IN_SYNC : Native.CF_IN_SYNC_STATE_NOT_IN_SYNC, Native.CF_SET_IN_SYNC_FLAG_NONE, IntPtr.Zero);
                if (r == 0 && s == "excluded" && p[0] != Native.CF_PIN_STATE_EXCLUDED)
                    r = Native.CfSetPinState(h, Native.CF_PIN_STATE_EXCLUDED, Native.CF_SET_PIN_FLAG_NONE, IntPtr.Zero);
                // Leaving excluded restores pinned when keep is set, and unspecified otherwise.
                // Otherwise keep pins only items whose pin state is unspecified, so an explicitly
                // unpinned item stays unpinned.
                if (r == 0 && s != "excluded" && p[0] == Native.CF_PIN_STATE_EXCLUDED)
                    r = Native.CfSetPinState(h, keep ? Native.CF_PIN_STATE_PINNED : Native.CF_PIN_STATE_UNSPECIFIED, Native.CF_SET_PIN_FLAG_NONE, IntPtr.Zero);
                else if (r == 0 && keep && s != "excluded" && p[0] == Native.CF_PIN_STATE_UNSPECIFIED)
                    r = Native.CfSetPinState(h, Native.CF_PIN_STATE_PINNED, Native.CF_SET_PIN_FLAG_NONE, IntPtr.Zero);
                return r;
            });
            // A failed native call returns before the error mark is touched.
            if (hr != 0) return "0x" + hr.ToString("x8");

            // The mark is changed only when it differs from the in-memory set. A failure there is
            // logged, and the item still counts as ok.
            bool wantErr = s == "error", hadErr;
            lock (errorMarked) hadErr = errorMarked.Contains(path);
            if (wantErr != hadErr) SetErrorMark(path, dir, wantErr);
            return "ok";
        }

        /// <summary>
        /// Sets the item's custom properties to either the error property alone (id 1, matching the
        /// definition from Register) or none at all.
        /// </summary>
        private static void SetErrorMark(string path, bool dir, bool on)
        {
            try
            {
                IStorageItem item = dir ? (IStorageItem)Wait(StorageFolder.GetFolderFromPathAsync(path))
                                        : Wait(StorageFile.GetFileFromPathAsync(path));
                var extra = new List<StorageProviderItemProperty>();
                if (on) { var p = new StorageProviderItemProperty(); p.Id = 1; p.Value = "Sync problem"; p.IconResource = errorIcon; extra.Add(p); }
                // replaces the whole set, so say exactly which one we own
                WaitAction(StorageProviderItemProperties.SetAsync(item, extra));
                // The set is updated only after the shell call succeeds, so a failed mark is
                // attempted again on the next state command.
                lock (errorMarked) { if (on) errorMarked.Add(path); else errorMarked.Remove(path); }
            }
            catch (Exception e) { Log("error mark " + path + ": " + e.Message); }
        }

        /// <summary>All of one scan at once.</summary>
        private static Dictionary<string, object> SetStates(Dictionary<string, object> m)
        {
            // An empty errorIcon keeps the previous icon.
            if (S(m, "errorIcon").Length > 0) errorIcon = S(m, "errorIcon");
            bool keep = B(m, "keep");
            object its; Dictionary<string, object> failed = new Dictionary<string, object>();
            int done = 0;
            // Items are handled in order. Entries that are not objects or lack p are skipped and
            // appear in neither done nor failed.
            if (m.TryGetValue("items", out its) && its is ArrayList)
                foreach (object o in (ArrayList)its)
                {
                    Dictionary<string, object> it = o as Dictionary<string, object>;
                    if (it == null) continue;
                    string p = S(it, "p"); if (p.Length == 0) continue;
                    // An exception on one item becomes its failure text, so one bad path does not
                    // stop the batch.
                    string r; try { r = SetState(p, S(it, "s"), S(it, "id"), keep); } catch (Exception e) { r = e.Message; }
                    // For example, three items, one of them deleted since the scan, give done 2
                    // and failed {that path: "gone"}.
                    if (r == "ok") done++; else failed[p] = r;
                }
            return Obj("done", done, "failed", failed);
        }

        /// <summary>
        /// Reports attributes, placeholder state and error mark for one path, or exists false when
        /// its attributes cannot be read.
        /// </summary>
        private static Dictionary<string, object> Info(string path)
        {
            uint attrs = Native.GetFileAttributesW(path);
            if (attrs == Native.INVALID_FILE_ATTRIBUTES)
                return Obj("exists", false);
            bool dir = (attrs & Native.FILE_ATTRIBUTE_DIRECTORY) != 0;
            int[] pi = null;
            // If the open fails, pi stays null, so placeholder reads false and pin and insync read
            // -1.
            WithHandle(path, dir, delegate(IntPtr h) { pi = PlaceholderInfo(h); return 0; });
            bool err; lock (errorMarked) err = errorMarked.Contains(path);
            return Obj("exists", true, "attrs", (long)attrs, "dir", dir,
                "placeholder", pi != null,
                "pin", pi == null ? -1 : pi[0],
                "insync", pi == null ? -1 : pi[1],
                "online", (attrs & (Native.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS | Native.FILE_ATTRIBUTE_RECALL_ON_OPEN | (uint)FileAttributes.Offline)) != 0,
                "pinned", (attrs & Native.FILE_ATTRIBUTE_PINNED) != 0,
                "unpinned", (attrs & Native.FILE_ATTRIBUTE_UNPINNED) != 0,
                "error", err);
        }

        /// <summary>
        /// Creates a batch of placeholders under dir in one native call, each marked in sync with
        /// its identity, size and times. Identity buffers stay pinned for the duration of the call.
        /// </summary>
        private static Dictionary<string, object> CreatePlaceholders(Dictionary<string, object> m)
        {
            string dir = S(m, "dir");
            // A missing or non-array items field creates nothing.
            object o; if (!m.TryGetValue("items", out o) || !(o is ArrayList)) return Obj("created", 0);
            ArrayList items = (ArrayList)o;
            var ci = new Native.CF_PLACEHOLDER_CREATE_INFO[items.Count];
            // Every pin is recorded as soon as it is allocated, so the finally frees all of them
            // even if building a later entry throws.
            var pins = new List<GCHandle>();
            try
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // A non-object entry throws here, which fails the whole command.
                    Dictionary<string, object> e = (Dictionary<string, object>)items[i];
                    // An empty identity is replaced by "-", so every placeholder gets a non-empty
                    // identity.
                    byte[] idb = Encoding.UTF8.GetBytes(S(e, "id").Length > 0 ? S(e, "id") : "-");
                    GCHandle gh = GCHandle.Alloc(idb, GCHandleType.Pinned); pins.Add(gh);
                    long now = DateTime.UtcNow.ToFileTimeUtc();
                    // mtime is in milliseconds since the Unix epoch. A missing or non-positive
                    // value uses the current time, and all four timestamps get the same value.
                    long modified = L(e, "mtime") > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(L(e, "mtime")).UtcDateTime.ToFileTimeUtc() : now;
                    bool isDir = B(e, "dir");
                    ci[i] = new Native.CF_PLACEHOLDER_CREATE_INFO();
                    ci[i].RelativeFileName = S(e, "name");
                    ci[i].FsMetadata = new Native.CF_FS_METADATA();
                    ci[i].FsMetadata.CreationTime = modified; ci[i].FsMetadata.LastAccessTime = modified;
                    ci[i].FsMetadata.LastWriteTime = modified; ci[i].FsMetadata.ChangeTime = modified;
                    ci[i].FsMetadata.FileAttributes = isDir ? Native.FILE_ATTRIBUTE_DIRECTORY : Native.FILE_ATTRIBUTE_NORMAL;
                    // Directories always get size 0, whatever size is given.
                    ci[i].FsMetadata.FileSize = isDir ? 0 : L(e, "size");
                    ci[i].FileIdentity = gh.AddrOfPinnedObject();
                    ci[i].FileIdentityLength = (uint)idb.Length;
                    // Directories get on-demand population disabled, in line with the AlwaysFull
                    // population policy set in Register.
                    ci[i].Flags = Native.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC | (isDir ? Native.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION : 0);
                }
                uint processed;
                // processed counts the entries the call got through, reported separately from the
                // per-entry results.
                int hr = Native.CfCreatePlaceholders(dir, ci, (uint)ci.Length, Native.CF_CREATE_FLAG_NONE, out processed);
                // a path that already exists as a real file (e.g. written before the root
                // connected) is reported per entry; the rest are still created.
                var failed = new Dictionary<string, object>();
                // Failures are keyed by relative name and carry the hex result of each entry.
                for (int i = 0; i < ci.Length; i++)
                    if (ci[i].Result != 0) failed[ci[i].RelativeFileName] = "0x" + ci[i].Result.ToString("x8");
                // ok holds when the call succeeded or at least one entry did not fail. For
                // example, three entries with one already present give ok true and a failed map
                // with that one entry.
                return Obj("ok", hr == 0 || failed.Count < ci.Length, "created", (long)processed, "hr", "0x" + hr.ToString("x8"), "failed", failed);
            }
            finally { foreach (GCHandle gh in pins) gh.Free(); }
        }

        /// <summary>
        /// Drops the local data of the whole file (offset 0, length -1) synchronously and reports
        /// the HRESULT.
        /// </summary>
        private static Dictionary<string, object> Dehydrate(string path)
        {
            int hr = WithHandle(path, false, delegate(IntPtr h) { return Native.CfDehydratePlaceholder(h, 0, -1, Native.CF_DEHYDRATE_FLAG_NONE, IntPtr.Zero); });
            return Obj("ok", hr == 0, "hr", "0x" + hr.ToString("x8"));
        }

        /// <summary>
        /// Hydration can wait on this process's own fetch callback and on later data commands, so
        /// it runs on a pool thread. The reply only says it was queued, and the outcome arrives as
        /// a hydrated event.
        /// </summary>
        private static Dictionary<string, object> HydrateAsync(string path)
        {
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                int hr = WithHandle(path, false, delegate(IntPtr h) { return Native.CfHydratePlaceholder(h, 0, -1, Native.CF_HYDRATE_FLAG_NONE, IntPtr.Zero); });
                Send(Obj("ev", "hydrated", "path", path, "ok", hr == 0, "hr", "0x" + hr.ToString("x8")));
            });
            return Obj("queued", true);
        }

        /// <summary>
        /// Any pin value other than pinned or unpinned means unspecified. A missing path is treated
        /// as a file, and the open then fails.
        /// </summary>
        private static Dictionary<string, object> Pin(string path, string pin)
        {
            uint a = Native.GetFileAttributesW(path);
            bool dir = a != Native.INVALID_FILE_ATTRIBUTES && (a & Native.FILE_ATTRIBUTE_DIRECTORY) != 0;
            int p = pin == "pinned" ? Native.CF_PIN_STATE_PINNED : (pin == "unpinned" ? Native.CF_PIN_STATE_UNPINNED : Native.CF_PIN_STATE_UNSPECIFIED);
            // On a directory the pin state is applied recursively.
            int hr = WithHandle(path, dir, delegate(IntPtr h) { return Native.CfSetPinState(h, p, dir ? Native.CF_SET_PIN_FLAG_RECURSE : Native.CF_SET_PIN_FLAG_NONE, IntPtr.Zero); });
            return Obj("ok", hr == 0, "hr", "0x" + hr.ToString("x8"));
        }

        // ---------------- content server ----------------

        private static void OnFetch(IntPtr infoPtr, IntPtr paramsPtr)
        {
            // Exceptions must not escape into the native caller, so they are logged instead.
            try
            {
                var info = (Native.CF_CALLBACK_INFO)Marshal.PtrToStructure(infoPtr, typeof(Native.CF_CALLBACK_INFO));
                // The full path is the volume DOS name followed by the normalised path, e.g. C:
                // plus \root\a.txt.
                string vol = info.VolumeDosName != IntPtr.Zero ? Marshal.PtrToStringUni(info.VolumeDosName) : "";
                string rel = info.NormalizedPath != IntPtr.Zero ? Marshal.PtrToStringUni(info.NormalizedPath) : "";
                // The identity is decoded as UTF-8, the same encoding used when the placeholder
                // was created or converted.
                string identity = info.FileIdentity != IntPtr.Zero && info.FileIdentityLength > 0
                    ? Encoding.UTF8.GetString(ReadBytes(info.FileIdentity, (int)info.FileIdentityLength)) : "";
                var f = new Fetch { Path = vol + rel, ConnectionKey = info.ConnectionKey, TransferKey = info.TransferKey,
                    RequestKey = info.RequestKey, Size = info.FileSize };
                // Keys run f1, f2 and so on, and are assigned under the same lock that guards the
                // table.
                lock (fetches) { f.Key = "f" + (++fetchSeq); fetches[f.Key] = f; }
                // The callback returns right after announcing the fetch. Data is sent later by
                // data commands, using the stored keys.
                Send(Obj("ev", "fetch", "key", f.Key, "path", f.Path, "id", identity, "size", f.Size));
            }
            catch (Exception e) { Log("fetch callback: " + e.Message); }
        }

        /// <summary>
        /// Finds the fetch by transfer key, removes it and tells the peer. An unknown transfer
        /// sends nothing.
        /// </summary>
        private static void OnCancel(IntPtr infoPtr, IntPtr paramsPtr)
        {
            try
            {
                Native.CF_CALLBACK_INFO info = (Native.CF_CALLBACK_INFO)Marshal.PtrToStructure(infoPtr, typeof(Native.CF_CALLBACK_INFO));
                string key = null;
                lock (fetches)
                {
                    // If several entries share the transfer key, the last one enumerated is the
                    // one removed.
                    foreach (var kv in fetches) if (kv.Value.TransferKey == info.TransferKey) key = kv.Key;
                    if (key != null) fetches.Remove(key);
                }
                if (key != null) Send(Obj("ev", "cancel", "key", key));
            }
            catch (Exception e) { Log("cancel callback: " + e.Message); }
        }

        private static byte[] ReadBytes(IntPtr p, int n)
        {
            // Copies n bytes of native memory into a new managed array.
            byte[] b = new byte[n]; Marshal.Copy(p, b, 0, n); return b;
        }

        /// <summary>
        /// Issues one TRANSFER_DATA operation for the fetch with the given range and completion
        /// status, and returns the HRESULT from CfExecute.
        /// </summary>
        private static int Transfer(Fetch f, byte[] buf, int len, long offset, int status)
        {
            var op = new Native.CF_OPERATION_INFO();
            op.StructSize = (uint)Marshal.SizeOf(typeof(Native.CF_OPERATION_INFO));
            op.Type = Native.CF_OPERATION_TYPE_TRANSFER_DATA;
            op.ConnectionKey = f.ConnectionKey; op.TransferKey = f.TransferKey; op.RequestKey = f.RequestKey;
            // A null buffer is replaced by one byte so there is something to pin. The pin lasts
            // only for the CfExecute call.
            GCHandle gh = GCHandle.Alloc(buf ?? new byte[1], GCHandleType.Pinned);
            try
            {
                var data = new Native.CF_OPERATION_PARAMETERS_TRANSFER_DATA();
                data.ParamSize = (uint)Marshal.SizeOf(typeof(Native.CF_OPERATION_PARAMETERS_TRANSFER_DATA));
                data.CompletionStatus = status;
                data.Buffer = gh.AddrOfPinnedObject();
                data.Offset = offset;
                data.Length = len;
                return Native.CfExecute(ref op, ref data);
            }
            finally { gh.Free(); }
        }

        /// <summary>
        /// Answers a fetch from the local file named in file. With fail set, or with no file, it
        /// reports failure. Otherwise it sends what is available and keeps the fetch open until
        /// every byte has gone out.
        /// </summary>
        private static Dictionary<string, object> Data(Dictionary<string, object> m)
        {
            string key = S(m, "key");
            Fetch f;
            // An unknown or already finished key gives ok false.
            lock (fetches) { if (!fetches.TryGetValue(key, out f)) return Obj("ok", false, "error", "no such fetch"); }

            if (B(m, "fail") || S(m, "file").Length == 0)
            {
                // The failure status goes out for a 4 KiB range at offset 0, and the fetch is then
                // dropped.
                Transfer(f, new byte[4096], 4096, 0, unchecked((int)0xC0000001));
                lock (fetches) fetches.Remove(key);
                return Obj("failed", true);
            }

            bool done = B(m, "done");
            // have is how many bytes the local file holds so far. done means the full Size is
            // available.
            long have = done ? f.Size : L(m, "have");
            // only send whole 4 KiB blocks until told the file is complete
            long send = done ? f.Size : (have / 4096L) * 4096L;
            const int CHUNK = 1024 * 1024;
            byte[] buf = new byte[CHUNK];
            // Opened with ReadWrite and Delete sharing, so the writer can keep appending or
            // replacing the file while it is read.
            using (var fs = new FileStream(S(m, "file"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                while (f.Sent < send)
                {
                    // Each pass reads at most 1 MiB, starting at Sent.
                    int want = (int)Math.Min(CHUNK, send - f.Sent);
                    fs.Position = f.Sent;
                    int got = 0;
                    // Keeps reading until the chunk is full or the file ends.
                    while (got < want) { int r = fs.Read(buf, got, want - got); if (r <= 0) break; got += r; }
                    // A short or empty read means the source file is still growing. Until done, only
                    // its whole 4 KiB blocks go out short of the file's end; the loop stops and the
                    // next command resumes from f.Sent.
                    if (!done && f.Sent + got < f.Size) got -= got % 4096;
                    // Nothing left after rounding ends this call with Sent unchanged.
                    if (got <= 0) break;
                    // The offset is always Sent, so the chunks land back to back.
                    int hr = Transfer(f, buf, got, f.Sent, Native.STATUS_SUCCESS);
                    if (hr != 0)
                    {
                        // A failed transfer drops the fetch, and later data commands for it get no
                        // such fetch.
                        lock (fetches) fetches.Remove(key);
                        return Obj("ok", false, "hr", "0x" + hr.ToString("x8"));
                    }
                    f.Sent += got;
                }
            }
            // After a partial send the fetch stays registered so later commands continue. For
            // example, Size 20000 and have 10000 leave Sent 8192 with the entry kept.
            if (done || f.Sent >= f.Size) lock (fetches) fetches.Remove(key);
            return Obj("sent", f.Sent);
        }

        // ---------------- local change watcher ----------------

        private static FileSystemWatcher watcher;

        /// <summary>
        /// Watches attribute changes under the root, so pinning or unpinning in Explorer is acted
        /// on. A failure is logged and leaves watcher null.
        /// </summary>
        private static void StartWatcher()
        {
            try
            {
                watcher = new FileSystemWatcher(rootPath);
                watcher.IncludeSubdirectories = true;
                watcher.NotifyFilter = NotifyFilters.Attributes;
                watcher.InternalBufferSize = 32 * 1024;
                // The handler runs on a watcher thread, not in the command loop.
                watcher.Changed += delegate(object s, FileSystemEventArgs e) { OnAttr(e.FullPath); };
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log("watcher: " + e.Message); }
        }

        /// <summary>
        /// Reacts to pin attributes on files. An unpinned file that still has local data is
        /// dehydrated now and reported. A pinned file that is online only is hydrated in the
        /// background.
        /// </summary>
        private static void OnAttr(string path)
        {
            uint a = Native.GetFileAttributesW(path);
            // Directories are ignored, and so are paths that have vanished.
            if (a == Native.INVALID_FILE_ATTRIBUTES || (a & Native.FILE_ATTRIBUTE_DIRECTORY) != 0) return;
            bool online = (a & (Native.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS | Native.FILE_ATTRIBUTE_RECALL_ON_OPEN | (uint)FileAttributes.Offline)) != 0;
            if ((a & Native.FILE_ATTRIBUTE_UNPINNED) != 0 && !online)
            {
                // Runs synchronously on the watcher thread, and the result goes out as a
                // dehydrated event.
                int hr = WithHandle(path, false, delegate(IntPtr h) { return Native.CfDehydratePlaceholder(h, 0, -1, Native.CF_DEHYDRATE_FLAG_NONE, IntPtr.Zero); });
                Send(Obj("ev", "dehydrated", "path", path, "ok", hr == 0, "hr", "0x" + hr.ToString("x8")));
            }
            else if ((a & Native.FILE_ATTRIBUTE_PINNED) != 0 && online)
            {
                // The queued reply is discarded here. The outcome arrives later as a hydrated
                // event.
                HydrateAsync(path);
            }
        }
    }
}
