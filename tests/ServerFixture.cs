/*
 * Starts the test server in this process once for the whole "Server" collection, with socat
 * linking two ptys. One pty is used by the ModbusRtuService tests and the other is given to the
 * server's serial slave. InitializeAsync finishes before any test in the collection runs, and
 * DisposeAsync stops the app before it kills socat. RecordingLog keeps every logged message in a
 * thread-safe queue so tests can assert on it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using SyneZo.Core.Interfaces;
using Xunit;

namespace SyneZo.ConnServices.Tests
{
    /// <summary>
    /// Starts the stand-in server in this process, with a socat pty pair for the Modbus slave.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        public const string Url = "http://127.0.0.1:5181";
        public const int DevicePort = 7890;
        public const int ManagerPort = 7891;
        /// <summary>
        /// The process id in the pty link paths keeps two test runs on one machine from using the
        /// same links.
        /// </summary>
        public static readonly string SerialPort = $"/tmp/szcs-test-{Environment.ProcessId}-0";
        private static readonly string SlavePort = $"/tmp/szcs-test-{Environment.ProcessId}-1";
        private Process _socat;
        private WebApplication _app;

        public async Task InitializeAsync()
        {
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={SerialPort} pty,raw,echo=0,link={SlavePort}");
            // This waits up to 50 rounds of 100 ms, about 5 seconds, for socat to create the slave
            // link, because the server opens that path at startup.
            for (int i = 0; i < 50 && !File.Exists(SlavePort); i++)
                await Task.Delay(100);
            // The server gets the same fixed ports as the constants above, so test classes can
            // build addresses from them.
            _app = StubServer.Program.Create(new[]
            {
                "--urls", Url, "--DevicePort", DevicePort.ToString(), "--ManagerPort", ManagerPort.ToString(),
                "--serial", SlavePort, "--Logging:LogLevel:Default", "Warning"
            });
            await _app.StartAsync();
            // 等从站打开串口
            await Task.Delay(1000);
        }

        public async Task DisposeAsync()
        {
            await _app.StopAsync();
            _socat.Kill();
        }

        /// <summary>
        /// Waits at most 10 seconds for a reply that may never come, then throws TimeoutException
        /// instead of hanging the test.
        /// </summary>
        public static Task<T> Within<T>(Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Every log level keeps only the message text in Lines; any exception argument is not stored.
    /// </summary>
    public class RecordingLog : ISocketLog
    {
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();
        public void Info(string message) => Lines.Enqueue(message);
        public void Warn(string message) => Lines.Enqueue(message);
        public void Error(string message, Exception ex = null) => Lines.Enqueue(message);
        public void SocketInfo(string message) => Lines.Enqueue(message);
        public void SocketWarn(string message) => Lines.Enqueue(message);
        public void SocketError(string message, Exception ex) => Lines.Enqueue(message);
    }
}
