/*
 * runs QC against simulated Board devices, each answering on its own 127.0.0.x address, and checks
 * discovery, removal, the Info* values and the commands. Each test starts its boards before a QC,
 * whose four device events are logged as strings in a shared list under a lock and polled with
 * WaitFor. Info* values follow the boards' answers, so a test that changes a board waits for later
 * changed events through NextAnswer before reading them. Dispose unloads the QC and closes every
 * board
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Device;
using SYVEZA;
using Xunit;

namespace SYVEZA.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test and disposes it after, so each test has its own
    /// qc, boards and events
    /// </summary>
    public class QCTests : IDisposable
    {
        private QC qc;
        private List<Board> boards = new List<Board>();
        private List<string> events = new List<string>();

        public QCTests()
        {
            // a QC broadcasts on every interface: refuse to make one outside the test namespace, whose only
            // addresses are loopback and the veth qc0's 192.0.2.1
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && a.Address.GetAddressBytes()[0] != 127 && !(nic.Name == "qc0" && a.Address.Equals(IPAddress.Parse("192.0.2.1"))))
                    {
                        throw new InvalidOperationException("This machine has " + a.Address + ": run the tests with the README's build-and-test command (unshare -n sh -c '...'), never on a real network.");
                    }
                }
            }
        }

        public void Dispose()
        {
            // qc stays null when a test starts no QC, and the unload test clears it after
            // unloading itself
            if (qc != null) qc.QC_Unload();
            foreach (Board board in boards) board.Dispose();
        }

        private Board Start(int last)
        {
            Board board = new Board(IPAddress.Parse("127.0.0." + last));
            boards.Add(board);
            return board;
        }

        private void StartQC()
        {
            qc = new QC();
            qc.DeviceAdded += (ip) => Log("added " + ip);
            qc.DeviceChanged += (ip) => Log("changed " + ip);
            qc.DeviceRemoved += (ip) => Log("removed " + ip);
            qc.DeviceSerialChanged += (ip, oldserial, newserial) => Log("serial " + ip + " " + oldserial + " " + newserial);
        }

        private void Log(string e)
        {
            lock (events) events.Add(e);
        }

        private bool Seen(string e)
        {
            lock (events) return events.Contains(e);
        }

        private int Count(string e)
        {
            lock (events) return events.FindAll(x => x == e).Count;
        }

        private static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            // polls every 50 ms; a condition already true returns at once, and one still false
            // after ms milliseconds fails the test through the assertion
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        private Board Found(int last)
        {
            Board board = Start(last);
            StartQC();
            WaitFor(() => Seen("added " + board.Address));
            return board;
        }

        // the next answer after a change on the board, so that the Info* values show it
        private void NextAnswer(Board board)
        {
            // counts this board's changed events and waits up to five seconds for one more; tests
            // call it twice after a change because the first may come from an answer sent before
            // it
            int changes = Count("changed " + board.Address);
            WaitFor(() => Count("changed " + board.Address) > changes);
        }

        [Fact]
        public void DiscoveryAddsEachBoardWithItsInfo()
        {
            Board a = Start(2), b = Start(3);
            StartQC();
            // a changed event for each board means its info answer has been read, so the Info*
            // values below are set
            WaitFor(() => Seen("changed " + a.Address) && Seen("changed " + b.Address));

            Assert.Equal(1, Count("added " + a.Address));
            Assert.Equal(new IPAddress[] { a.Address, b.Address }, qc.List().OrderBy(ip => ip.ToString()));
            foreach (Board board in new Board[] { a, b })
            {
                IPAddress ip = board.Address;
                Assert.Equal(board.ModelName, qc.InfoModelName(ip));
                Assert.Equal(board.Version, qc.InfoVersion(ip));
                Assert.Equal(board.ModelName + "_" + board.Version, qc.InfoFullModel(ip));
                // the serial reads as twelve uppercase hex digits without dashes, so bytes 5C CF
                // 7F 00 10 02 give "5CCF7F001002"
                Assert.Equal(BitConverter.ToString(board.Serial).Replace("-", ""), qc.InfoSerial(ip));
                Assert.Equal(board.Built, qc.InfoBuilt(ip));
                Assert.Equal(board.Name, qc.InfoName(ip));
                Assert.Equal(board.Server, qc.InfoServer(ip));
                Assert.Equal(board.Backup, qc.InfoBackup(ip));
                Assert.Equal(board.AgentId, qc.InfoAgentId(ip));
                Assert.Equal(board.Puk, qc.InfoPUK(ip));
                Assert.Equal(board.Instance, qc.InfoInstance(ip));
                Assert.Matches("^[0-9]s$", qc.InfoRunning(ip));
                Assert.False(qc.InfoPasswordProtected(ip));
                Assert.True(board.Acks > 0);
            }
            Assert.NotEqual(qc.InfoSerial(a.Address), qc.InfoSerial(b.Address));

            IPAddress unknown = IPAddress.Parse("127.0.0.99");
            // an address the QC has not found gives empty strings, version 0xFF and false rather
            // than an exception
            Assert.Equal("", qc.InfoModelName(unknown));
            Assert.Equal(0xFF, qc.InfoVersion(unknown));
            Assert.Equal("", qc.InfoSerial(unknown));
            Assert.Equal("", qc.InfoRunning(unknown));
            Assert.False(qc.InfoPasswordProtected(unknown));
        }

        [Fact]
        public void RunningIsShownInItsUnit()
        {
            Board board = Found(4);
            // each case moves the start back and expects the largest whole unit, rounded down: 90
            // s gives "1m", 3 hours "3h", and 100 hours, which is four days and four hours, "4d"
            foreach (KeyValuePair<double, string> shown in new Dictionary<double, string> { { 90, "1m" }, { 3 * 3600, "3h" }, { 100 * 3600, "4d" } })
            {
                board.Started = DateTime.Now.AddSeconds(-shown.Key);
                NextAnswer(board);
                NextAnswer(board);
                Assert.Equal(shown.Value, qc.InfoRunning(board.Address));
            }
        }

        [Fact]
        public void SilentBoardIsRemoved()
        {
            Board board = Found(5);
            // closing the board's sockets stops its answers as if it were switched off
            board.Dispose();
            WaitFor(() => Seen("removed " + board.Address), 6000);
            Assert.Empty(qc.List());
        }

        [Fact]
        public void SerialChangesOnlyFromTheCurrentOneAndIsNoticed()
        {
            Board board = Found(6);
            string old = qc.InfoSerial(board.Address);

            // refused in turn: a lowercase new serial, a ten-digit new one, an eleven-digit old
            // one, an old one that isn't the board's, and an unknown address
            Assert.False(qc.Serial(board.Address, "", old, "5ccf7f0010aa"));
            Assert.False(qc.Serial(board.Address, "", old, "5CCF7F0010"));
            Assert.False(qc.Serial(board.Address, "", "5CCF7F0010A", "5CCF7F0010AA"));
            Assert.False(qc.Serial(board.Address, "", "000000000000", "5CCF7F0010AA"));
            Assert.False(qc.Serial(IPAddress.Parse("127.0.0.99"), "", old, "5CCF7F0010AA"));
            Assert.Equal(old, BitConverter.ToString(board.Serial).Replace("-", ""));

            Assert.True(qc.Serial(board.Address, "", old, "5CCF7F0010AA"));
            // the change is also reported through DeviceSerialChanged with the old and new values
            WaitFor(() => Seen("serial " + board.Address + " " + old + " 5CCF7F0010AA"));
            Assert.Equal("5CCF7F0010AA", qc.InfoSerial(board.Address));
        }

        [Fact]
        public void IdentTurnsTheLedOnAndOff()
        {
            Board board = Found(7);
            Assert.True(qc.Ident(board.Address, true));
            WaitFor(() => board.Led);

            // in ident mode each answer is met with an ident
            board.Led = false;
            WaitFor(() => board.Led);

            Assert.True(qc.Ident(board.Address, false));
            WaitFor(() => !board.Led);
            // IdentOnce lights the LED once; the two answers after clearing it must not light it
            // again, unlike ident mode
            Assert.True(qc.IdentOnce(board.Address));
            WaitFor(() => board.Led);
            board.Led = false;
            NextAnswer(board);
            NextAnswer(board);
            Assert.False(board.Led);

            Assert.False(qc.Ident(IPAddress.Parse("127.0.0.99"), true));
            Assert.False(qc.IdentOnce(IPAddress.Parse("127.0.0.99")));
        }

        [Fact]
        public void ResetRestartsTheBoard()
        {
            Board board = Found(8);
            // with a password set, Reset needs it; the start moves back ten minutes so the restart
            // below shows in the uptime
            board.Password = "pw";
            board.Started = DateTime.Now.AddMinutes(-10);
            NextAnswer(board);
            NextAnswer(board);
            Assert.Equal("10m", qc.InfoRunning(board.Address));

            Assert.False(qc.Reset(board.Address, "wrong"));
            Assert.False(qc.Reset(IPAddress.Parse("127.0.0.99"), "pw"));
            Assert.True(qc.Reset(board.Address, "pw"));
            NextAnswer(board);
            Assert.Matches("^[0-9]s$", qc.InfoRunning(board.Address));
        }

        [Fact]
        public void ConfigurationAreaIsReadAndSet()
        {
            Board board = Found(9);
            string config;
            Assert.True(qc.ConfigRead(board.Address, out config));
            Assert.Equal(board.Config, config);

            config = "ssid=lab;mode=ap";
            // ConfigSet returns through config what the board answers, here the new text
            Assert.True(qc.ConfigSet(board.Address, "", ref config));
            Assert.Equal("ssid=lab;mode=ap", config);
            Assert.True(qc.ConfigRead(board.Address, out config));
            Assert.Equal("ssid=lab;mode=ap", config);

            config = "ssid=other";
            // the board has no password, yet a non-matching one is still refused and the
            // configuration stays
            Assert.False(qc.ConfigSet(board.Address, "wrong", ref config));
            Assert.Equal("ssid=lab;mode=ap", board.Config);
            Assert.False(qc.ConfigRead(IPAddress.Parse("127.0.0.99"), out config));
            // a failed read sets config to an empty string
            Assert.Equal("", config);
        }

        [Fact]
        public void DynamicAreaIsReadAndSet()
        {
            Board board = Found(10);
            string dyn = "relay=1";
            Assert.True(qc.DynSet(board.Address, "", ref dyn));
            Assert.Equal("relay=1", dyn);
            Assert.True(qc.DynRead(board.Address, out dyn));
            Assert.Equal("relay=1", dyn);

            dyn = "relay=0";
            Assert.False(qc.DynSet(board.Address, "wrong", ref dyn));
            Assert.Equal("relay=1", board.Dyn);
            Assert.False(qc.DynRead(IPAddress.Parse("127.0.0.99"), out dyn));
        }

        [Fact]
        public void PasswordChangesAndIsThenRequired()
        {
            Board board = Found(11);
            Assert.True(qc.Password(board.Address, "", "secret"));
            // the protected flag comes from the board's answers, so it shows only after the next
            // one
            NextAnswer(board);
            Assert.True(qc.InfoPasswordProtected(board.Address));

            Assert.False(qc.Password(board.Address, "", "other"));
            Assert.True(qc.Password(board.Address, "secret", "other"));
            Assert.Equal("other", board.Password);
            Assert.False(qc.Password(IPAddress.Parse("127.0.0.99"), "", "x"));
        }

        [Fact]
        public void InitShowsInTheNextAnswer()
        {
            Board board = Found(12);
            // the arguments after the password are server, backup, PUK, instance and agent id, in
            // that order, and each shows only after a later answer
            Assert.True(qc.Init(board.Address, "", "server.lan", "backup.lan", "PUK12345", "instance-1", "agent-0001"));
            NextAnswer(board);
            NextAnswer(board);
            Assert.Equal("server.lan", qc.InfoServer(board.Address));
            Assert.Equal("backup.lan", qc.InfoBackup(board.Address));
            Assert.Equal("PUK12345", qc.InfoPUK(board.Address));
            Assert.Equal("instance-1", qc.InfoInstance(board.Address));
            Assert.Equal("agent-0001", qc.InfoAgentId(board.Address));

            board.Password = "pw";
            Assert.False(qc.Init(board.Address, "wrong", "x", "x", "x", "x", "x"));
            Assert.Equal("server.lan", board.Server);
            Assert.False(qc.Init(IPAddress.Parse("127.0.0.99"), "", "x", "x", "x", "x", "x"));
        }

        [Fact]
        public void UnloadStopsSearchingAndClosesTheSocket()
        {
            Board board = Found(13);
            // the endpoint the QC's searches come from, kept so the board can later send it an
            // answer unasked
            EndPoint searcher = board.Searcher;
            qc.QC_Unload();
            Thread.Sleep(200);
            int searches = board.Searches;
            int changes = Count("changed " + board.Address);

            Thread.Sleep(2500);
            Assert.Equal(searches, board.Searches);
            // an answer sent to the old search endpoint must not raise any event once the socket
            // is closed
            board.SendInfo(searcher);
            Thread.Sleep(500);
            Assert.Equal(changes, Count("changed " + board.Address));
            Assert.Equal(1, Count("added " + board.Address));
            // cleared so Dispose does not unload the QC a second time
            qc = null;
        }
    }
}
