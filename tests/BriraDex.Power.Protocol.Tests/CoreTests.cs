/*
 * Unit tests for the protocol core that need no device. They cover the pending-value rules of
 * Param_ReadWrite and Param_Command, the connection states UnitUpdateTask goes through with a
 * scripted fake unit, and the request and reply handling of SimplePsuProtocol. They also cover
 * line splitting and binary payloads in LineStream over an in-memory MemoryByteStream, CSV from
 * ArcRecord that does not depend on the culture, and MemoryFile loading a file that cannot be
 * written. Each test builds its own objects, and tests that change the thread's culture or a file
 * restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BriraDex.Power.Protocol.Core;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.V1.ArcCapture;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    public class ParamTests
    {
        [Fact]
        public void ReadWrite_SendsOnlyAChangedValueOnceAndRefreshDropsPending()
        {
            // The start value 0 counts as the unit's value, so nothing is pending and the first
            // SendIfChanged writes nothing.
            var p = new Param_ReadWrite<float>("d", 0f);
            var sent = new List<string>();
            // The setter only records name=value and ignores its two int arguments.
            Action<string, float, int, int> setter = (n, v, t, r) => sent.Add(n + "=" + v);

            p.SendIfChanged(setter, "B.VD");
            p.SetValue(0f);                     // same as the unit's value: nothing to send
            p.SendIfChanged(setter, "B.VD");
            p.SetValue(5f);
            p.SendIfChanged(setter, "B.VD");
            // The first call clears the pending flag, so the second sends nothing: the 0 to 5
            // change gives exactly one "B.VD=5".
            p.SendIfChanged(setter, "B.VD");
            Assert.Equal(new[] { "B.VD=5" }, sent);

            p.SetValue(7f);
            // The unsent 7 is discarded, so the next SendIfChanged writes nothing and GetValue
            // returns 3.
            p.RefreshWith(3f);                  // the unit's value replaces the unsent one
            p.SendIfChanged(setter, "B.VD");
            Assert.Equal(3f, p.GetValue());
            Assert.Single(sent);
        }

        [Fact]
        public void ReadWrite_FailedSendStaysPendingAndFailedRefreshKeepsValue()
        {
            var p = new Param_ReadWrite<bool>("e", false);
            p.SetValue(true);
            // The setter's exception reaches the caller and the value stays pending, so the next
            // SendIfChanged tries again and delivers true.
            Assert.Throws<InvalidOperationException>(() => p.SendIfChanged((n, v, t, r) => throw new InvalidOperationException(), "B.EN"));
            bool sent = false;
            p.SendIfChanged((n, v, t, r) => sent = v, "B.EN");
            Assert.True(sent);

            // The reader's exception reaches the caller and the cached true is kept rather than
            // replaced.
            Assert.Throws<TimeoutException>(() => p.RefreshWith((n, t, r) => throw new TimeoutException(), "B.EN"));
            Assert.True(p.GetValue());
        }

        [Fact]
        public void ReadWrite_SilentUpdateKeepsAnUnsentValueAndSendsIt()
        {
            var p = new Param_ReadWrite<float>("d", float.NaN);
            // With nothing pending, a silent update takes the value (NaN becomes 4). Once
            // SetValue(9) is pending, the silent update of 4 is ignored and 9 is still sent.
            p.Silent_update_of_interface_param(4f);
            Assert.Equal(4f, p.GetValue());
            p.SetValue(9f);
            p.Silent_update_of_interface_param(4f);
            Assert.Equal(9f, p.GetValue());
            float sent = 0;
            p.SendIfChanged((n, v, t, r) => sent = v, "B.VD");
            Assert.Equal(9f, sent);
        }

        [Fact]
        public void Command_RunsOnceAndIsClearedEvenWhenItFails()
        {
            // Trace: the first SendIfChanged runs nothing because no command was requested. Two
            // SendCommand calls arm it once, and the throwing call runs it (runs = 1) and still
            // clears it, so the last call runs nothing and runs stays 1.
            var c = new Param_Command("reset");
            int runs = 0;
            c.SendIfChanged((n, t, r) => runs++, "RESET");
            c.SendCommand();
            c.SendCommand();
            Assert.Throws<TimeoutException>(() => c.SendIfChanged((n, t, r) => { runs++; throw new TimeoutException(); }, "RESET"));
            c.SendIfChanged((n, t, r) => runs++, "RESET");
            Assert.Equal(1, runs);
        }
    }

    public class UnitUpdateTaskTests
    {
        /// <summary>
        /// A scripted unit: the first probe times out, the second gets no answer and later ones
        /// succeed, while the third poll asks for a reconnect. Each poll sleeps 5 ms so polls are
        /// spread out in time.
        /// </summary>
        private class FakeUnit : IUnitControlForPollingTask
        {
            public int Probes, Connects, Polls, Closes;
            public string OpenedPort;
            public void Open(string port) { OpenedPort = port; }
            public void Close() { Closes++; }
            public bool CheckForUnitResponse()
            {
                if (++Probes == 1)
                    throw new FennovanProtocol.TimeoutException("silent");
                return Probes > 2;
            }
            public void Connect() { Connects++; }
            public ConnectionStates Poll()
            {
                Thread.Sleep(5);
                // Returning Connecting here makes the task call Connect again, which is why
                // Connects ends at 2.
                return ++Polls == 3 ? ConnectionStates.Connecting : ConnectionStates.Connected;
            }
        }

        [Fact]
        public void MovesThroughTheStatesAndReconnectsWhenPollSaysSo()
        {
            var unit = new FakeUnit();
            var states = new List<ConnectionStates>();
            var task = new UnitUpdateTask(unit, s => { lock (states) states.Add(s); });
            var debug = new List<string>();
            task.DebugMessage += m => { lock (debug) debug.Add(m); };
            task.Start();
            // The task thread is running, but without Open it stays Disconnected and never opens
            // the unit.
            Thread.Sleep(50);
            Assert.Equal(ConnectionStates.Disconnected, task.Connectionstate);
            Assert.Null(unit.OpenedPort);

            task.Open("ttyX");
            // More than five polls means the reconnect from the third poll has happened and
            // polling has resumed.
            SpinWait.SpinUntil(() => unit.Polls > 5, 5000);
            Assert.Equal("ttyX", unit.OpenedPort);
            Assert.Equal(2, unit.Connects);
            // Disconnected, the start state, is not reported through the callback, and the failed
            // probes add no entries of their own.
            lock (states)
                Assert.Equal(new[] { ConnectionStates.AwaitingConnection, ConnectionStates.Connecting, ConnectionStates.Connected,
                                     ConnectionStates.Connecting, ConnectionStates.Connected }, states);
            lock (debug)
                Assert.Contains(debug, m => m.Contains("silent"));

            task.Close();
            Assert.Equal(ConnectionStates.Disconnected, task.Connectionstate);
            Assert.True(unit.Closes >= 1);
            int polls = unit.Polls;
            Thread.Sleep(100);
            // A poll that was in flight when Close ran may still finish, but no further polls
            // follow.
            Assert.InRange(unit.Polls, polls, polls + 1);
        }
    }

    public class SimplePsuProtocolTests
    {
        /// <summary>
        /// Each written line is passed to reply: null means silence, and any other text is sent
        /// back with CR LF appended.
        /// </summary>
        private static (SimplePsuProtocol, MemoryByteStream) Make(Func<string, string> reply)
        {
            var stream = new MemoryByteStream();
            stream.Reply = line => { string r = reply(line); return r == null ? null : MemoryByteStream.Bytes(r + "\r\n"); };
            return (new SimplePsuProtocol(stream), stream);
        }

        [Fact]
        public void ErrorReply_ThrowsErrorExceptionWithoutRetry()
        {
            // The error reply carries a valid CRC. The request is written once even though 3
            // attempts are allowed, so an error reply is not retried.
            var (p, s) = Make(line => MemoryByteStream.WithCrc("B.VD!E2"));
            var ex = Assert.Throws<FennovanProtocol.ErrorException>(() => p.SetFloat("B.VD", 1f, 100, 3));
            Assert.Equal("E2", ex.Error);
            Assert.Single(s.Written);
        }

        [Fact]
        public void Silence_And_BadReplies_TimeOutAfterTheRetries()
        {
            var faulty = new List<string>();
            // X gets no reply, Y gets a reply whose checksum does not match, and Z gets a
            // well-formed reply for another name.
            var (p, s) = Make(line => line.StartsWith("X?") ? null
                                    : line.StartsWith("Y?") ? "Y=1#00"          // wrong checksum
                                    : MemoryByteStream.WithCrc("OTHER=1"));      // answers another name
            p.ReceivedFaulty += faulty.Add;
            Assert.Throws<FennovanProtocol.TimeoutException>(() => p.GetString("X", 30, 3));
            // Three requests are written for an attempt count of 3, so the last argument is the
            // total number of tries, not extra ones.
            Assert.Equal(3, s.Written.Count);
            Assert.Throws<FennovanProtocol.TimeoutException>(() => p.GetString("Y", 30, 1));
            Assert.Throws<FennovanProtocol.TimeoutException>(() => p.GetString("Z", 30, 1));
            // The two counted faulty replies are reported through ReceivedFaulty even though the
            // calls end in TimeoutException.
            Assert.Equal(2, faulty.Count);
        }

        [Fact]
        public void BinaryReply_KeepsPayloadBytesThatLookLikeLineEnds()
        {
            // The payload holds CR, LF and '#', which must stay payload here. The two bytes after
            // '^' (0, 6) give its length of six bytes.
            byte[] payload = { 0x00, 0x0d, 0x0a, (byte)'#', 0x5e, 0xff };
            string frame = "ALL=^" + "\u0000\u0006" + Encoding.Latin1.GetString(payload);
            var (p, s) = Make(line => MemoryByteStream.WithCrc(frame));
            Assert.Equal(payload, p.GetBuffer("ALL"));
            // A plain text value where a binary frame is expected raises FormatException.
            Assert.Throws<FennovanProtocol.FormatException>(() => Make(line => MemoryByteStream.WithCrc("ALL=12")).Item1.GetBuffer("ALL"));
        }

        [Fact]
        public void WithoutCrc_RequestsCarryNoChecksumAndCommentsAreRelayed()
        {
            var comments = new List<string>();
            // The reply is a ';' comment line followed by the request with its last character
            // replaced by '!'.
            var (p, s) = Make(line => ";board ready\r\n" + line.Substring(0, line.Length - 1) + "!");
            p.RequireCrc = false;
            p.ReceivedComment += comments.Add;
            p.RunCommand("CLEAR");
            // Without CRC, exactly "CLEAR!" is written with no checksum appended, and the comment
            // line is not taken as the reply.
            Assert.Equal(new[] { "CLEAR!" }, s.Written);
            Assert.Equal(new[] { "board ready" }, comments);
        }
    }

    public class LineStreamTests
    {
        [Fact]
        public void SplitsLinesAcrossReadsAndSeparatesComments()
        {
            var stream = new MemoryByteStream();
            var lines = new LineStream(stream, 10);
            // The leading empty line is dropped. ";note" comes back as a line of its own after
            // "B=2", and "C=" and "3#FF" from two feeds are joined into one line.
            stream.Feed(MemoryByteStream.Bytes("\r\nA=1\r\nB=2;note\r\nC="));
            stream.Feed(MemoryByteStream.Bytes("3#FF\r\n"));
            var got = new List<string>();
            byte[] l;
            // Read returns null once no complete line is waiting, which ends the loop.
            while ((l = lines.Read()) != null)
                got.Add(Encoding.Latin1.GetString(l));
            Assert.Equal(new[] { "A=1", "B=2", ";note", "C=3#FF" }, got);

            lines.Write(MemoryByteStream.Bytes("X?"));
            Assert.Equal("X?", stream.Written.Single());
        }

        [Fact]
        public void Write_AppendsTheConfiguredLineEnd()
        {
            var stream = new MemoryByteStream();
            var lines = new LineStream(stream);
            lines.SetMode(LineStream.ModeSelect.Normal, new byte[] { 0x04 });
            lines.Write(MemoryByteStream.Bytes("X?"));
            lines.Mode = LineStream.ModeSelect.Normal;      // back to CR LF
            lines.Write(MemoryByteStream.Bytes("Y?"));
            Assert.Equal("X?\u0004Y?\r\n", stream.Sent.ToString());
        }

        [Fact]
        public void ReadReturnsALineThatItsOwnByteReadCompletes()
        {
            // The bytes' ready event was spent while the reader was busy: Read must not leave the
            // line it pulls in sitting in the queue.
            var stream = new MemoryByteStream();
            var lines = new LineStream(stream);
            stream.Feed(MemoryByteStream.Bytes("A=1\r\n"));
            Assert.Equal("A=1", Encoding.Latin1.GetString(lines.Read()));
            stream.Feed(MemoryByteStream.Bytes("B=2\r\n"), false);
            Assert.Equal("B=2", Encoding.Latin1.GetString(lines.Read()));
            // Null here shows the second line was returned and not also left waiting.
            Assert.Null(lines.Read());
        }

        [Fact]
        public void BinaryPayloadIsCollectedWithItsLine()
        {
            var stream = new MemoryByteStream();
            var lines = new LineStream(stream);
            // The length bytes (0, 2) take in the CR LF as payload, and the line then runs on to
            // the next CR LF, so "#12" belongs to it.
            stream.Feed(MemoryByteStream.Bytes("ALL=^\u0000\u0002\r\n#12\r\nN=1\r\n"));
            Assert.Equal("ALL=^\u0000\u0002\r\n#12", Encoding.Latin1.GetString(lines.Read()));
            Assert.Equal("N=1", Encoding.Latin1.GetString(lines.Read()));

            // A line end right after the payload ends the line.
            stream.Feed(MemoryByteStream.Bytes("ALL=^\u0000\u0001z\nN=2\n"));
            // A length of 1 takes "z", and the LF right after it ends the line.
            Assert.Equal("ALL=^\u0000\u0001z", Encoding.Latin1.GetString(lines.Read()));
            Assert.Equal("N=2", Encoding.Latin1.GetString(lines.Read()));
        }
    }

    public class ArcRecordTests
    {
        [Fact]
        public void ToCsv_SeparatesTheCountAndWritesPointDecimalsInAnyCulture()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // Under a culture with a comma decimal, a localised number would clash with the CSV's
            // comma separators. The expected row has point decimals and "1.5E-05", and finally
            // restores the thread's culture.
            CultureInfo.CurrentCulture = DeviceUnderTest.CommaDecimal();
            try
            {
                var arc = new Arc { Output = "EXTRACTOR", IsFirst = true, Samples = new[] { new MonitorSample(-0.02, 2000.5f, 1.5e-5f) } };
                string csv = new ArcRecord { Timestamp = 1.25, Count = 7, Arcs = new[] { arc } }.ToCsv();
                Assert.Equal("1.25,7,First:,EXTRACTOR,EXTRACTOR,IsFirst,,-0.02,2000.5,1.5E-05,," + Environment.NewLine, csv);
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }
    }

    public class MemoryFileTests
    {
        [Fact]
        public void LoadBinaryFile_ReadsAFileThatCannotBeWritten()
        {
            // The file is made owner-read-only and immutable, so only a read-only open can
            // succeed. Size must equal the 3 bytes written.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // Read-only for other users; immutable (chattr +i) for root as well.
            File.SetUnixFileMode(path, UnixFileMode.UserRead);
            Process.Start("chattr", "+i " + path).WaitForExit();
            try
            {
                var image = new MemoryFile();
                image.LoadBinaryFile(path);
                Assert.Equal(3u, image.Size);
            }
            finally
            {
                // The immutable flag has to be cleared before File.Delete can remove the file.
                Process.Start("chattr", "-i " + path).WaitForExit();
                File.Delete(path);
            }
        }
    }
}
