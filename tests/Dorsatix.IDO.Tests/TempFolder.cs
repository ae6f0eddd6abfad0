/*
 * Gives a test its own empty temporary folder as the working directory, and restores the previous
 * directory and deletes the folder on Dispose.
 */
using System;
using System.IO;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// A new empty folder made the working directory until disposed.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        private readonly string previous;

        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorsatix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path);
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            // A failed delete is ignored, so Dispose still completes once the directory has been
            // restored.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
