using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace VelsaVan.Shell.Tests
{
    public class PlaceholderTests : IDisposable
    {
        private readonly Shell sh = new Shell();
        private readonly string dir;

        public PlaceholderTests()
        {
            dir = Path.Combine(sh.Home, "Cloud");
            Directory.CreateDirectory(dir);
        }

        public void Dispose() { sh.Dispose(); }

        private JsonElement Info(string path) { return sh.Call(new { cmd = "info", path }); }

        /// <summary>A plain file with data, made an in-sync placeholder by a scan.</summary>
        private string Synced(string name, string text = "some data")
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            Assert.Equal(1, sh.Call(new { cmd = "state", items = new[] { new { p = path, s = "synced", id = name } } }).GetProperty("done").GetInt32());
            return path;
        }

        private JsonElement State(string path, string s, bool keep = false)
        {
            return sh.Call(new { cmd = "state", keep, errorIcon = "/err.ico", items = new[] { new { p = path, s, id = "x" } } });
        }

        [Fact]
        public void PlaceholdersAreOnlineOnlyFilesAndFolders()
        {
            File.WriteAllText(Path.Combine(dir, "taken.txt"), "mine");
            var reply = sh.Call(new
            {
                cmd = "placeholders", dir,
                items = new object[]
                {
                    new { name = "a.txt", id = "id-a", size = 10000, mtime = 1700000000000L },
                    new { name = "taken.txt", id = "id-t", size = 3 },
                    new { name = "Sub", id = "id-s", dir = true },
                },
            });
            Assert.True(reply.GetProperty("ok").GetBoolean());
            Assert.Equal(3, reply.GetProperty("created").GetInt32());
            Assert.Equal("0x800700b7", reply.GetProperty("hr").GetString());
            Assert.Equal("0x800700b7", reply.GetProperty("failed").GetProperty("taken.txt").GetString());
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "taken.txt")));

            var file = new FileInfo(Path.Combine(dir, "a.txt"));
            Assert.Equal(10000, file.Length);
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000L).UtcDateTime, file.LastWriteTimeUtc);
            var info = Info(file.FullName);
            Assert.True(info.GetProperty("placeholder").GetBoolean());
            Assert.True(info.GetProperty("online").GetBoolean());
            Assert.Equal(1, info.GetProperty("insync").GetInt32());
            Assert.Equal(0, info.GetProperty("pin").GetInt32());

            info = Info(Path.Combine(dir, "Sub"));
            Assert.True(info.GetProperty("dir").GetBoolean());
            Assert.True(info.GetProperty("placeholder").GetBoolean());
            Assert.False(info.GetProperty("online").GetBoolean());

            Assert.Equal(0, sh.Call(new { cmd = "placeholders", dir, items = "none" }).GetProperty("created").GetInt32());
        }

        [Fact]
        public void InfoOfPlainFileFolderAndMissingPath()
        {
            string plain = Path.Combine(dir, "plain.txt");
            File.WriteAllText(plain, "x");
            var info = Info(plain);
            Assert.True(info.GetProperty("exists").GetBoolean());
            Assert.Equal(0x80, info.GetProperty("attrs").GetInt64());
            Assert.False(info.GetProperty("placeholder").GetBoolean());
            Assert.Equal(-1, info.GetProperty("pin").GetInt32());
            Assert.Equal(-1, info.GetProperty("insync").GetInt32());
            Assert.False(info.GetProperty("online").GetBoolean());
            Assert.False(info.GetProperty("error").GetBoolean());

            info = Info(dir);
            Assert.True(info.GetProperty("dir").GetBoolean());
            Assert.False(info.GetProperty("placeholder").GetBoolean());

            info = Info(Path.Combine(dir, "missing"));
            Assert.False(info.GetProperty("exists").GetBoolean());
            Assert.False(info.TryGetProperty("attrs", out _));
        }

        [Fact]
        public void StateSyncedModifiedExcludedAndKeep()
        {
            string path = Synced("doc.txt");
            var info = Info(path);
            Assert.True(info.GetProperty("placeholder").GetBoolean());
            Assert.Equal(1, info.GetProperty("insync").GetInt32());
            Assert.False(info.GetProperty("online").GetBoolean());

            State(path, "modified");
            Assert.Equal(0, Info(path).GetProperty("insync").GetInt32());

            State(path, "excluded");
            info = Info(path);
            Assert.Equal(3, info.GetProperty("pin").GetInt32());
            Assert.Equal(1, info.GetProperty("insync").GetInt32());

            // Leaving excluded with keep pins it; keep also pins an unspecified file.
            State(path, "synced", keep: true);
            Assert.Equal(1, Info(path).GetProperty("pin").GetInt32());
            string other = Synced("other.txt");
            State(other, "synced", keep: true);
            Assert.True(Info(other).GetProperty("pinned").GetBoolean());
        }

        [Fact]
        public void StateErrorMarkGoneAndSkippedEntries()
        {
            string path = Synced("bad.txt");
            State(path, "error");
            var info = Info(path);
            Assert.True(info.GetProperty("error").GetBoolean());
            Assert.Equal(0, info.GetProperty("insync").GetInt32());
            State(path, "synced");
            Assert.False(Info(path).GetProperty("error").GetBoolean());

            string gone = Path.Combine(dir, "gone.txt");
            var reply = sh.Call(new { cmd = "state", items = new object[] { new { p = gone, s = "synced" }, new { s = "synced" }, new { p = path, s = "synced" } } });
            Assert.Equal(1, reply.GetProperty("done").GetInt32());
            Assert.Equal("gone", reply.GetProperty("failed").GetProperty(gone).GetString());
            Assert.Single(reply.GetProperty("failed").EnumerateObject());
        }

        [Fact]
        public void PinSetsTheStateAndReachesIntoFolders()
        {
            string path = Synced("p.txt");
            sh.Call(new { cmd = "pin", path, pin = "pinned" });
            Assert.True(Info(path).GetProperty("pinned").GetBoolean());
            sh.Call(new { cmd = "pin", path, pin = "unpinned" });
            var info = Info(path);
            Assert.True(info.GetProperty("unpinned").GetBoolean());
            Assert.Equal(2, info.GetProperty("pin").GetInt32());
            Assert.True(sh.Call(new { cmd = "pin", path, pin = "whatever" }).GetProperty("ok").GetBoolean());
            Assert.Equal(0, Info(path).GetProperty("pin").GetInt32());

            sh.Call(new { cmd = "placeholders", dir, items = new[] { new { name = "Sub", id = "s", dir = true } } });
            sh.Call(new { cmd = "placeholders", dir = Path.Combine(dir, "Sub"), items = new[] { new { name = "deep.txt", id = "d", dir = false } } });
            Assert.True(sh.Call(new { cmd = "pin", path = dir, pin = "pinned" }).GetProperty("ok").GetBoolean());
            Assert.True(Info(Path.Combine(dir, "Sub", "deep.txt")).GetProperty("pinned").GetBoolean());
            Assert.True(Info(path).GetProperty("pinned").GetBoolean());
        }

        [Fact]
        public void DehydrateFreesAnInSyncFileAndRefusesPinnedOrModified()
        {
            string path = Synced("big.txt", "0123456789");
            var reply = sh.Call(new { cmd = "dehydrate", path });
            Assert.True(reply.GetProperty("ok").GetBoolean());
            Assert.True(Info(path).GetProperty("online").GetBoolean());
            Assert.Equal(new byte[10], File.ReadAllBytes(path));

            string modified = Synced("mod.txt");
            State(modified, "modified");
            reply = sh.Call(new { cmd = "dehydrate", path = modified });
            Assert.False(reply.GetProperty("ok").GetBoolean());
            Assert.Equal("0x80070179", reply.GetProperty("hr").GetString());

            string pinned = Synced("pin.txt");
            sh.Call(new { cmd = "pin", path = pinned, pin = "pinned" });
            reply = sh.Call(new { cmd = "dehydrate", path = pinned });
            Assert.False(reply.GetProperty("ok").GetBoolean());
            Assert.Equal("0x80070188", reply.GetProperty("hr").GetString());
            Assert.Equal("some data", File.ReadAllText(pinned));

            Assert.False(sh.Call(new { cmd = "dehydrate", path = Path.Combine(dir, "missing") }).GetProperty("ok").GetBoolean());
        }
    }
}
