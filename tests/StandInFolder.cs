using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IXVEVO.Omen.VirtualAudio.VadRedirectHelper;
using Xunit;

// The tests share the helper's static state, and the stand-ins' folder through the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VadRedirectHelper.Tests
{
    /// <summary>
    /// Gives each test a stand-in folder of its own, holding the sample endpoints.txt, and makes it
    /// the helper's LocalApplicationData too, so the settings and the log are written there.
    /// </summary>
    public abstract class StandInFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "VadRedirectHelperTests", Guid.NewGuid().ToString("N"));

        protected StandInFolder()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "HPOMEN"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoints.txt"), Path.Combine(Folder, "endpoints.txt"));
            Environment.SetEnvironmentVariable("AUDIO_STANDIN_DIR", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public void Dispose()
        {
            Program.Instance.Dispose();
        }

        /// <summary>
        /// Json.NET takes unquoted keys and single-quoted strings, which keeps the settings short.
        /// </summary>
        protected void WriteSettings(string json)
        {
            File.WriteAllText(Path.Combine(Folder, "HPOMEN", "VirtualAudio.json"), json);
        }

        protected static object Call(string method, params object[] args)
        {
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>
        /// Waits up to ten seconds until the stand-in file holds every part given.
        /// </summary>
        protected void WaitForFile(string name, params string[] parts)
        {
            string path = Path.Combine(Folder, name);
            string text = string.Empty;
            for (int i = 0; i < 100 && !parts.All(text.Contains); i++)
            {
                Thread.Sleep(100);
                text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
            Assert.All(parts, part => Assert.Contains(part, text));
        }

        /// <summary>
        /// Edits endpoints.txt through a rename, as an editor saves it, so no poll reads it half written.
        /// </summary>
        protected void EditEndpoints(string from, string to)
        {
            string path = Path.Combine(Folder, "endpoints.txt");
            File.WriteAllText(path + ".edit", File.ReadAllText(path).Replace(from, to));
            File.Replace(path + ".edit", path, null);
        }
    }
}
