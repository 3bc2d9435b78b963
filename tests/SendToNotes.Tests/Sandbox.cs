using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SendToNotes.Tests
{
    // A copy of the built SendToNotes.exe with its own config file and its own HOME (and so its
    // own registry), run under mono as its users start it. Needs an X display for the message boxes.
    sealed class Sandbox : IDisposable
    {
        static readonly string RepoRoot = FindRepoRoot();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sendtonotes-" + Guid.NewGuid().ToString("N"));
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Briefcase { get { return Path.Combine(Root, "briefcase") + "/"; } }

        // LocalbriefcasePathOverride names this sandbox's briefcase folder, or is left empty. A
        // setting given as null is left out of the config file.
        public Sandbox(bool briefcaseOverride = true, string noteName = "", string newNoteEachTime = "false")
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Briefcase);
            string built = Path.Combine(RepoRoot, "src", "bin", Configuration(), "net48");
            foreach (string file in new[] { "SendToNotes.exe", "libCEUTIL.Dll.so" })
                File.Copy(Path.Combine(built, file), Path.Combine(Root, file));
            string settings = "";
            foreach (var setting in new Dictionary<string, string> { { "LocalbriefcasePathOverride", briefcaseOverride ? Briefcase : "" }, { "NoteName", noteName }, { "NewNoteEachTime", newNoteEachTime } })
                if (setting.Value != null) settings += "<add key=\"" + setting.Key + "\" value=\"" + setting.Value + "\" />";
            File.WriteAllText(Path.Combine(Root, "SendToNotes.exe.config"), "<configuration><appSettings>" + settings + "</appSettings></configuration>");
        }

        // Records an ActiveSync partnership in this sandbox's registry through the stand-in.
        public void RecordPartnership(params string[] args)
        {
            var start = new ProcessStartInfo("sh", args.Prepend(Path.Combine(RepoRoot, "stubs", "record-partnership.sh")));
            start.Environment["HOME"] = Home;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("record-partnership.sh failed");
            }
        }

        // Runs one send, with CE_DEVICE_ID set for the CEUTIL.Dll stand-in when deviceId is given.
        // Returns the message of the box it shows, closed here, or null when it ends without one.
        public string Send(string deviceId, params string[] args)
        {
            var start = new ProcessStartInfo("mono", args.Prepend(Path.Combine(Root, "SendToNotes.exe")));
            start.Environment["HOME"] = Home;
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["LANG"] = "C";
            if (deviceId != null) start.Environment["CE_DEVICE_ID"] = deviceId;
            using (Process process = Process.Start(start))
            {
                string boxText = null;
                DateTime deadline = DateTime.Now.AddSeconds(60);
                while (!process.WaitForExit(200))
                {
                    if (DateTime.Now > deadline)
                    {
                        process.Kill();
                        throw new TimeoutException("SendToNotes did not end");
                    }
                    string window = Tool("xdotool", "search", "--name", "^Error$").Trim();
                    if (window.Length == 0 || boxText != null) continue;
                    // The box copies its title and text to the clipboard on Ctrl+C.
                    Tool("xdotool", "key", "--window", window, "ctrl+c");
                    string clipboard = Tool("xclip", "-o", "-selection", "clipboard");
                    if (clipboard.Length == 0) continue;
                    boxText = clipboard.Split("---------------------------")[2].Trim();
                    Tool("xdotool", "key", "--window", window, "Return");
                }
                return boxText;
            }
        }

        public string[] Notes()
        {
            var names = new List<string>();
            foreach (string path in Directory.GetFiles(Root, "*.*", SearchOption.AllDirectories))
                if (path.EndsWith(".pwi") || path.EndsWith(".txt")) names.Add(Path.GetRelativePath(Root, path));
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        static string Tool(string name, params string[] args)
        {
            var start = new ProcessStartInfo(name, args) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(2000)) process.Kill();
                return output.Result;
            }
        }

        static string Configuration()
        {
            return Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
        }

        static string FindRepoRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "SendToNotes.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
