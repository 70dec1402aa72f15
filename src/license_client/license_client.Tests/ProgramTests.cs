/*
 * Runs the built client as a child process, with LICENSE_CLIENT_HOST pointing at a local port, and
 * checks the lines it prints. The activation test starts the Python stub on a free port and waits
 * for its first output line before running the client. It then checks the printed date, request
 * URL, echoed fields and final error, and kills the stub in finally. The other two tests have
 * nothing listening on the port.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace license_client
{
    // Runs the built program against stubs/license_server.py, the stand-in for the time sites and the licence server.
    public class ProgramTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port. The listener is stopped so
        /// the port is free for the stub or client.
        /// </summary>
        private static int FreePort()
        {
            var l_listener = new TcpListener(IPAddress.Loopback, 0);
            l_listener.Start();
            int l_port = ((IPEndPoint)l_listener.LocalEndpoint).Port;
            l_listener.Stop();
            return l_port;
        }

        /// <summary>
        /// Runs license_client.dll from the test output folder through dotnet. All of stdout is
        /// read before WaitForExit, so a full output pipe cannot stall the child.
        /// </summary>
        private static string RunProgram(int f_port, params string[] f_args)
        {
            var l_start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            l_start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "license_client.dll"));
            foreach (string l_arg in f_args)
            {
                l_start.ArgumentList.Add(l_arg);
            }
            l_start.Environment["LICENSE_CLIENT_HOST"] = "http://127.0.0.1:" + f_port;

            using (var l_process = Process.Start(l_start))
            {
                string l_output = l_process.StandardOutput.ReadToEnd();
                l_process.WaitForExit();
                return l_output;
            }
        }

        [Fact]
        public void ActivationIsSentAndRefusedByTheLicenceServer()
        {
            int l_port = FreePort();
            var l_start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            l_start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "license_server.py"));
            l_start.ArgumentList.Add(l_port.ToString());

            using (var l_server = Process.Start(l_start))
            {
                try
                {
                    // Reads the stub's first line before starting the client.
                    l_server.StandardOutput.ReadLine();
                    string[] l_fields = { "Acme", "Editor", "1.0", "PC 01", "user1" };
                    string l_output = RunProgram(l_port, l_fields);
                    // Dropping carriage returns makes line comparisons ignore CRLF versus LF
                    // endings.
                    string[] l_lines = l_output.Replace("\r", "").Split('\n');

                    string l_date = l_lines.First(l => l.StartsWith("Date: ")).Substring(6);
                    DateTime l_time = DateTime.ParseExact(l_date, "MM-dd-yyyy H:mm:ss", CultureInfo.InvariantCulture);
                    // Expects UTC plus two hours, give or take two minutes; at 10:00 UTC the
                    // printed time must fall between 11:58 and 12:02.
                    Assert.True(Math.Abs((l_time - DateTime.UtcNow.AddHours(2)).TotalMinutes) < 2, l_date);

                    // Fields are joined with '+', and the spaces in the date and "PC 01" become
                    // %20.
                    Assert.Contains("Request: http://127.0.0.1:" + l_port + "/manag_lic_dbase/manag_lic_dbase.asp?Acme+Editor+1.0+" + l_date.Replace(" ", "%20") + "+PC%2001+user1", l_lines);
                    foreach (string l_field in l_fields)
                    {
                        Assert.Contains(l_field, l_lines);
                    }
                    // Only non-empty lines are considered, because the trailing newline leaves an
                    // empty final element.
                    Assert.Equal("ERROR: THE MAX NUMBER OF ACTIVATIONS HAS EXCEEDED. Please contact your vendor tech support", l_lines.Last(l => l.Length > 0));
                    Assert.DoesNotContain("COMPLETED", l_output);
                }
                finally
                {
                    l_server.Kill();
                }
            }
        }

        [Fact]
        public void TooFewArgumentsEndInAnError()
        {
            // Four arguments instead of five.
            string l_output = RunProgram(FreePort(), "Acme", "Editor", "1.0", "PC 01");

            Assert.StartsWith("ERROR: System.IndexOutOfRangeException", l_output);
            Assert.DoesNotContain("Request:", l_output);
        }

        [Fact]
        public void NoTimeSiteAnsweringEndsInAnError()
        {
            // No server is on this port, so every time lookup fails.
            string l_output = RunProgram(FreePort(), "Acme", "Editor", "1.0", "PC 01", "user1");

            Assert.Contains("GetTimeFromWeb: ", l_output);
            Assert.Contains("ERROR: System.Exception - Could not contact servers, please connect to internet", l_output);
            Assert.DoesNotContain("Request:", l_output);
        }
    }
}
