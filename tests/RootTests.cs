/*
 * Tests how roots are registered, listed and removed by sending JSON commands to the shell's serve
 * mode through Shell.Call. Each test uses a fresh temporary home, so the registry starts empty.
 * Roots sends a list command and returns the reply's roots array, which the tests check after each
 * change. One test quits serve mode and then runs the one-shot list command against the same home
 * to confirm the root is still there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace VelsaVan.Shell.Tests
{
    public class RootTests
    {
        private static JsonElement[] Roots(Shell sh)
        {
            return sh.Call(new { cmd = "list" }).GetProperty("roots").EnumerateArray().ToArray();
        }

        [Fact]
        public void RegisterConnectsAndListsTheRoot()
        {
            string home = Shell.NewHome(), root = Path.Combine(home, "Cloud");
            using (var sh = new Shell(home))
            {
                var reply = sh.Call(new { cmd = "register", path = root, account = "ann!b", name = "Cloud", icon = "/x.ico", version = "2.0", trash = "https://example.invalid/trash" });
                Assert.True(reply.GetProperty("ok").GetBoolean());
                // The expected id shows the account's ! turned into _, so ann!b becomes ann_b.
                Assert.Equal("VelsaVan!S-0!ann_b", reply.GetProperty("id").GetString());
                Assert.True(reply.GetProperty("fresh").GetBoolean());
                Assert.True(reply.GetProperty("connected").GetBoolean());
                Assert.True(Directory.Exists(root));

                var listed = Assert.Single(Roots(sh));
                // Mono's registry gives key names back in lower case.
                Assert.Equal("VelsaVan!S-0!ann_b", listed.GetProperty("id").GetString(), StringComparer.OrdinalIgnoreCase);
                Assert.Equal(root, listed.GetProperty("path").GetString());
                // Serve mode is ended here so that the one-shot run below reads the same home on
                // its own.
                sh.Call(new { cmd = "quit" });
            }
            var (code, output) = Shell.Run(home, "list");
            Assert.Equal(0, code);
            // Trimming the trailing newline keeps it out of the last column, so that column equals
            // the root path exactly.
            string[] columns = output.TrimEnd('\n').Split('\t');
            Assert.Equal("VelsaVan!S-0!ann_b", columns[0], StringComparer.OrdinalIgnoreCase);
            // columns[0] serves as its own expected value because its case was already checked
            // loosely above.
            Assert.Equal(new[] { columns[0], root }, columns);
        }

        [Fact]
        public void OnlyOneRootOfOursStays()
        {
            string home = Shell.NewHome();
            using (var sh = new Shell(home))
            {
                sh.Call(new { cmd = "register", path = Path.Combine(home, "A"), account = "a" });
                sh.Call(new { cmd = "register", path = Path.Combine(home, "B"), account = "b" });
                // Registering B after A leaves only B listed, so a new registration replaces the
                // earlier root.
                var listed = Assert.Single(Roots(sh));
                Assert.Equal(Path.Combine(home, "B"), listed.GetProperty("path").GetString());
            }
        }

        [Fact]
        public void UnregisterRemovesTheGivenOrCurrentRoot()
        {
            string home = Shell.NewHome(), root = Path.Combine(home, "Cloud");
            using (var sh = new Shell(home))
            {
                sh.Call(new { cmd = "register", path = root, account = "a" });
                Assert.Equal(1, sh.Call(new { cmd = "unregister", path = root }).GetProperty("removed").GetInt32());
                Assert.Empty(Roots(sh));

                sh.Call(new { cmd = "register", path = root, account = "a" });
                // With no path given, unregister removes the current root.
                Assert.Equal(1, sh.Call(new { cmd = "unregister" }).GetProperty("removed").GetInt32());
                Assert.Empty(Roots(sh));
            }
        }

        [Fact]
        public void RegisterWithoutPathFailsAndServeGoesOn()
        {
            using (var sh = new Shell())
            {
                var reply = sh.Call(new { cmd = "register", path = "", account = "a" });
                Assert.False(reply.GetProperty("ok").GetBoolean());
                Assert.NotEmpty(reply.GetProperty("error").GetString());
                // The ping reply shows that serve mode still reads commands after a failed one.
                Assert.True(sh.Call(new { cmd = "ping" }).GetProperty("pong").GetBoolean());
                Assert.Empty(Roots(sh));
            }
        }
    }
}
