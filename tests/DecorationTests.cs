using System;
using System.IO;
using System.Text;
using Xunit;

namespace VelsaVan.Shell.Tests
{
    public class DecorationTests
    {
        private const string Clsid = "{9092F20E-2FC9-44E8-B192-F9FC64CF9E84}";

        /// <summary>The values of an HKCU key as Mono's registry stores them, or null when there is no such key.</summary>
        private static string CurrentUserKey(string home, string key)
        {
            string file = Path.Combine(home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        private static bool Writable(string dir) { return (File.GetUnixFileMode(dir) & UnixFileMode.UserWrite) != 0; }

        /// <summary>A registered root holding an in-sync file with data, an online-only file and a folder placeholder.</summary>
        private static string Populate(Shell sh)
        {
            string root = Path.Combine(sh.Home, "Cloud");
            sh.Call(new { cmd = "register", path = root, account = "a" });
            sh.Call(new { cmd = "placeholders", dir = root, items = new object[] { new { name = "online.bin", id = "o", size = 100 }, new { name = "Sub", id = "s", dir = true } } });
            File.WriteAllText(Path.Combine(root, "kept.txt"), "kept");
            sh.Call(new { cmd = "state", items = new[] { new { p = Path.Combine(root, "kept.txt"), s = "synced", id = "k" } } });
            return root;
        }

        /// <summary>Placeholders are plain again, the online-only one is gone and counted in .velsavan-reset.</summary>
        private static void AssertReverted(Shell sh, string root)
        {
            Assert.False(File.Exists(Path.Combine(root, "online.bin")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "kept.txt")));
            Assert.False(sh.Call(new { cmd = "info", path = Path.Combine(root, "kept.txt") }).GetProperty("placeholder").GetBoolean());
            Assert.False(sh.Call(new { cmd = "info", path = Path.Combine(root, "Sub") }).GetProperty("placeholder").GetBoolean());
            Assert.Equal("online-only files removed: 1", File.ReadAllText(Path.Combine(root, ".velsavan-reset")));
        }

        [Fact]
        public void FolderIconOnAndOff()
        {
            using (var sh = new Shell())
            {
                string dir = Path.Combine(sh.Home, "Cloud"), ini = Path.Combine(dir, "desktop.ini");
                Directory.CreateDirectory(dir);
                Assert.True(sh.Call(new { cmd = "folder", path = dir, icon = "/app.ico", on = true }).GetProperty("ok").GetBoolean());
                string text = File.ReadAllText(ini, Encoding.Unicode);
                Assert.Contains("IconResource=/app.ico,0\r\n", text);
                Assert.Contains("; VelsaVan folder icon", text);
                Assert.False(Writable(dir));

                Assert.Equal(ini, sh.Call(new { cmd = "folder", path = dir, on = false }).GetProperty("ini").GetString());
                Assert.False(File.Exists(ini));
                Assert.True(Writable(dir));

                File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconResource=other.ico,0\r\n");
                sh.Call(new { cmd = "folder", path = dir, on = false });
                Assert.True(File.Exists(ini));

                var reply = sh.Call(new { cmd = "folder", path = Path.Combine(dir, "missing"), on = true });
                Assert.False(reply.GetProperty("ok").GetBoolean());
                Assert.Equal("no such folder", reply.GetProperty("error").GetString());
            }
        }

        [Fact]
        public void NavPaneOnAndOff()
        {
            using (var sh = new Shell())
            {
                string dir = Path.Combine(sh.Home, "Cloud"), clsidKey = @"Software\Classes\CLSID\" + Clsid;
                string hide = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
                Assert.Equal(Clsid, sh.Call(new { cmd = "navpane", path = dir, icon = "/app.ico", on = true }).GetProperty("clsid").GetString());
                Assert.Contains(dir, CurrentUserKey(sh.Home, clsidKey + @"\Instance\InitPropertyBag"));
                Assert.Contains("/app.ico,0", CurrentUserKey(sh.Home, clsidKey + @"\DefaultIcon"));
                Assert.NotNull(CurrentUserKey(sh.Home, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + Clsid));
                Assert.Contains(Clsid, CurrentUserKey(sh.Home, hide));

                Assert.True(sh.Call(new { cmd = "navpane", on = false }).GetProperty("removed").GetBoolean());
                Assert.Null(CurrentUserKey(sh.Home, clsidKey));
                Assert.Null(CurrentUserKey(sh.Home, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + Clsid));
                Assert.DoesNotContain(Clsid, CurrentUserKey(sh.Home, hide));
            }
        }

        [Fact]
        public void UnregisterWithRevertRevertsTheTree()
        {
            using (var sh = new Shell())
            {
                string root = Populate(sh);
                var reply = sh.Call(new { cmd = "unregister", path = root, revert = true });
                Assert.Equal(1, reply.GetProperty("removed").GetInt32());
                Assert.Equal(1, reply.GetProperty("onlineRemoved").GetInt32());
                AssertReverted(sh, root);
            }
        }

        [Fact]
        public void CleanupRemovesRootsIconsAndNavPane()
        {
            string home = Shell.NewHome(), root;
            using (var sh = new Shell(home))
            {
                root = Populate(sh);
                sh.Call(new { cmd = "folder", path = root, icon = "/app.ico", on = true });
                sh.Call(new { cmd = "navpane", path = root, icon = "/app.ico", on = true });
                sh.Call(new { cmd = "quit" });
            }
            var (code, output) = Shell.Run(home, "cleanup", "--revert");
            Assert.Equal(0, code);
            Assert.Equal("removed VelsaVan!S-0!a " + root + "\n", output, StringComparer.OrdinalIgnoreCase);
            Assert.Equal("", Shell.Run(home, "list").Output);
            Assert.Null(CurrentUserKey(home, @"Software\Classes\CLSID\" + Clsid));
            Assert.False(File.Exists(Path.Combine(root, "desktop.ini")));
            using (var sh = new Shell(home)) AssertReverted(sh, root);
        }
    }
}
