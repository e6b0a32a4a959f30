/*
 * Splits a serial byte stream into checksummed frames, hands each valid frame to a subscriber, and
 * builds and sends frames the other way. Bytes arrive one at a time from clsSerializer in
 * vF81RxModeIncomingDataHandler, which fills a 20-byte buffer and raises a first-byte flag and a
 * last-byte flag. A foreground thread started by the constructor loops over
 * vPackerModuleStateMachineExecutor. That method times each frame against a 100 ms limit, checks
 * the checksum of a finished frame and passes a copy to sktF81RxMsgOut. The buffer, its index and
 * both flags are shared by the two threads under _oRxMsgBufLck, and the thread runs until
 * vExitStateMachineThreadX is called.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace namStepperMotor
{
    internal class clsPacker
    {
        /// <summary>
        /// Created and wired in the constructor; it owns the serial port, so vSetComportNameX must
        /// be called before any byte can arrive or be written.
        /// </summary>
        private readonly clsSerializer _clsSer;

        public delegate void dgtRxMessage(byte[] yaRxMsg);

        /// <summary>
        /// Not set in the constructor, so the machine starts from the enum's default value.
        /// </summary>
        private TenuPckModStmSte _enuPckModStmSte;
        /// <summary>
        /// Set by vExitStateMachineThreadX and read once per pass of the loop in vPckModStmThrExe.
        /// </summary>
        private bool _bPckModStmThrExi;
        private Thread _thrPckModStmExe;

        private TenuPckIncLocCmd _enuPckIncLocCmd;

        /// <summary>
        /// Slot of the checksum byte in the frame in progress, worked out when the length byte
        /// arrives as 4 plus the length minus 1, so a length of 4 puts the checksum at slot 7.
        /// </summary>
        private byte _yRxMsgCsmIdx;

        /// <summary>
        /// Next buffer slot to write; the data handler sets it to 255 to restart, the following
        /// increment turns that into 0, and both the timeout and the end of a frame also put it
        /// back to 0.
        /// </summary>
        private byte _yRxMsgBufIdx;
        /// <summary>
        /// Holds one frame from slot 0 up; the index wraps at 20, so a frame can never be longer
        /// than this buffer.
        /// </summary>
        private byte[] _yaRxMsgBuf;
        public dgtRxMessage sktF81RxMsgOut
        {
            set => _sktF81RxMsgOut = value;
        }

        /// <summary>
        /// Raised when a 255 lands in slot 0 and cleared by the state machine when it starts timing
        /// the frame.
        /// </summary>
        private bool _bFstMsgRxBytSgn;
        /// <summary>
        /// Raised when the checksum slot is written; while it is set, the data handler holds back
        /// further bytes.
        /// </summary>
        private bool _bLstMsgRxBytSgn;

        /// <summary>
        /// Handed to the subscriber; the same array is refilled for every frame, so a subscriber
        /// that keeps the data must copy it.
        /// </summary>
        private byte[] _yaRxMsg;

        // It times the frame in progress across passes of the state machine.
        private readonly Stopwatch _oRxMsgRcgLtg = new Stopwatch();
        // The buffer, its index and the flags are shared by the serial event thread and the state
        // machine thread.
        private readonly object _oRxMsgBufLck = new object();

        private dgtRxMessage _sktF81RxMsgOut;

        public clsPacker()
        {
            _clsSer = new clsSerializer();
            // The handler is plugged in before any port is opened, because clsSerializer throws
            // for a received byte when no handler is set.
            _clsSer.sktF91DtaOut = vF81RxModeIncomingDataHandler;

            _yRxMsgBufIdx = 0;
            _yaRxMsgBuf = new byte[20];
            _bFstMsgRxBytSgn = false;
            _bLstMsgRxBytSgn = false;
            _yaRxMsg = new byte[20];

            _enuPckIncLocCmd = TenuPckIncLocCmd.NONE;


            _bPckModStmThrExi = false;
            // A new thread is a foreground thread by default, so it keeps the process alive until
            // vExitStateMachineThreadX is called.
            _thrPckModStmExe = new Thread(vPckModStmThrExe);
            _thrPckModStmExe.Start();
        }

        /// <summary>
        /// The loop has no wait, so the thread polls the state machine continuously.
        /// </summary>
        private void vPckModStmThrExe()
        {
            while (!_bPckModStmThrExi) vPackerModuleStateMachineExecutor();
        }

        private void vPackerModuleStateMachineExecutor()
        {
            switch (_enuPckModStmSte)
            {
                case TenuPckModStmSte.UNDEFINED:
                    _enuPckModStmSte = TenuPckModStmSte.STANDBY;
                    break;
                case TenuPckModStmSte.STANDBY:
                    _enuPckModStmSte = TenuPckModStmSte.WAITING_FOR_FIRST_INCOMING_RX_MESSAGE_BYTE;
                    break;
                case TenuPckModStmSte.WAITING_FOR_FIRST_INCOMING_RX_MESSAGE_BYTE:
                    if (_bFstMsgRxBytSgn)
                    {
                        _bFstMsgRxBytSgn = false;
                        // Timing starts when the state machine sees the flag, not when the byte
                        // arrived, so the 100 ms limit counts from a pass after the first byte.
                        _oRxMsgRcgLtg.Restart();
                        _enuPckModStmSte = TenuPckModStmSte.WAITING_FOR_LAST_INCOMING_RX_MESSAGE_BYTE;
                    }

                    break;
                case TenuPckModStmSte.WAITING_FOR_LAST_INCOMING_RX_MESSAGE_BYTE:
                    lock (_oRxMsgBufLck)
                    {
                        // The limit covers the whole frame: at 38400 baud with ten bits per byte a
                        // 7-byte frame takes about 2 ms, so only a stalled or broken frame reaches
                        // 100 ms.
                        if (_oRxMsgRcgLtg.ElapsedMilliseconds > 100)
                        {
                            _bFstMsgRxBytSgn = false;
                            _bLstMsgRxBytSgn = false;
                            // With the index reset, the next byte lands in slot 0, where only a
                            // 255 starts a new frame.
                            _yRxMsgBufIdx = 0;
                            _enuPckModStmSte = TenuPckModStmSte.RX_MESSAGE_TIMEOUT_OCCURRED;
                        }

                        // The timeout clears this flag, so a frame that took longer than 100 ms is
                        // dropped even if it has just ended.
                        if (_bLstMsgRxBytSgn)
                        {
                            _bLstMsgRxBytSgn = false;
                            _yRxMsgBufIdx = 0;
                            _enuPckModStmSte = TenuPckModStmSte.EVALUATING_INCOMING_COMMAND;
                        }
                    }

                    break;
                case TenuPckModStmSte.RX_MESSAGE_TIMEOUT_OCCURRED:
                    _enuPckModStmSte = TenuPckModStmSte.WAITING_FOR_FIRST_INCOMING_RX_MESSAGE_BYTE;
                    break;
                case TenuPckModStmSte.EVALUATING_INCOMING_COMMAND:
                    lock (_oRxMsgBufLck)
                    {
                        // The subscriber is called with the lock held, so it runs on this thread
                        // and incoming bytes wait until it returns; a frame with a wrong checksum
                        // is dropped without notice.
                        if (bCheckForValidChecksumInMessageX(_yaRxMsgBuf))
                            vSendRxMessageToOutputSocket(_yaRxMsgBuf);

                        _enuPckModStmSte = TenuPckModStmSte.WAITING_FOR_FIRST_INCOMING_RX_MESSAGE_BYTE;
                        // The next frame's bytes, held back in the data handler, may now fill the
                        // buffer.
                        Monitor.PulseAll(_oRxMsgBufLck);
                    }

                    break;
                // Once entered, directly or from any value the switch does not know, this state
                // never changes, and a finished frame is never evaluated, so the data handler then
                // holds back every later byte.
                case TenuPckModStmSte.CALL_DEVELOPER:
                    _enuPckModStmSte = TenuPckModStmSte.CALL_DEVELOPER;
                    break;
                default:
                    _enuPckModStmSte = TenuPckModStmSte.CALL_DEVELOPER;
                    break;
            }
        }

        /// <summary>
        /// Runs on the thread that reads the port, once per byte, and checks the frame shape as it
        /// goes. Slot 0 must be 255 and slot 1 must be 245, slot 3 sets the checksum slot, and
        /// writing that slot ends the frame. A mismatch in either header slot restarts at slot 0.
        /// </summary>
        private void vF81RxModeIncomingDataHandler(byte yRxMsgByte)
        {
            lock (_oRxMsgBufLck)
            {
                // A frame that has ended stays in the buffer until the state machine has checked it,
                // so the next frame's bytes wait here.
                while (_bLstMsgRxBytSgn || _enuPckModStmSte == TenuPckModStmSte.EVALUATING_INCOMING_COMMAND)
                    Monitor.Wait(_oRxMsgBufLck);

                // The byte is stored before any check, so a rejected header byte stays in the
                // buffer until it is overwritten.
                _yaRxMsgBuf[_yRxMsgBufIdx] = yRxMsgByte;
                switch (_yRxMsgBufIdx)
                {
                    case clsUnPackerConstants.cyMsgHdrOneIdx:
                        if (yRxMsgByte != 255)
                            _yRxMsgBufIdx = 255; //Fail: Does not match with message header byte one
                        else
                            _bFstMsgRxBytSgn = true; // The state machine times the frame from here.
                        break;
                    case clsUnPackerConstants.cyMsgHdrTwoIdx:
                        if (yRxMsgByte != 245)
                            _yRxMsgBufIdx = 255; //Fail: Does not match with message header byte two
                        break;
                    case clsUnPackerConstants.cyMsgMsgLenIdx:
                        _yRxMsgCsmIdx = clsUnPackerConstants.iNumOfPkgFraChr;
                        _yRxMsgCsmIdx += yRxMsgByte;
                        _yRxMsgCsmIdx--;
                        break;
                    default:
                        // Slot 2 also lands here but never ends a frame; if the length byte gives
                        // a checksum slot outside 4 to 19, the frame never ends here and only the
                        // 100 ms timeout drops it.
                        if (_yRxMsgBufIdx > clsUnPackerConstants.cyMsgMsgLenIdx)
                            if (_yRxMsgBufIdx == _yRxMsgCsmIdx)
                            {
                                // 255 wraps to 0 on the increment, so the next frame starts at slot 0.
                                _yRxMsgBufIdx = 255;
                                _bLstMsgRxBytSgn = true;
                            }

                        break;
                }

                _yRxMsgBufIdx++;
                // Wrapping at the buffer size keeps writes inside the 20 bytes when no end is
                // found.
                if (_yRxMsgBufIdx >= 20) _yRxMsgBufIdx = 0;
            }
        }

        private void evtReceivePackageTimeoutHandler(object sender, EventArgs e)
        {
        }


        public void vSetCommandX(TenuPckIncLocCmd enuPckIncLocCmd)
        {
            _enuPckIncLocCmd = enuPckIncLocCmd;
        }

        public void vExitStateMachineThreadX()
        {
            _bPckModStmThrExi = true;
        }

        public void vSetComportNameX(string sComPorNam)
        {
            stuComportSettings stuComSet = new stuComportSettings(sComPorNam, 38400, 8, StopBits.One, Parity.None, Handshake.None);
            _clsSer.vF91InitSerialPort(stuComSet);
            // vF91InitSerialPort already opens the port and throws if it cannot, so this call
            // finds the port open and does nothing unless it has been closed in between.
            _clsSer.OpenDefaultCommunicationChannel();
        }

        /// <summary>
        /// Builds a frame of the data length plus 7 bytes: two 255 header bytes, the slave address,
        /// the length, the instruction type, the register number, the data from slot 6, and a
        /// checksum. For two data bytes the array is 9 bytes, the length byte is 5, slots 2 to 7
        /// are summed and the checksum lands in slot 8.
        /// </summary>
        public void vConstructAndTransmitMessageFromBasket(TeInstructionType eInstructionType, byte yRegNum, byte[] baRegDta, byte ySlvAdd)
        {
            byte[] baTxMsg = new byte[baRegDta.Length + clsUnPackerConstants.MessageCharCount];
            // The length counts type, register, data and checksum; Convert.ToByte throws
            // OverflowException when the data exceeds 252 bytes.
            byte yMsgLen = Convert.ToByte(baRegDta.Length + 3);
            baTxMsg[clsUnPackerConstants.cyMsgHdrOneIdx] = 255;
            baTxMsg[clsUnPackerConstants.cyMsgHdrTwoIdx] = 255;
            baTxMsg[clsUnPackerConstants.cyMsgSlvAddIdx] = ySlvAdd;
            baTxMsg[clsUnPackerConstants.cyMsgMsgLenIdx] = yMsgLen;
            baTxMsg[clsUnPackerConstants.cyMsgInsTypIdx] = Convert.ToByte(eInstructionType);
            baTxMsg[clsUnPackerConstants.cyMsgRegNumIdx] = yRegNum;
            switch (eInstructionType)
            {
                case TeInstructionType.e_rx_msg_cmd_type_command:
                    for (int i = 0; i < baRegDta.Length; i++)
                    {
                        baTxMsg[clsUnPackerConstants.cyMsgDtaBytIdx + i] = baRegDta[i];
                    }

                    break;
                // A request sends only the first data byte, so baRegDta must hold at least one
                // byte; its full length still sizes the frame and the sum, and any further data
                // slots stay 0.
                case TeInstructionType.e_rx_msg_cmd_type_request:
                    baTxMsg[clsUnPackerConstants.cyMsgDtaBytIdx] = baRegDta[0];
                    break;
            }

            int iCmpChkSumIni = clsUnPackerConstants.iNumOfPkgFraChr - 2;
            int iCmpChkSumFin = baRegDta.Length + clsUnPackerConstants.cyMsgDtaBytIdx - 1;
            byte yTmp = 0;
            // The byte sum wraps modulo 256, and the checksum is 255 minus that sum, the same rule
            // bCheckForValidChecksumInMessageX applies on receipt.
            for (int i = iCmpChkSumIni; i <= iCmpChkSumFin; i++)
            {
                yTmp += baTxMsg[i];
            }

            baTxMsg[clsUnPackerConstants.cyMsgDtaBytIdx + baRegDta.Length] = Convert.ToByte((255 - yTmp) & 0xff);
            _clsSer.vF91TxModeIncomingDataHandler(baTxMsg);
        }

        /// <summary>
        /// Recomputes the checksum over slot 2 up to the slot before the checksum and compares it
        /// with the stored byte: for a length byte of 4 it sums slots 2 to 6 and reads slot 7. A
        /// length that would run past the array gives false.
        /// </summary>
        private bool bCheckForValidChecksumInMessageX(byte[] yaRxMsg)
        {
            int iMsgLen = clsUnPackerConstants.iNumOfPkgFraChr + yaRxMsg[clsUnPackerConstants.cyMsgMsgLenIdx];
            if (iMsgLen > yaRxMsg.Length) return false;
            byte yMsgLen = Convert.ToByte(iMsgLen);
            int iCmpChkSumIni = clsUnPackerConstants.cyMsgSlvAddIdx;
            int iCmpChkSumFin = yMsgLen - 2;
            byte yLstPosChkSum = Convert.ToByte(yMsgLen - 1);
            byte yTmp = 0;
            for (int i = iCmpChkSumIni; i <= iCmpChkSumFin; i++)
            {
                yTmp += yaRxMsg[i];
            }

            byte yCmpChkSum = Convert.ToByte(255 - yTmp);
            if (yCmpChkSum == yaRxMsg[yLstPosChkSum]) return true;
            return false;
        }


        /// <summary>
        /// The argument supplies only the length; the bytes are copied from _yaRxMsgBuf, which is
        /// the array the state machine passes. Nothing is copied or sent when no subscriber is set.
        /// </summary>
        private void vSendRxMessageToOutputSocket(byte[] yaRxMsg)
        {
            if (_sktF81RxMsgOut != null)
            {
                int iMsgLen = clsUnPackerConstants.iNumOfPkgFraChr + yaRxMsg[clsUnPackerConstants.cyMsgMsgLenIdx];
                if (iMsgLen > _yaRxMsg.Length || iMsgLen > _yaRxMsgBuf.Length) return;
                byte yMsgLen = Convert.ToByte(iMsgLen);
                for (int i = 0; i < yMsgLen; i++)
                {
                    _yaRxMsg[i] = _yaRxMsgBuf[i];
                }

                _sktF81RxMsgOut(_yaRxMsg);
            }
        }
    }

    /// <summary>
    /// iNumOfPkgFraChr counts the four bytes up to and including the length byte, which the length
    /// does not cover; MessageCharCount is the frame size minus the data, and the index constants
    /// are slot positions within a frame.
    /// </summary>
    public class clsUnPackerConstants
    {
        public const int iNumOfPkgFraChr = 4;
        public const int MessageCharCount = 7;
        public const byte yChkSumCmpByt = 0xAA;
        public const byte yNumOfPkgDtaChrMax = 20;
        public const byte NofBitsPerByte = 8;
        public const byte cyMsgHdrOneIdx = 0;
        public const byte cyMsgHdrTwoIdx = 1;
        public const byte cyMsgSlvAddIdx = 2;
        public const byte cyMsgMsgLenIdx = 3;
        public const byte cyMsgInsTypIdx = 4;
        public const byte cyMsgRegNumIdx = 5;
        public const byte cyMsgDtaBytIdx = 6;
        public const byte cyMsgHdrBytSiz = 4;
    }
}
