/*
 * Drives clsCommunicator end to end over two linked pseudo-terminals that socat makes in a fresh
 * temp folder: the communicator opens end A and the test plays the board on end B at 38400 baud.
 * Received frames go into a blocking queue drained with a timeout. Dispose stops the
 * communicator's thread, closes B, kills socat and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace namStepperMotor
{
    /// <summary>
    /// Each test joins clsCommunicator to one end of a socat pseudo-terminal pair, as the window
    /// does to a COM port, and plays the board on the other end.
    /// </summary>
    public class clsCommunicatorTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance keeps the pseudo-terminal links of concurrently
        /// running tests apart.
        /// </summary>
        private readonly string _sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process _oSocat;
        private readonly clsCommunicator _clsCom = new clsCommunicator();
        private readonly SerialPort _oBrdPor;
        private readonly BlockingCollection<byte[]> _qRxMsg = new BlockingCollection<byte[]>();

        public clsCommunicatorTests()
        {
            Directory.CreateDirectory(_sDir);
            _oSocat = Process.Start("socat", $"pty,raw,echo=0,link={_sDir}/A pty,raw,echo=0,link={_sDir}/B");
            // socat makes the links asynchronously, so this polls for both for up to five seconds.
            Stopwatch oWait = Stopwatch.StartNew();
            while (!(File.Exists(_sDir + "/A") && File.Exists(_sDir + "/B")) && oWait.ElapsedMilliseconds < 5000) Thread.Sleep(10);

            // The packer reuses its array, so each frame is copied at its own length.
            _clsCom.sktF61RxMsgOut = yaRxMsg => _qRxMsg.Add(new ArraySegment<byte>(yaRxMsg, 0, 4 + yaRxMsg[3]).ToArray());
            _clsCom.vSetComportNameX(_sDir + "/A");
            // The two-second read timeout makes a frame that never comes fail the read instead of
            // hanging the test.
            _oBrdPor = new SerialPort(_sDir + "/B", 38400) { ReadTimeout = 2000 };
            _oBrdPor.Open();
        }

        public void Dispose()
        {
            _clsCom.vExitStateMachineThreadX();
            _oBrdPor.Close();
            _oSocat.Kill();
            Directory.Delete(_sDir, true);
        }

        private byte[] yaReadFromBoardPort(int iLen)
        {
            byte[] yaRead = new byte[iLen];
            // Read can return fewer bytes than asked, so it loops until all iLen bytes are in.
            for (int i = 0; i < iLen; i += _oBrdPor.Read(yaRead, i, iLen - i)) { }
            return yaRead;
        }

        private void vWriteFromBoard(params byte[] yaTx)
        {
            _oBrdPor.Write(yaTx, 0, yaTx.Length);
            // Writes stand apart by more than the packer's 100 ms frame timeout.
            Thread.Sleep(200);
        }

        private byte[] yaNextRxMsg()
        {
            // On timeout the result is null, which fails the following Assert.Equal rather than
            // blocking.
            _qRxMsg.TryTake(out byte[] yaRxMsg, 2000);
            return yaRxMsg;
        }

        [Fact]
        public void Send_CommandFrameAsBuiltAndRequestWithFirstDataByteOnly()
        {
            _clsCom.vConstructAndTransmitMessageFromBasket(TeInstructionType.e_rx_msg_cmd_type_command, 0x10, new byte[] { 0x00, 0x64 }, 0x01);
            // Command frame: FF FF header, slave 01, length 05, type 03, register 10, data 00 64,
            // then 82, the ones' complement of 01+05+03+10+00+64 = 7D.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x01, 0x05, 0x03, 0x10, 0x00, 0x64, 0x82 }, yaReadFromBoardPort(9));

            _clsCom.vConstructAndTransmitMessageFromBasket(TeInstructionType.e_rx_msg_cmd_type_request, 0x10, new byte[] { 0x07, 0x64 }, 0x01);
            // A request carries type 02 and keeps only the first data byte, the second going out
            // as 00; E0 is the complement of 01+05+02+10+07+00 = 1F.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x01, 0x05, 0x02, 0x10, 0x07, 0x00, 0xE0 }, yaReadFromBoardPort(9));
        }

        [Fact]
        public void Receive_PassesGoodFramesOnly_SkippingNoiseAndBadChecksums()
        {
            vWriteFromBoard(0x00, 0x11, 0xFF, 0xF5, 0x01, 0x04, 0x03, 0x10, 0x64, 0x83);
            Assert.Equal(new byte[] { 0xFF, 0xF5, 0x01, 0x04, 0x03, 0x10, 0x64, 0x83 }, yaNextRxMsg());

            // A 00 checksum where 83 fits fails the check, so this frame is dropped and the next
            // take yields the request frame.
            vWriteFromBoard(0xFF, 0xF5, 0x01, 0x04, 0x03, 0x10, 0x64, 0x00);
            vWriteFromBoard(0xFF, 0xF5, 0x01, 0x04, 0x02, 0x10, 0x07, 0xE1);
            Assert.Equal(new byte[] { 0xFF, 0xF5, 0x01, 0x04, 0x02, 0x10, 0x07, 0xE1 }, yaNextRxMsg());

            // A cut-off frame is dropped after 100 ms, and frames sent back to back each arrive.
            vWriteFromBoard(0xFF, 0xF5, 0x01, 0x04, 0x03);
            vWriteFromBoard(0xFF, 0xF5, 0x01, 0x04, 0x03, 0x10, 0x64, 0x83, 0xFF, 0xF5, 0x02, 0x04, 0x03, 0x10, 0x64, 0x82,
                0xFF, 0xF5, 0x03, 0x04, 0x03, 0x10, 0x64, 0x81);
            Assert.Equal(new byte[] { 0xFF, 0xF5, 0x01, 0x04, 0x03, 0x10, 0x64, 0x83 }, yaNextRxMsg());
            Assert.Equal(new byte[] { 0xFF, 0xF5, 0x02, 0x04, 0x03, 0x10, 0x64, 0x82 }, yaNextRxMsg());
            Assert.Equal(new byte[] { 0xFF, 0xF5, 0x03, 0x04, 0x03, 0x10, 0x64, 0x81 }, yaNextRxMsg());
            Assert.Empty(_qRxMsg);
        }

        [Fact]
        public void Open_UnknownPortThrowsF91Error()
        {
            // Assert.Throws matches the exact type, so the error must be a plain Exception, not a
            // subclass.
            Exception ex = Assert.Throws<Exception>(() => _clsCom.vSetComportNameX("/tmp/noSuchStepperPort"));
            Assert.Equal("F91 Comport opening error", ex.Message);
        }
    }
}
