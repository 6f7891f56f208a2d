/*
 * Checks IOAPI.doDCONCmd, the single send-and-receive step: checksum append and check, timing out,
 * and opening a port that is absent. It returns 0 even for a "?01" reply, leaving that outcome to
 * its callers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LANNOTRA;
using Xunit;

namespace LANNOTRA.Tests
{
    public class LinkTests
    {
        [Fact]
        public void ChecksumIsAddedAndTheReplyIsCheckedAndStripped()
        {
            using (var s = new Stand())
            {
                // With checksum on, "$012" goes out with two checksum characters appended, as
                // "$012B7". The reply's last two characters must equal IOAPI.CheckSum of the rest,
                // and they are stripped, leaving 9.
                s.io.checksum = true;
                s.Reply("$012B7", "!01400600" + IOAPI.CheckSum(System.Text.Encoding.ASCII.GetBytes("!01400600")));
                short len = 0, ms = 0;
                string rec = "";
                Assert.Equal(0, IOAPI.doDCONCmd(s.io, s.p, ref len, "$012", ref rec, ref ms));
                Assert.Equal("!01400600", rec);
                Assert.Equal(9, len);
                // A trailing "00" that does not match the body gives 7.
                s.Reply("$012B7", "!0140060000");
                Assert.Equal(7, IOAPI.doDCONCmd(s.io, s.p, ref len, "$012", ref rec, ref ms));
            }
        }

        [Fact]
        public void NoReplyIsATimeoutAndAnUnknownCommandIsABadReply()
        {
            using (var s = new Stand().Reply("$01M", ""))
            {
                short len = 0, ms = 0;
                string rec = "";
                Assert.Equal(15, IOAPI.doDCONCmd(s.io, s.p, ref len, "$01M", ref rec, ref ms));
                // ms reports the time waited, at least 250 when nothing came back.
                Assert.True(ms >= 250);
                Assert.Equal(0, IOAPI.doDCONCmd(s.io, s.p, ref len, "$01F", ref rec, ref ms));
                Assert.Equal("?01", rec);
            }
        }

        [Fact]
        public void AClosedPortIsPortNotOpen()
        {
            // Starting a listener on port 0 and stopping it leaves a loopback port with nothing
            // listening. That port and a nonexistent device path both give 8.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var io = new CIO("127.0.0.1:" + port);
            short len = 0, ms = 0;
            string rec = "";
            Assert.Equal(8, IOAPI.doDCONCmd(io, new CmdDebug(), ref len, "$01M", ref rec, ref ms));
            Assert.Equal(8, IOAPI.doDCONCmd(new CIO("/dev/no-such-port"), new CmdDebug(), ref len, "$01M", ref rec, ref ms));
        }
    }
}
