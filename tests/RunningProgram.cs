/*
 * The constructor copies the built program and its libraries into a fresh folder and writes the
 * config. It then starts the program under mono with environment variables for the card file and,
 * optionally, an unplugged terminal, and blocks until the log shows the reader started with code
 * 0. Requests are written as files into a channel's req folder. Ecr finds its answer by comparing
 * response files before and after, while Octopus reads the response with the request's own name.
 * Both also require the request to have been moved to backup. WaitFor polls and fails early if the
 * process exits, and Dispose kills the process and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pritebex.Printing.Tests
{
    /// <summary>
    /// The built program running as its own process in a fresh temporary folder, with its own
    /// .exe.config and the stand-in libraries beside it.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
        /// folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "rare-" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;
        public string CardFile { get { return Path.Combine(Dir, "card.txt"); } }
        /// <summary>
        /// The name depends on today's date and is recomputed on every read.
        /// </summary>
        public string LogFile { get { return Path.Combine(Dir, "log", DateTime.Now.ToString("_yyyy-MM-dd") + "_log.txt"); } }
        /// <summary>
        /// Gives each request file a unique name within this instance, such as r1.json or
        /// Deduct_2.json.
        /// </summary>
        int requestNumber = 0;

        public RunningProgram() : this(false) { }

        internal RunningProgram(bool isDev, bool unplugged = false)
        {
            Directory.CreateDirectory(Dir);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Only .dll and .so files and files ending in Printing.exe are copied from the test
            // output folder.
            foreach (string file in Directory.GetFiles(bin).Where(f => f.EndsWith(".dll") || f.EndsWith(".so") || f.EndsWith("Printing.exe")))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            // isDev is written with bool.ToString, so it appears as "True" or "False". An alert
            // language of 1 selects English messages.
            File.WriteAllText(Path.Combine(Dir, "Pritebex.Printing.exe.config"),
                "<configuration><appSettings>"
                + "<add key='EDC_Settlement_Password' value='000000'/><add key='CUP_Settlement_Password' value='FFFFFF'/>"
                + "<add key='CUP_Void_Password' value='0000FF'/><add key='COM_Port' value='1'/><add key='ecr_Timeout' value='3'/>"
                + "<add key='isDev' value='" + isDev + "'/><add key='ecr_Path' value='ecr'/><add key='till_name' value='till1'/>"
                + "<add key='octopus_Path' value='octopus'/><add key='octopus_alert_msg_lang' value='1'/>"
                + "</appSettings></configuration>");
            // UseShellExecute must be false for EnvironmentVariables to be passed to the process.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Pritebex.Printing.exe") { WorkingDirectory = Dir, UseShellExecute = false };
            start.EnvironmentVariables["OCTOPUS_CARD"] = CardFile;
            if (unplugged)
            {
                start.EnvironmentVariables["ECR_UNPLUGGED"] = "1";
            }
            Process = Process.Start(start);
            // The constructor returns only after a successful init appears in the log, and fails
            // if the process exits first or the wait runs out.
            WaitFor(() => Log().Contains("Octopus Init: 0"), "the reader's Init in the log");
        }

        public string Log()
        {
            // Returns an empty string when the log is missing, so Length and Contains work before
            // the first line is written.
            return File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        }

        /// <summary>Drops an ECR request and returns the response it gets.</summary>
        public JObject Ecr(string request)
        {
            string name = "r" + (++requestNumber) + ".json";
            // The snapshot is taken before writing, so only a response file that appears
            // afterwards counts.
            string[] before = Responses();
            File.WriteAllText(Path.Combine(Dir, "ecr\\till1\\req", name), request);
            string response = null;
            // The lambda stores the first new response file in response as it checks.
            WaitFor(() => (response = Responses().Except(before).FirstOrDefault()) != null, "a response to " + request);
            Assert.True(File.Exists(Path.Combine(Dir, "ecr\\till1\\req\\backup\\" + name)));
            return Read(response);
        }

        /// <summary>Drops a request that gets no response, and waits until its failure is logged and the channel is free.</summary>
        public void DropFailing(string folder, string service, string request)
        {
            // Only an exception logged after this point counts as this request's failure.
            int logged = Log().Length;
            File.WriteAllText(Path.Combine(Dir, folder, service + "_" + (++requestNumber) + ".json"), request);
            WaitFor(() => Log().Substring(logged).Contains("Exception"), "the failure of " + request);
            // Gives the channel time to be freed after the failure is logged.
            Thread.Sleep(1000);
        }

        // Backslashes are plain characters here: each response is a file in Dir named "ecr\till1\res\...".
        string[] Responses()
        {
            return Directory.GetFiles(Dir).Where(f => Path.GetFileName(f).StartsWith("ecr\\till1\\res\\")).ToArray();
        }

        /// <summary>Drops an Octopus request for the service and returns the response, or with wait false nothing.</summary>
        public JObject Octopus(string service, string request, bool wait = true)
        {
            string name = service + "_" + (++requestNumber) + ".json";
            File.WriteAllText(Path.Combine(Dir, "octopus\\till1\\req", name), request);
            if (!wait)
            {
                return null;
            }
            // The response file has the same name as the request file.
            JObject response = Read(Path.Combine(Dir, "octopus\\till1\\res\\" + name));
            Assert.True(File.Exists(Path.Combine(Dir, "octopus\\till1\\req\\backup\\" + name)));
            return response;
        }

        JObject Read(string path)
        {
            JObject result = null;
            WaitFor(() =>
            {
                // Read and parse errors are ignored because the file may still be locked or only
                // partly written. The loop retries until a full object parses.
                try { result = JObject.Parse(File.ReadAllText(path)); } catch (IOException) { } catch (Newtonsoft.Json.JsonException) { }
                return result != null;
            }, path);
            // The request thread frees the channel right after writing its response.
            Thread.Sleep(500);
            return result;
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            // Up to 300 checks 100 ms apart, about 30 seconds. Each round also fails at once if
            // the program has ended.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Assert.False(Process.HasExited, "the program ended while waiting for " + what);
                Thread.Sleep(100);
            }
            // The condition is checked once more after the loop, so one that turns true during the
            // last sleep still passes.
            Assert.True(condition(), "timed out waiting for " + what);
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            // Waits for the exit before deleting, so the copied files are no longer in use by the
            // process.
            Process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// One RunningProgram is created for all classes marked with the "program" collection and
    /// disposed after the last of them.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<RunningProgram> { }
}
