using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VelsaVan.Shell.Tests
{
    public class BasicsTests
    {
        [Fact]
        public void VersionPrintsTheVersion()
        {
            var (code, output) = Shell.Run(Shell.NewHome(), "version");
            Assert.Equal(0, code);
            Assert.Equal("1.0.0\n", output);
        }

        [Fact]
        public void ListOnAnEmptyRegistryPrintsNothing()
        {
            var (code, output) = Shell.Run(Shell.NewHome(), "list");
            Assert.Equal(0, code);
            Assert.Equal("", output);
        }

        [Fact]
        public void ServeGreetsAnswersAndQuits()
        {
            using (var sh = new Shell())
            {
                var hello = sh.Event("hello");
                Assert.Equal("1.0.0", hello.GetProperty("version").GetString());
                Assert.Equal(sh.Proc.Id, hello.GetProperty("pid").GetInt32());
                Assert.Equal("S-0", hello.GetProperty("sid").GetString());

                Assert.True(sh.Call(new { cmd = "ping" }).GetProperty("pong").GetBoolean());
                Assert.Equal(0, sh.Call(new { cmd = "list" }).GetProperty("roots").GetArrayLength());
                var unknown = sh.Call(new { cmd = "fly" });
                Assert.False(unknown.GetProperty("ok").GetBoolean());
                Assert.Equal("unknown command", unknown.GetProperty("error").GetString());

                sh.SendLine("{not json");
                Assert.Equal("bad json", sh.Event("error").GetProperty("msg").GetString());
                Assert.True(sh.Call(new { cmd = "ping" }).GetProperty("ok").GetBoolean());

                Assert.True(sh.Call(new { cmd = "quit" }).GetProperty("ok").GetBoolean());
                Assert.True(sh.Proc.WaitForExit(10000));
                Assert.Equal(0, sh.Proc.ExitCode);
            }
        }

        [Fact]
        public void EndOfInputEndsServe()
        {
            using (var sh = new Shell())
            {
                sh.Event("hello");
                sh.Proc.StandardInput.Close();
                Assert.True(sh.Proc.WaitForExit(10000));
                Assert.Equal(0, sh.Proc.ExitCode);
            }
        }

        /// <summary>Eight seconds after the last command the working set is trimmed: the pages the process had touched leave memory.</summary>
        [Fact]
        public void QuietSpellTrimsTheWorkingSet()
        {
            using (var sh = new Shell())
            {
                sh.Call(new { cmd = "list" });
                long before = RssFile(sh.Proc.Id);
                Thread.Sleep(11000);
                Assert.True(RssFile(sh.Proc.Id) < before / 2, "working set not trimmed");
            }
        }

        private static long RssFile(int pid)
        {
            return long.Parse(Regex.Match(File.ReadAllText("/proc/" + pid + "/status"), @"RssFile:\s+(\d+)").Groups[1].Value);
        }
    }
}
