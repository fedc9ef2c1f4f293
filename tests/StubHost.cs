/*
 * Runs BenchStub.exe under mono for one test and kills it on Dispose. The constructor returns only
 * after the process prints ready, so the form is never pointed at a stub that is still starting.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DrariLix.Tests
{
    /// <summary>Starts the bench stand-in in the test's working folder as the start command does.</summary>
    public sealed class StubHost : IDisposable
    {
        private readonly Process stub;

        public StubHost(string args = "")
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(FormHost.Root, "stubs/bin/Debug/net48/BenchStub.exe") + " " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // LD_PRELOAD is removed from the child's environment only.
            psi.EnvironmentVariables.Remove("LD_PRELOAD");
            stub = Process.Start(psi);
            Assert.Equal("ready", stub.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            stub.Kill();
            // Waiting for exit makes sure the process is gone before the next test starts another.
            stub.WaitForExit();
        }
    }
}
