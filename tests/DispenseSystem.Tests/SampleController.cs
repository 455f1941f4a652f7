using System;
using System.IO;
using System.Threading;
using ABB.Robotics.Controllers;
using ABB.Robotics.Controllers.RapidDomain;
using Xunit;

// DispenseSystem keeps its controller in a static, and VIRTUAL_CONTROLLER is the process's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ABB.Robotics.Processes.Dispense.Tests
{
    /// <summary>
    /// A temporary copy of the sample virtual controller stubs/controller, which VIRTUAL_CONTROLLER names.
    /// </summary>
    public sealed class SampleController : IDisposable
    {
        /// <summary>
        /// Each instance copies the sample into a new folder, so one test's edits never show up in
        /// another test's copy.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dispense-" + Guid.NewGuid().ToString("N"));

        public SampleController()
        {
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "controller");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // The path inside the copy is the sample path minus the sample folder and its
                // separator: ".../controller/SYSPAR/PROC.cfg" becomes "SYSPAR/PROC.cfg".
                Write(file.Substring(sample.Length + 1), File.ReadAllText(file));
            }
            // The variable is set only after the copy is complete, so a controller opened later
            // reads every file. It is process-wide, which is why tests don't run in parallel.
            Environment.SetEnvironmentVariable("VIRTUAL_CONTROLLER", _folder);
        }

        /// <summary>
        /// Writes a file of the copy, before a controller reads it.
        /// </summary>
        public void Write(string file, string text)
        {
            string path = Path.Combine(_folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Replaces a text in a file of the copy, before a controller reads it.
        /// </summary>
        public void Edit(string file, string text, string newText)
        {
            string old = File.ReadAllText(Path.Combine(_folder, file));
            // A missing text fails the test here, instead of leaving the file unedited and the
            // test checking the wrong case.
            Assert.Contains(text, old);
            Write(file, old.Replace(text, newText));
        }

        /// <summary>
        /// Starts the dispense system as the pendant does and waits for its background read.
        /// </summary>
        public static DispenseSystem OpenSystem()
        {
            DispenseSystem system = new DispenseSystem();
            // Polls up to 500 times at 10 ms, about 5 seconds, for the background read to set
            // Ready.
            for (int i = 0; i < 500 && !system.Ready; i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(system.Ready);
            return system;
        }

        /// <summary>
        /// Writes a datum of T_ROB1 through a controller handle of its own, as the RAPID program would.
        /// </summary>
        public static void WriteRapid(string module, string name, string literal)
        {
            using (Controller program = new Controller())
            using (RapidData data = program.Rapid.GetRapidData("T_ROB1", module, name))
            {
                // The value is copied out, filled and assigned back; the datum is written only by
                // that assignment.
                IRapidData value = data.Value;
                value.FillFromString(literal);
                data.Value = value;
            }
        }

        /// <summary>
        /// Reads a datum of T_ROB1 through a controller handle of its own.
        /// </summary>
        public static string ReadRapid(string module, string name)
        {
            using (Controller program = new Controller())
            using (RapidData data = program.Rapid.GetRapidData("T_ROB1", module, name))
            {
                return data.Value.ToString();
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
