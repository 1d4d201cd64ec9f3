using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The engine, the loader and the plug-in keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyricDisplay.Tests
{
    /// <summary>
    /// A temporary folder the test writes its own files into, deleted afterwards.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "lyricdisplay-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string Root { get; }

        public string Write(string relativePath, string text)
        {
            return WriteBytes(relativePath, System.Text.Encoding.UTF8.GetBytes(text));
        }

        public string WriteBytes(string relativePath, byte[] bytes)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A game folder laid out as the example's build lays it out, with the files a test adds; Run starts
    /// the example on it, as a user does, feeds it host actions and returns what it printed.
    /// </summary>
    internal sealed class GameFolder : IDisposable
    {
        private static readonly string ExampleFolder = typeof(GameFolder).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ExampleFolder").Value;
        private readonly TempFolder _folder = new TempFolder();

        public GameFolder(params string[] removedMods)
        {
            string source = Path.Combine(ExampleFolder, "BepInEx");
            foreach (string file in Directory.GetFiles(source, "*.dll", SearchOption.AllDirectories))
            {
                _folder.WriteBytes(Path.Combine("BepInEx", Path.GetRelativePath(source, file)), File.ReadAllBytes(file));
            }
            foreach (string mod in removedMods)
            {
                Directory.Delete(Path.Combine(Root, "BepInEx", "plugins", mod), true);
            }
        }

        public string Root => _folder.Root;

        public string Write(string relativePath, string text) => _folder.Write(relativePath, text);

        public string WriteBytes(string relativePath, byte[] bytes) => _folder.WriteBytes(relativePath, bytes);

        public void Lyric(string song, string text) => Write("BepInEx/plugins/LyricDisplay/Lyrics/" + song + ".lrc", text);

        public void Config(string text) => Write("BepInEx/config/LyricDisplay.cfg", text);

        public string Run(params string[] actions) => Run(actions, null);

        /// <summary>
        /// Runs the actions up to the first wait, then makes the change to the folder while the game
        /// runs, then the rest.
        /// </summary>
        public string Run(string[] actions, Action change)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(ExampleFolder, "example.dll"));
            start.ArgumentList.Add(Root);
            using Process process = Process.Start(start);
            int firstWait = Array.FindIndex(actions, a => a.StartsWith("wait")) + 1;
            var output = new StringBuilder();
            process.StandardInput.WriteLine(string.Join("\n", actions.Take(firstWait)));
            process.StandardInput.Flush();
            string line;
            while (change != null && (line = process.StandardOutput.ReadLine()) != null)
            {
                output.AppendLine(line);
                if (line.StartsWith("-- "))
                {
                    break;
                }
            }
            change?.Invoke();
            process.StandardInput.WriteLine(string.Join("\n", actions.Skip(firstWait)));
            process.StandardInput.Close();
            output.Append(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
            return output.ToString().Replace("\r\n", "\n");
        }

        /// <summary>
        /// What each `wait` printed of the screen and the boomboxes, one string a wait.
        /// </summary>
        public static List<string> Screens(string output)
        {
            return Regex.Split(output, @"^-- [\d.]+ s --\n", RegexOptions.Multiline).Skip(1)
                .Select(block => string.Join("\n", block.Split('\n').TakeWhile(l => l.StartsWith("screen ") || l.StartsWith("boombox "))))
                .ToList();
        }

        public void Dispose() => _folder.Dispose();
    }
}
