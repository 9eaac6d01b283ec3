/*
 * Runs the built converter through dotnet as a separate process and checks its exit code, its
 * console text and the files it writes beside the input. Each test writes a container of numbered
 * bytes into a temporary folder, and Dispose removes that folder. The expected Intel-HEX output
 * opens with an extended linear address record of 0x6001 and places data from offset 0x2000 in
 * 16-byte records. The .bHex file holds the same records as raw bytes, with no colons or line
 * breaks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Bin2IntelHex_Converter_Console.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("bin2ihex").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Runs the built program as a user does: dotnet Bin2IntelHex_Converter_Console.dll ARGS
        private static (int exitCode, string output, string error) Run(params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Bin2IntelHex_Converter_Console.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(startInfo))
            {
                // Standard error is read asynchronously while standard output is read, so the
                // child cannot block on a full error pipe while the test waits on output.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        private string WriteContainer(string name, int length)
        {
            string path = Path.Combine(folder, name);
            // Byte values run 1, 2, 3 and so on and wrap modulo 256, so the 256th byte is 0.
            File.WriteAllBytes(path, Enumerable.Range(1, length).Select(i => (byte)i).ToArray());
            return path;
        }

        private static string[] HexLines(string path)
        {
            // Empty entries are kept, so a trailing newline in the file would appear as an extra
            // empty line and fail the comparisons.
            return File.ReadAllText(path).Split(Environment.NewLine);
        }

        [Fact]
        public void ConvertsContainerToHexAndBinaryHex()
        {
            string container = WriteContainer("container.bin", 19);

            var (exitCode, output, _) = Run(container);

            // Each checksum is the two's complement of the byte sum: 02+00+00+04+60+01 is 0x67,
            // which gives 0x99.
            string[] expected = { ":02000004600199", ":102000000102030405060708090A0B0C0D0E0F1048", ":0320100011121397", ":00000001FF" };
            Assert.Equal(0, exitCode);
            Assert.Equal(expected, HexLines(Path.Combine(folder, "container.hex")));
            byte[] expectedBinary = expected.SelectMany(line => Convert.FromHexString(line.Substring(1))).ToArray();
            Assert.Equal(expectedBinary, File.ReadAllBytes(Path.Combine(folder, "container.bHex")));
            Assert.Matches("^Intel-Hex files generated, please check files \".*container\\.hex\" and \".*container\\.bHex\"$", output.Trim());
        }

        [Theory]
        [InlineData("/?")]
        [InlineData("--help")]
        public void PrintsUsage(string flag)
        {
            Assert.Contains("Bin2IntelHex_Converter_Console tool revision 0.02", Run(flag).output);
        }

        [Fact]
        public void AcceptsAtMost4096Bytes()
        {
            Run(WriteContainer("full.bin", 4096));
            string[] lines = HexLines(Path.Combine(folder, "full.hex"));
            // One address record, 4096/16 = 256 data records and the end record make 258 lines,
            // and the last data record starts at 0x2000 + 0xFF0.
            Assert.Equal(258, lines.Length);
            Assert.StartsWith(":102FF000", lines[256]);
            Assert.Equal(":00000001FF", lines[257]);

            string tooBig = WriteContainer("big.bin", 4097);
            string hex = Path.Combine(folder, "big.hex");
            string binaryHex = Path.Combine(folder, "big.bHex");
            // Old output files are seeded first, so the test proves that a rejected input leaves
            // no hex or bHex file behind.
            File.WriteAllText(hex, "old");
            File.WriteAllText(binaryHex, "old");
            Assert.Equal("Generating Intel-Hex files failed: Binary container is bigger than 4096 bytes and does not fit inside the 4kB sector", Run(tooBig).output.Trim());
            Assert.False(File.Exists(hex));
            Assert.False(File.Exists(binaryHex));
        }

        [Fact]
        public void RejectsWrongCalls()
        {
            Assert.Contains("must be called with 1 argument", Run().output);
            Assert.Contains("must be called with 1 argument", Run("a.bin", "b.bin").output);

            string missing = Path.Combine(folder, "missing.bin");
            Assert.Equal("Error, the file \"" + missing + "\" does not exist!!!", Run(missing).output.Trim());

            // A name with .hex before the final .bin is still rejected, with the message on
            // standard error and a nonzero exit code, and the next call shows that the check
            // ignores letter case.
            var (exitCode, _, error) = Run(WriteContainer("container.hex.bin", 4));
            Assert.NotEqual(0, exitCode);
            Assert.Contains("The binary container file must NOT have the file extension .hex or .bHex!", error);
            Assert.Contains("must NOT have the file extension", Run(WriteContainer("container.HEX", 4)).error);
        }
    }
}
