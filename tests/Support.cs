using System;
using System.IO;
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
}
