using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// Every run reads the pages of its own process; runs side by side would share them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelsaVan.Shell.Tests
{
    /// <summary>
    /// The built exe under mono, started as the sync client starts it, with its registry and HOME
    /// in a temporary folder. Serve mode speaks JSON lines; events that come before a reply are
    /// kept for Event.
    /// </summary>
    public sealed class Shell : IDisposable
    {
        public static readonly string Exe = FindExe();
        public readonly string Home;
        public readonly Process Proc;
        private readonly BlockingCollection<JsonElement> lines = new BlockingCollection<JsonElement>();
        private readonly List<JsonElement> events = new List<JsonElement>();
        private int rid;

        public Shell(string home = null, Dictionary<string, string> env = null)
        {
            Home = home ?? NewHome();
            Proc = Start(Home, env, "serve");
            Proc.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(JsonDocument.Parse(e.Data).RootElement.Clone()); else lines.CompleteAdding(); };
            Proc.BeginOutputReadLine();
        }

        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "vvshell-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        private static string FindExe()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "VelsaVan.Shell.csproj"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "src", "bin", "Debug", "net48", "VelsaVan.Shell.exe");
        }

        private static Process Start(string home, Dictionary<string, string> env, params string[] args)
        {
            var psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Exe);
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
            psi.Environment["HOME"] = home;
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        /// <summary>A one-shot command: its exit code and output.</summary>
        public static (int Code, string Output) Run(string home, params string[] args)
        {
            using (Process p = Start(home, null, args))
            {
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                return (p.ExitCode, output);
            }
        }

        public void SendLine(string line) { Proc.StandardInput.Write(line + "\n"); Proc.StandardInput.Flush(); }

        /// <summary>Sends one command with a fresh rid and returns its reply.</summary>
        public JsonElement Call(object command)
        {
            var m = JsonSerializer.SerializeToElement(command).Deserialize<Dictionary<string, object>>();
            string id = "r" + (++rid);
            m["rid"] = id;
            SendLine(JsonSerializer.Serialize(m));
            while (true)
            {
                JsonElement e = Next(30);
                if (e.GetProperty("ev").GetString() == "reply" && e.GetProperty("rid").GetString() == id) return e;
                events.Add(e);
            }
        }

        /// <summary>The first event of that kind not yet taken, waiting up to the given seconds.</summary>
        public JsonElement Event(string ev, int seconds = 30)
        {
            while (true)
            {
                int i = events.FindIndex(e => e.GetProperty("ev").GetString() == ev);
                if (i >= 0) { JsonElement found = events[i]; events.RemoveAt(i); return found; }
                events.Add(Next(seconds));
            }
        }

        private JsonElement Next(int seconds)
        {
            Assert.True(lines.TryTake(out JsonElement e, seconds * 1000), "no line from the shell in time");
            return e;
        }

        public void Dispose()
        {
            try { if (!Proc.HasExited) { Proc.StandardInput.Close(); if (!Proc.WaitForExit(10000)) Proc.Kill(); } } catch { }
            Proc.Dispose();
        }
    }
}
