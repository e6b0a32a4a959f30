/*
 * Builds a fixed-layout window around one clsCommunicator: Open hands it the chosen port name, and
 * Send parses the hex fields into a frame. Received frames arrive through the sktF61RxMsgOut
 * delegate on the packer's thread, are turned into spaced hex text there and are posted to the
 * list. Closing the window stops the communicator's thread.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace namStepperMotor
{
    /// <summary>
    /// The main window: it opens a COM port, sends one frame at a time and lists the frames that
    /// pass the packer's checksum.
    /// </summary>
    internal class frmMain : Form
    {
        private readonly clsCommunicator _clsCom;

        private readonly ComboBox cmbComPor = new ComboBox { Location = new Point(110, 12), Width = 200 };
        private readonly Button btnOpn = new Button { Text = "Open", Location = new Point(320, 10) };
        private readonly ComboBox cmbInsTyp = new ComboBox { Location = new Point(110, 47), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox txtSlvAdd = new TextBox { Location = new Point(110, 77), Width = 60 };
        private readonly TextBox txtRegNum = new TextBox { Location = new Point(110, 107), Width = 60 };
        private readonly TextBox txtRegDta = new TextBox { Location = new Point(110, 137), Width = 200 };
        private readonly Button btnSnd = new Button { Text = "Send", Location = new Point(320, 135) };
        private readonly ListBox lstRxMsg = new ListBox { Location = new Point(10, 195), Size = new Size(385, 160) };

        public frmMain()
        {
            Text = "Stepper Motor";
            ClientSize = new Size(405, 365);
            vAddLabel("COM port", 15);
            vAddLabel("Instruction", 50);
            vAddLabel("Slave (hex)", 80);
            vAddLabel("Register (hex)", 110);
            vAddLabel("Data (hex)", 140);
            vAddLabel("Received frames", 175);
            // Ports are read once, when the window is built, so a port that appears later is not
            // listed until restart.
            cmbComPor.Items.AddRange(SerialPort.GetPortNames());
            // The enum values themselves are the items, so SelectedItem casts straight back to
            // TeInstructionType at Send.
            cmbInsTyp.Items.AddRange(new object[] { TeInstructionType.e_rx_msg_cmd_type_command, TeInstructionType.e_rx_msg_cmd_type_request });
            cmbInsTyp.SelectedIndex = 0;
            btnOpn.Click += btnOpn_Click;
            btnSnd.Click += btnSnd_Click;
            Controls.AddRange(new Control[] { cmbComPor, btnOpn, cmbInsTyp, txtSlvAdd, txtRegNum, txtRegDta, btnSnd, lstRxMsg });

            _clsCom = new clsCommunicator();
            _clsCom.sktF61RxMsgOut = vF61RxMsgHandler;
        }

        private void vAddLabel(string sTxt, int iTop)
        {
            Controls.Add(new Label { Text = sTxt, Location = new Point(10, iTop), AutoSize = true });
        }

        private void btnOpn_Click(object sender, EventArgs e)
        {
            try
            {
                // The port combo box keeps its default editable style, so a typed port name is
                // used as well as a listed one.
                _clsCom.vSetComportNameX(cmbComPor.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Comport error");
            }
        }

        private void btnSnd_Click(object sender, EventArgs e)
        {
            try
            {
                // Data is space-separated hex bytes, e.g. "00 64" gives {0x00, 0x64}; any part
                // that isn't hex throws and is shown as a Send error.
                byte[] baRegDta = Array.ConvertAll(txtRegDta.Text.Trim().Split(' '), s => Convert.ToByte(s, 16));
                // Arguments go in the order instruction, register, data, slave, which differs from
                // the order of the fields on screen.
                _clsCom.vConstructAndTransmitMessageFromBasket((TeInstructionType)cmbInsTyp.SelectedItem,
                    Convert.ToByte(txtRegNum.Text, 16), baRegDta, Convert.ToByte(txtSlvAdd.Text, 16));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Send error");
            }
        }

        /// <summary>
        /// This runs on the packer's thread, and the packer reuses the array for the next frame, so
        /// the frame is turned into text here and only the text goes to the UI thread.
        /// </summary>
        private void vF61RxMsgHandler(byte[] yaRxMsg)
        {
            // Only this frame's bytes are shown, since the reused array can hold more; the count
            // is the fixed framing size plus the frame's own length byte.
            int iMsgLen = clsUnPackerConstants.iNumOfPkgFraChr + yaRxMsg[clsUnPackerConstants.cyMsgMsgLenIdx];
            string sRxMsg = BitConverter.ToString(yaRxMsg, 0, iMsgLen).Replace('-', ' ');
            // BeginInvoke posts without waiting, so the packer's thread is not held up by the list
            // update.
            BeginInvoke((Action)(() => lstRxMsg.Items.Add(sRxMsg)));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The form starts no thread of its own; this stops the communicator's background
            // thread when the window closes.
            _clsCom.vExitStateMachineThreadX();
            base.OnFormClosed(e);
        }
    }
}
