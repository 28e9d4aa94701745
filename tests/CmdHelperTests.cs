using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EvnoTec.NLAT.Utils;
using Xunit;

namespace EvnoTec.NLAT.Tests
{
    /// <summary>
    /// Needs stubs/ first on PATH, for cmd.exe and arp.
    /// </summary>
    public class CmdHelperTests
    {
        static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            return done();
        }

        [Fact]
        public void CmdRunsEachLineInTheShell()
        {
            string output = CmdHelper.Cmd(new[] { "echo first", "echo second" });

            Assert.Contains("first", output);
            Assert.Contains("second", output);

            // More error output than a pipe holds must not block the shell.
            Task<string> noisy = Task.Run(() => CmdHelper.Cmd(new[] { "head -c 200000 /dev/zero >&2", "echo done" }));
            Assert.True(noisy.Wait(30000));
            Assert.Contains("done", noisy.Result);
        }

        [Fact]
        public void CmdRunsAProgramAndReturnsItsOutput()
        {
            Assert.Equal("hello world\n", CmdHelper.Cmd("echo", "hello world"));
        }

        [Fact]
        public void CloseProcessEndsEveryProcessOfAName()
        {
            // A copy of sleep under a name of this test's own, so that no other process is touched,
            // started through a script of the same name that gives it its argument. Mono knows a
            // process that it started by the file started, others by the kernel's name for them,
            // which is cut at 15 characters.
            string name = "nlat-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = Path.Combine(Path.GetTempPath(), name);
            string copy = Path.Combine(dir, "bin", name);
            string script = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy("/bin/sleep", copy);
            File.WriteAllText(script, "#!/bin/sh\nexec " + copy + " 60\n");
            CmdHelper.Cmd("chmod", "+x " + copy + " " + script);

            CmdHelper.StartProcess(script);
            CmdHelper.StartProcess(script);
            Assert.True(WaitFor(() => Process.GetProcessesByName(name).Length == 2));

            Assert.True(CmdHelper.CloseProcess(name));
            Assert.True(WaitFor(() => Process.GetProcessesByName(name).Length == 0));
            Assert.False(CmdHelper.CloseProcess(name));
        }

        [Fact]
        public void GetAllKnownIpMapsTheHostNamesOfTheArpTable()
        {
            string table = Path.GetTempFileName();
            File.WriteAllText(table,
                "IP address       HW type     Flags       HW address            Mask     Device\n" +
                "127.0.0.1        0x1         0x2         02:00:00:00:00:01     *        lo\n");
            Environment.SetEnvironmentVariable("NLAT_ARP_TABLE", table);

            IPHelper.GetAllKnownIp();

            Assert.True(WaitFor(() => IPHelper.IsIpOutdate(0)));
            Assert.Equal("127.0.0.1", IPHelper.GetIp(Dns.GetHostEntry("127.0.0.1").HostName));
            Assert.Equal("", IPHelper.GetIp("no-such-host.invalid"));

            // An empty table ends the search at once.
            File.WriteAllText(table, "");
            IPHelper.GetAllKnownIp();
            Assert.True(IPHelper.IsIpOutdate(0));
        }
    }
}
