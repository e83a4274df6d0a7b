/*
 * Starts a separate server process through dotnet with a SQL script and a free port, and stops it
 * on dispose. The script always begins by creating the fixed login, so Connect logs in as that
 * user unless another password is passed. The constructor blocks until the process prints its
 * first output line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ExportSQLRawDataTool;

namespace Security.Tests
{
    /// <summary>
    /// Starts the built SQL Server stand-in (stubs/SqlServer) on a free port with a script given by
    /// the test class, and stops it.
    /// </summary>
    public abstract class SqlServerFixture : IDisposable
    {
        public const string User = "tester";
        public const string Password = "Test#Pass1";
        private readonly Process server;
        private readonly string scriptPath = Path.GetTempFileName();

        protected SqlServerFixture(string script)
        {
            File.WriteAllText(scriptPath, "CREATE LOGIN [" + User + "] WITH PASSWORD = '" + Password + "';\n" + script);
            // Binding port 0 lets the system choose a free port, which is read and then released
            // for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The parent of the test base folder names the build configuration. The root sits four
            // levels above the base folder, so root\tests\bin\Debug\<framework> gives Debug.
            string testDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(testDirectory));
            string root = Path.GetFullPath(Path.Combine(testDirectory, "..", "..", "..", ".."));
            string dll = Path.Combine(root, "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + scriptPath + "\" " + Port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The first output line must start with "listening". Otherwise the process's error
            // output goes into the exception.
            string line = server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
            {
                throw new InvalidOperationException("SQL Server stand-in did not start: " + server.StandardError.ReadToEnd());
            }
        }

        public int Port { get; }

        public string Server
        {
            get { return "127.0.0.1," + Port; }
        }

        public ConnectionManager Connect(string password = Password)
        {
            return new ConnectionManager(Server, "", false, User, password);
        }

        public void Dispose()
        {
            // Kill runs only while the process is still running. WaitForExit makes sure it has
            // ended before the script file is deleted.
            if (!server.HasExited)
            {
                server.Kill();
            }
            server.WaitForExit();
            File.Delete(scriptPath);
        }
    }
}
