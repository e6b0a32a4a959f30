/*
 * Sits between the caller and clsPacker: it creates the packer, forwards port selection and
 * outgoing frames to it, and passes each valid received frame on to sktF61RxMsgOut. It also runs
 * its own foreground thread over a small state machine. Constructing it therefore starts two
 * threads, this one and the packer's, and vExitStateMachineThreadX must stop both before the
 * process can end.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace namStepperMotor
{
    internal class clsCommunicator
    {
        public delegate void dgtRxMessage(byte[] yaRxMsg);

        private readonly System.Windows.Forms.Timer tmrComModStmClk;
        private TenuComModStmSte _enuComModStmSte;
        private bool _bComModStmThrExi;
        private Thread _thrComModStmExe;

        private TenuComIncLocCmd _enuComIncLocCmd;

        private clsPacker _clsPck;
        private dgtRxMessage _sktF61RxMsgOut;

        public dgtRxMessage sktF61RxMsgOut
        {
            set => _sktF61RxMsgOut = value;
        }

        /// <summary>
        /// Runs on the packer's state machine thread while the packer holds its buffer lock, so a
        /// slow subscriber delays the reading of the next frame; with no subscriber the frame is
        /// dropped.
        /// </summary>
        private void vF61RxMsgHandler(byte[] yaRxMsg)
        {
            if (_sktF61RxMsgOut != null) _sktF61RxMsgOut(yaRxMsg);
        }

        private class cstCommunicator
        {
            public const int iomModStmTmrTmoMsc = 2000;
        }

        public clsCommunicator()
        {
            tmrComModStmClk = new System.Windows.Forms.Timer();
            tmrComModStmClk.Enabled = false;
            tmrComModStmClk.Interval = cstCommunicator.iomModStmTmrTmoMsc;
            tmrComModStmClk.Tick += tmrComModStmClk_Tick;

            _enuComModStmSte = TenuComModStmSte.UNDEFINED;
            _enuComIncLocCmd = TenuComIncLocCmd.NONE;

            _clsPck = new clsPacker();
            _clsPck.sktF81RxMsgOut = vF61RxMsgHandler;

            _bComModStmThrExi = false;
            _thrComModStmExe = new Thread(vComModStmThrExe);
            _thrComModStmExe.Start();
        }

        /// <summary>
        /// Polls without waiting until the exit flag is set.
        /// </summary>
        private void vComModStmThrExe()
        {
            while (!_bComModStmThrExi) vCommunicatorModuleStateMachineExecutor();
        }

        private void tmrComModStmClk_Tick(object sender, EventArgs e)
        {
        }

        private void vCommunicatorModuleStateMachineExecutor()
        {
            switch (_enuComModStmSte)
            {
                case TenuComModStmSte.UNDEFINED:
                    _enuComModStmSte = TenuComModStmSte.STANDBY;
                    break;
                case TenuComModStmSte.STANDBY:
                    _enuComModStmSte = TenuComModStmSte.WAITING_FOR_INCOMING_COMMAND;
                    break;
                case TenuComModStmSte.WAITING_FOR_INCOMING_COMMAND:
                    // Only a command other than NONE moves the machine on, and
                    // EVALUATING_INCOMING_COMMAND leaves the state unchanged, so once there it
                    // stays.
                    if (_enuComIncLocCmd != TenuComIncLocCmd.NONE) _enuComModStmSte = TenuComModStmSte.EVALUATING_INCOMING_COMMAND;
                    break;
                case TenuComModStmSte.EVALUATING_INCOMING_COMMAND:
                    break;
                // This state, also reached from any unknown value, never changes.
                case TenuComModStmSte.CALL_DEVELOPER:
                    _enuComModStmSte = TenuComModStmSte.CALL_DEVELOPER;
                    break;
                default:
                    _enuComModStmSte = TenuComModStmSte.CALL_DEVELOPER;
                    break;
            }
        }

        /// <summary>
        /// Ends this state machine's thread and the packer's, so that closing the window can end the
        /// process.
        /// </summary>
        public void vExitStateMachineThreadX()
        {
            // Each flag is read once per pass, so each thread ends after its current pass rather
            // than at once.
            _bComModStmThrExi = true;
            _clsPck.vExitStateMachineThreadX();
        }

        public void vSetComportNameX(string sComPorNam)
        {
            _clsPck.vSetComportNameX(sComPorNam);
        }

        public void vConstructAndTransmitMessageFromBasket(TeInstructionType eInstructionType, byte yRegNum, byte[] baRegDta, byte ySlvAdd)
        {
            _clsPck.vConstructAndTransmitMessageFromBasket(eInstructionType, yRegNum, baRegDta, ySlvAdd);
        }
    }
}
