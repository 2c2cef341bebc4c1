/*
 * Runs the built console program end to end under a Python device script, writing answers to its
 * stdin and checking its captured stdout. The constructor starts the script and a background
 * reader that appends every character to a shared string. Tests poll that string through WaitFor
 * and read port IDs from the printed menu, and Dispose terminates the script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SerialPortConsole.Tests
{
    // Each test starts the built program through the stand-in serial device, as the README does.
    public class ProgramTests : IDisposable
    {
        private readonly Process device;
        private volatile string output = string.Empty;

        public ProgramTests()
        {
            // Swaps tests/bin for src/bin in the test output path, so both projects must build
            // into matching folder layouts.
            string program = AppContext.BaseDirectory.Replace("tests/bin", "src/bin") + "SerialPortConsole";
            device = Process.Start(new ProcessStartInfo("python3", new[] { "stubs/serial-device.py", program })
            {
                // Four levels up from the test output directory, where the relative script path
                // resolves.
                WorkingDirectory = AppContext.BaseDirectory + "../../../..",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            Task.Run(() =>
            {
                int c;
                // Reading one character at a time shows prompts that lack a trailing newline; Read
                // returns -1 at end of stream.
                while ((c = device.StandardOutput.Read()) >= 0)
                {
                    output += (char)c;
                }
            });
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + device.Id).WaitForExit();
            device.WaitForExit();
        }

        private string WaitFor(string text)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, before the assertion fails.
            for (int i = 0; !output.Contains(text) && i < 300; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(text, output);
            return output;
        }

        private string PortId(string name)
        {
            // Multiline lets ^ and $ match each menu line such as "1 : /dev/ttyV1"; no match
            // yields an empty string.
            return Regex.Match(WaitFor("Enter a port ID"), "^(\\d+) *: " + name + "$", RegexOptions.Multiline).Groups[1].Value;
        }

        [Fact]
        public void ListsBothPortsWithIds()
        {
            var ids = new[] { PortId("/dev/ttyV0"), PortId("/dev/ttyV1") };
            Array.Sort(ids);
            Assert.Contains("Availalbe Serial Ports 2\n", WaitFor("Enter a port ID"));
            Assert.Equal(new[] { "0", "1" }, ids);
        }

        [Fact]
        public void AsksAgainForNonNumericOrOutOfRangePortId()
        {
            device.StandardInput.WriteLine("x\n2\n" + PortId("/dev/ttyV1"));
            string seen = WaitFor("You selected /dev/ttyV1\n");
            Assert.Equal(2, Regex.Matches(seen, "Port Id can not be greater than 1\nTry again!").Count);
        }

        [Fact]
        public void AsksAgainForNonNumericBaud()
        {
            device.StandardInput.WriteLine(PortId("/dev/ttyV0") + "\nabc\n9600");
            string seen = WaitFor("-----");
            Assert.Contains("Enter BAUD: \nYou must enter a number from 2400 to 1000000\n\nEnter BAUD: \n", seen);
        }

        [Fact]
        public void PrintsOnlyTheChosenPortsBytes()
        {
            device.StandardInput.WriteLine(PortId("/dev/ttyV0") + "\n9600");
            WaitFor("-----");
            File.WriteAllBytes("/tmp/ttyV1", new byte[] { 7 });
            File.WriteAllBytes("/tmp/ttyV0", new byte[] { 1, 2, 255 });
            File.WriteAllBytes("/tmp/ttyV0", new byte[] { 0, 65 });
            WaitFor("65");
            // Extra wait so late output, such as the 7 written to ttyV1, would show before the
            // check.
            Thread.Sleep(500);
            // Each byte prints left-aligned in four columns, so 1 becomes "1" plus three spaces
            // and 255 becomes "255 ".
            Assert.EndsWith("-\n\n1   2   255 0   65  ", output);
        }
    }
}
