/*
 * Runs the UploadService program as a child process on a loopback port, learns its address from
 * its console output, and then runs the DataUpload program against it with various arguments. Each
 * test checks the exit code, the printed output, the stored bytes and the lines the service logs.
 * xUnit builds one fixture per test class and shares it, so every test uses the same service and
 * the same temporary folder. The fixture constructor blocks until the service reports where it
 * listens, and Dispose stops the process tree before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SyteRio
{
    /// <summary>
    /// Starts the stand-in data service on a free loopback port, storing into a temporary folder.
    /// </summary>
    public sealed class UploadServiceFixture : IDisposable
    {
        // The test project's output lies in tests/bin/<configuration>/net10.0, as the others' do.
        private static readonly string _outputDirectory = Path.GetRelativePath(
            Path.Combine(AppContext.BaseDirectory, "../../.."), AppContext.BaseDirectory);
        /// <summary>
        /// Four levels above the output directory, so project folders such as src and
        /// stubs/UploadService are joined onto it.
        /// </summary>
        private static readonly string _root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private readonly Process _service;
        /// <summary>
        /// Filled on the output event's thread and read by Printed on the test thread, so both
        /// sides lock it; lines are stored trimmed, and a null entry is stored when the stream
        /// ends.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// Holds the files the tests write and the stored subfolder where the service puts uploads.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Assigned in the output handler before the event is set, so it is filled once the
        /// constructor returns.
        /// </summary>
        public string Endpoint { get; private set; }

        public UploadServiceFixture()
        {
            var listening = new ManualResetEventSlim();
            // Port 0 makes the system choose a free port, so the real address is known only from
            // the service's own listening line.
            _service = Start(Program("stubs/UploadService", "UploadService.dll"), "--urls", "http://127.0.0.1:0",
                "--clientid", "tester", "--clientsecret", "secret", "--folder", Path.Combine(Folder, "stored"));
            _service.OutputDataReceived += (sender, e) =>
            {
                lock (_lines)
                {
                    _lines.Add(e.Data?.Trim());
                    if (e.Data != null && e.Data.Contains("Now listening on: "))
                    {
                        Endpoint = e.Data.Substring(e.Data.IndexOf("http")) + "/upload";
                        listening.Set();
                    }
                }
            };
            // Events only fire after asynchronous reading starts, which comes after the handler is
            // attached so no line is missed.
            _service.BeginOutputReadLine();
            // If no listening line arrives within 60 seconds the constructor throws and every test
            // in the class fails.
            Assert.True(listening.Wait(TimeSpan.FromSeconds(60)), "The stand-in did not start.");
        }

        internal static string Program(string project, string dll)
        {
            // Assumes the other project builds into the same relative output path as this test
            // project.
            return Path.Combine(_root, project, _outputDirectory, dll);
        }

        internal static Process Start(string dll, params string[] args)
        {
            // Runs dotnet with the dll, and ArgumentList passes each argument as one, so values
            // like a single space reach the program intact.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(dll);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            return Process.Start(start);
        }

        /// <summary>Waits a while for the stand-in to print the line.</summary>
        public bool Printed(string line)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, for an exact match of a trimmed
            // line.
            for (int i = 0; i < 100; i++)
            {
                lock (_lines)
                {
                    if (_lines.Contains(line))
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            // Kills the whole process tree first, so nothing is still writing when the folder is
            // deleted.
            _service.Kill(true);
            _service.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class DataUploadTests : IClassFixture<UploadServiceFixture>
    {
        private readonly UploadServiceFixture _service;

        public DataUploadTests(UploadServiceFixture service)
        {
            _service = service;
        }

        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(_service.Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static (int ExitCode, string Output) Run(params string[] args)
        {
            using (Process process = UploadServiceFixture.Start(UploadServiceFixture.Program("src", "DataUpload.dll"), args))
            {
                // Reading to the end before waiting keeps a full output pipe from stalling the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void Upload_StoresThePrefixedFileWithItsBytesAndMediaType()
        {
            string path = WriteFile("orders.csv", "id,amount\n1,20\n");

            // The fifth argument is a prefix put before the stored name; the text is 10 plus 5
            // characters, hence 15 bytes.
            var (exitCode, output) = Run(_service.Endpoint, "tester", "secret", path, "north_");

            Assert.Equal(0, exitCode);
            Assert.Contains("File successfully uploaded!", output);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(_service.Folder, "stored", "north_orders.csv")));
            Assert.True(_service.Printed("stored north_orders.csv text/csv 15 bytes"));
        }

        [Fact]
        public void Upload_ReadsAFileThatAnotherProgramHoldsOpen()
        {
            string path = WriteFile("open.xml", "<data/>");

            // Other openers may only read while this handle is held, so the upload passes only if
            // the program opens the file read-only.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var (exitCode, output) = Run(_service.Endpoint, "tester", "secret", path);

                Assert.Equal(0, exitCode);
                Assert.True(_service.Printed("stored open.xml text/xml 7 bytes"), output);
            }
        }

        [Fact]
        public void FailedUpload_PrintsTheServiceAnswerAndExitsOne()
        {
            string path = WriteFile("refused.xml", "<data/>");

            // A wrong secret makes the service refuse, and its answer must appear in the program's
            // output.
            var (exitCode, output) = Run(_service.Endpoint, "tester", "wrong", path);

            Assert.Equal(1, exitCode);
            Assert.Contains("Error uploading file:", output);
            Assert.Contains("The client credentials were refused.", output);
        }

        [Theory]
        [InlineData("Arguments not setup correctly!", "http://localhost/upload", "tester", "secret")]
        [InlineData("Endpoint address, Client Id, Client Secret and Filepath must be set!", "http://localhost/upload", " ", "secret", "data.xml")]
        [InlineData("File 'no-such-file.xml' does not exist!", "http://localhost/upload", "tester", "secret", "no-such-file.xml")]
        public void BadInvocation_PrintsItsMessageAndExitsOne(string message, params string[] args)
        {
            // The cases give four arguments, a blank client id, and a missing file.
            var (exitCode, output) = Run(args);

            Assert.Equal(1, exitCode);
            Assert.Contains("Error uploading file:", output);
            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData("bundle.zip", "application/zip")]
        [InlineData("a.b.CSV", "text/csv")]
        [InlineData("notes.txt", "text/xml")]
        public void MediaType_FollowsTheLastExtension(string name, string mediaType)
        {
            // Five characters give 5 bytes; the expected types show only the last extension
            // counts, case is ignored, and txt is expected as text/xml.
            string path = WriteFile(name, "12345");

            var (exitCode, _) = Run(_service.Endpoint, "tester", "secret", path);

            Assert.Equal(0, exitCode);
            Assert.True(_service.Printed("stored " + name + " " + mediaType + " 5 bytes"));
        }
    }
}
