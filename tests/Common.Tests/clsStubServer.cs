/*
 * Starts the Python stub server as a child process and takes the first line it prints as its URL,
 * which the tests use as both endpoints. Dispose stops the process again.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace common.tests
{
    /// <summary>
    /// LWAとSP-APIの代替サーバー(stubs/spapi/server.py)を空きポートで起動し、終了時に止める
    /// </summary>
    public class clsStubServer : IDisposable
    {
        /// <summary>
        /// サーバーのURL
        /// </summary>
        public string Url { get; }

        private readonly Process process;

        public clsStubServer()
        {
            var di = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until it reaches the folder holding SpApi.slnx,
            // then builds the script path from there.
            while (!File.Exists(Path.Combine(di.FullName, "SpApi.slnx")))
            {
                di = di.Parent;
            }
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(di.FullName, "stubs", "spapi", "server.py"));
            // Port 0 asks the OS for a free port. ReadLine blocks until the server prints its URL.
            psi.ArgumentList.Add("0");
            process = Process.Start(psi);
            Url = process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes of the server.
            process.Kill(true);
            process.Dispose();
        }
    }
}
