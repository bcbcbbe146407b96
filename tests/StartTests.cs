/*
 * Checks, right after the shared program starts, that the folders of both channels exist in its
 * folder, that the reader's init was logged with code 0, and that the process is still running.
 */
using System.IO;
using Xunit;

namespace Pritebex.Printing.Tests
{
    [Collection("program")]
    public class StartTests
    {
        readonly RunningProgram program;

        public StartTests(RunningProgram program)
        {
            this.program = program;
        }

        [Fact]
        public void Start_MakesTheFoldersOfBothChannelsAndLogsTheReadersInit()
        {
            // The Octopus list has no res\backup folder, unlike the ECR list.
            foreach (string folder in new[] { "ecr\\till1\\req", "ecr\\till1\\req\\backup", "ecr\\till1\\res", "ecr\\till1\\res\\backup",
                                              "octopus\\till1\\req", "octopus\\till1\\req\\backup", "octopus\\till1\\res" })
            {
                Assert.True(Directory.Exists(Path.Combine(program.Dir, folder)), folder);
            }
            Assert.Contains("Octopus Init: 0", program.Log());
            Assert.False(program.Process.HasExited);
        }
    }
}
