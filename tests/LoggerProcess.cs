/*
 * Runs the logger as a child process for the tests. A background reader appends each stdout line
 * to a locked buffer, and WaitFor polls that buffer. Input takes commands, and the static Publish
 * sends messages through one shared broker connection. The constructor returns only after the
 * prompt has been printed.
 */
namespace NationalInstruments.Skyline.RawMessageLogger.Tests
{
    using RabbitMQ.Client;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Starts the built logger as a child process, as a user does, and publishes to amq.topic on
    /// the broker of this machine.
    /// </summary>
    internal sealed class LoggerProcess : IDisposable
    {
        public const string Prompt = "Type 'quit' to exit, 'help' for other commands...";

        /// <summary>
        /// Opened once, when the class is first used, and shared by every instance and every
        /// Publish call.
        /// </summary>
        private static readonly IConnection Bus = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;

        public LoggerProcess(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RawMessageLogger.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, line) =>
            {
                lock (_output)
                {
                    // Lines end in '\n' whatever the platform's newline, so tests can match '\n';
                    // at end of stream Data is null and only the '\n' is added.
                    _output.Append(line.Data).Append('\n');
                }
            };
            _process.BeginOutputReadLine();
            WaitFor(Prompt);
        }

        public StreamWriter Input => _process.StandardInput;

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public static void Publish(string name, string body, string contentType = "application/json", Dictionary<string, object> headers = null)
        {
            using (var channel = Bus.CreateModel())
            {
                var properties = channel.CreateBasicProperties();
                properties.ContentType = contentType;
                properties.Headers = headers;
                channel.BasicPublish("amq.topic", name, properties, Encoding.UTF8.GetBytes(body));
            }
        }

        public string WaitFor(string text)
        {
            // Searches all output since start, so text printed earlier also satisfies a later
            // wait; the failing assert reports everything printed so far.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!Output.Contains(text))
            {
                Assert.True(DateTime.UtcNow < deadline, "Not printed: " + text + "\n" + Output);
                Thread.Sleep(50);
            }

            return Output;
        }

        public int WaitForExit()
        {
            Assert.True(_process.WaitForExit(20000), "Still running:\n" + Output);
            // Unlike the timed overload, this one also waits for the asynchronous output handlers,
            // so Output is complete by the time the exit code is returned.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kills a logger that is still running, as after a failed test.
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.Dispose();
        }
    }
}
