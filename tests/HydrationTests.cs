using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

namespace VelsaVan.Shell.Tests
{
    public class HydrationTests
    {
        /// <summary>A serving shell with a registered root that holds an online-only placeholder "f.bin" of 10000 bytes.</summary>
        private static Shell Start(out string root, out string source, Dictionary<string, string> env = null)
        {
            var sh = new Shell(null, env);
            root = Path.Combine(sh.Home, "Cloud");
            source = Path.Combine(sh.Home, "source.bin");
            var data = new byte[10000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(source, data);
            Assert.True(sh.Call(new { cmd = "register", path = root, account = "a" }).GetProperty("connected").GetBoolean());
            Assert.Equal(1, sh.Call(new { cmd = "placeholders", dir = root, items = new[] { new { name = "f.bin", id = "id-f", size = 10000 } } }).GetProperty("created").GetInt32());
            return sh;
        }

        private static JsonElement Fetch(Shell sh, string path)
        {
            Assert.True(sh.Call(new { cmd = "hydrate", path }).GetProperty("queued").GetBoolean());
            return sh.Event("fetch");
        }

        [Fact]
        public void HydrateFetchesTheDataInBlocks()
        {
            using (var sh = Start(out string root, out string source))
            {
                string path = Path.Combine(root, "f.bin");
                var fetch = Fetch(sh, path);
                string key = fetch.GetProperty("key").GetString();
                Assert.Equal(path, fetch.GetProperty("path").GetString());
                Assert.Equal("id-f", fetch.GetProperty("id").GetString());
                Assert.Equal(10000, fetch.GetProperty("size").GetInt64());

                Assert.Equal(4096, sh.Call(new { cmd = "data", key, file = source, have = 5000 }).GetProperty("sent").GetInt64());
                // the client says 9000 bytes are there, but only 6000 can be read yet: no partial block goes out
                string part = Path.Combine(sh.Home, "part.bin");
                File.WriteAllBytes(part, File.ReadAllBytes(source)[..6000]);
                Assert.Equal(4096, sh.Call(new { cmd = "data", key, file = part, have = 9000 }).GetProperty("sent").GetInt64());
                Assert.Equal(10000, sh.Call(new { cmd = "data", key, file = source, done = true }).GetProperty("sent").GetInt64());
                var hydrated = sh.Event("hydrated");
                Assert.Equal(path, hydrated.GetProperty("path").GetString());
                Assert.True(hydrated.GetProperty("ok").GetBoolean());
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(path));
                Assert.False(sh.Call(new { cmd = "info", path }).GetProperty("online").GetBoolean());
            }
        }

        [Fact]
        public void FailedDataFailsTheHydrationAndForgetsTheKey()
        {
            using (var sh = Start(out string root, out string source))
            {
                string key = Fetch(sh, Path.Combine(root, "f.bin")).GetProperty("key").GetString();
                Assert.True(sh.Call(new { cmd = "data", key, fail = true }).GetProperty("failed").GetBoolean());
                Assert.False(sh.Event("hydrated").GetProperty("ok").GetBoolean());
                Assert.True(sh.Call(new { cmd = "info", path = Path.Combine(root, "f.bin") }).GetProperty("online").GetBoolean());

                var reply = sh.Call(new { cmd = "data", key, file = source, done = true });
                Assert.False(reply.GetProperty("ok").GetBoolean());
                Assert.Equal("no such fetch", reply.GetProperty("error").GetString());
            }
        }

        [Fact]
        public void UnansweredFetchIsCanceled()
        {
            var env = new Dictionary<string, string> { ["CFSTUB_FETCH_TIMEOUT"] = "2" };
            using (var sh = Start(out string root, out string source, env))
            {
                string key = Fetch(sh, Path.Combine(root, "f.bin")).GetProperty("key").GetString();
                Assert.Equal(key, sh.Event("cancel").GetProperty("key").GetString());
                Assert.False(sh.Event("hydrated").GetProperty("ok").GetBoolean());
                Assert.Equal("no such fetch", sh.Call(new { cmd = "data", key, file = source, done = true }).GetProperty("error").GetString());
            }
        }

        [Fact]
        public void WatcherHydratesPinnedAndDehydratesUnpinnedFiles()
        {
            using (var sh = Start(out string root, out string source))
            {
                string online = Path.Combine(root, "f.bin");
                sh.Call(new { cmd = "pin", path = online, pin = "pinned" });
                Assert.Equal(online, sh.Event("fetch").GetProperty("path").GetString());

                string local = Path.Combine(root, "local.txt");
                File.WriteAllText(local, "held here");
                sh.Call(new { cmd = "state", items = new[] { new { p = local, s = "synced", id = "l" } } });
                sh.Call(new { cmd = "pin", path = local, pin = "unpinned" });
                var dehydrated = sh.Event("dehydrated");
                Assert.Equal(local, dehydrated.GetProperty("path").GetString());
                Assert.True(dehydrated.GetProperty("ok").GetBoolean());
                Assert.True(sh.Call(new { cmd = "info", path = local }).GetProperty("online").GetBoolean());
            }
        }
    }
}
