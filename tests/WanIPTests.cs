/*
 * Checks the WAN address lookup two ways. One test runs the built program through the stubs/lan.sh
 * script with a chosen WAN address, then checks the printed lines and the exit code. The other
 * calls UPnP.GetExternalIP on loopback and checks the exception message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace WanIP.Tests
{
    public class WanIPTests
    {
        /// <summary>
        /// Runs the built program on the LAN of stubs/lan.sh, behind miniupnpd with the given WAN address
        /// </summary>
        [Fact]
        public void ProgramPrintsTheWanAddressOfTheGateway()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the output folder until one holds stubs/lan.sh. TrimEnd drops a
            // trailing slash so that GetDirectoryName returns the parent and not the same folder.
            while (!File.Exists(Path.Combine(root, "stubs", "lan.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(root, "stubs", "lan.sh"));
            start.ArgumentList.Add("100.128.0.42");
            start.ArgumentList.Add("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WanIP.dll"));

            using (var process = Process.Start(start))
            {
                // Reads all output before WaitForExit, so a full redirected pipe cannot stall the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Both the IPv4 and the IPv6 gateway must report the address passed as the
                // script's first argument.
                Assert.Contains("Gateway 10.77.0.1 has WAN IP: 100.128.0.42", output);
                Assert.Contains("Gateway fd77::1 has WAN IP: 100.128.0.42", output);
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void GetExternalIPThrowsWhenNothingAnswers()
        {
            // Assert.Throws passes only for exactly System.Exception, not for a subclass.
            var ex = Assert.Throws<Exception>(() => UPnP.GetExternalIP(IPAddress.Loopback));

            Assert.Equal("Failed to query device at IP 127.0.0.1", ex.Message);
        }
    }
}
