/*
 * Support shared by the WinUtils tests, which each create one TestDirectory. Creating it makes a
 * fresh temporary folder the working directory and routes Utils.LogWrite into Log. Environment
 * variables are changed only through SetVariable, which records their first values. Dispose puts
 * all of this back and deletes the folder. Because this state belongs to the whole process, tests
 * that use it join the "Machine" collection, which runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WinUtils;
using Xunit;

namespace WinUtils.Tests
{
    /// <summary>
    /// Tests that change the working directory, environment variables or Utils' static state run
    /// one at a time in this collection.
    /// </summary>
    [CollectionDefinition("Machine", DisableParallelization = true)]
    public class MachineCollection
    {
    }

    /// <summary>
    /// A temporary working directory that also collects Utils' log lines; Dispose restores what
    /// the test changed.
    /// </summary>
    public sealed class TestDirectory : IDisposable
    {
        /// <summary>
        /// The field initialisers run before the constructor body, so these capture the state from
        /// before Root becomes current.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly Dictionary<string, string?> previousVariables = new Dictionary<string, string?>();
        private readonly TextWriter previousOut = Console.Out;

        /// <summary>
        /// Created once per instance, with a "winutils-" prefix, in the system temporary folder.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("winutils-").FullName;
        public List<string> Log { get; } = new List<string>();

        public TestDirectory()
        {
            Environment.CurrentDirectory = Root;
            // The lock guards Log against log calls that arrive concurrently.
            Utils.LogWrite = (message, type) => { lock (Log) Log.Add(message); };
        }

        public void SetVariable(string name, string? value)
        {
            // TryAdd keeps only the first recorded value, so setting one variable twice still
            // restores its value from before the test; a null value removes the variable.
            previousVariables.TryAdd(name, Environment.GetEnvironmentVariable(name));
            Environment.SetEnvironmentVariable(name, value);
        }

        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            // Creates any missing parent folders, for example DriverStore/FileRepository/x_amd64_0
            // before writing x.inf.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            return path;
        }

        public string CaptureConsole(Action action)
        {
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps Console redirected no longer than the action, even if
                // it throws.
                Console.SetOut(previousOut);
            }
            return writer.ToString();
        }

        public void Dispose()
        {
            // The working directory is moved back before Root is deleted below.
            Environment.CurrentDirectory = previousDirectory;
            foreach (var (name, value) in previousVariables)
            {
                Environment.SetEnvironmentVariable(name, value);
            }
            Utils.LogWrite = null;
            // Cleared so that device state loaded during this test does not reach the next one.
            Utils.MediaDevices = null!;
            Directory.Delete(Root, true);
        }
    }
}
