/*
 * Owns the SerialPort and moves raw bytes between it and one subscriber. Received bytes are handed
 * over one at a time through sktF91DtaOut, and arrays passed to vF91TxModeIncomingDataHandler are
 * written out unchanged. vF91InitSerialPort applies the settings, subscribes to DataReceived and
 * opens the port; on Mono it also starts a background thread that polls the port. Both receive
 * paths end in DataReceivedEventHandler.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace namStepperMotor
{
    internal class clsSerializer
    {
        public delegate void ByteReceivedHandler(byte yRxMsgByt);

        private ByteReceivedHandler _sktF91DtaOut;

        private byte[] baRxMsg;

        public ByteReceivedHandler sktF91DtaOut
        {
            set => _sktF91DtaOut = value;
        }

        private SerialPort _oSerPor;

        /// <summary>
        /// Checked once for the process; only the Mono runtime defines the type Mono.Runtime.
        /// </summary>
        private static readonly bool _bMono = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// Started at most once, by the first vF91InitSerialPort on Mono that opens the port, and
        /// kept for the life of the process.
        /// </summary>
        private Thread _thrMonRxPmp;

        public clsSerializer()
        {
            _oSerPor = new SerialPort();
            baRxMsg = new byte[20];
        }

        /// <summary>
        /// Called once per received byte on the reading thread; the subscriber may block here,
        /// which stalls reading until it returns, and with no subscriber this throws on that
        /// thread.
        /// </summary>
        public void vF91RxModeOutgoingDataHandler(byte yRxChr)
        {
            if (_sktF91DtaOut != null)
            {
                _sktF91DtaOut(yRxChr);
            }
            else
            {
                throw new Exception("Serializer, Data received socket, no plug detected");
            }
        }

        public void vF91TxModeIncomingDataHandler(byte[] yaTxDta)
        {
            vWriteByteArrayDataToDefaultSerialPort(yaTxDta);
        }

        /// <summary>
        /// A failure to open is shown in a message box rather than thrown, unlike in
        /// vF91InitSerialPort.
        /// </summary>
        public void OpenDefaultCommunicationChannel()
        {
            if (!_oSerPor.IsOpen)
            {
                try
                {
                    _oSerPor.Open();
                }
                catch
                {
                    MessageBox.Show("Unable to open Comport: " + _oSerPor.PortName + "\nProbably it is occupied by some other running Application...", "Comport error");
                }
            }
        }

        public void vF91InitSerialPort(stuComportSettings portSettings)
        {
            // SerialPort refuses a new PortName while open, so an open port is closed first.
            if (_oSerPor.IsOpen)
            {
                _oSerPor.Close();
            }

            _oSerPor.PortName = portSettings.sPortName;
            _oSerPor.BaudRate = portSettings.iBaudRate;
            _oSerPor.DataBits = portSettings.iDataBits;
            _oSerPor.StopBits = portSettings.eStopBits;
            _oSerPor.Parity = portSettings.eParity;
            _oSerPor.Handshake = portSettings.eHandshake;
            // A threshold of 1 raises DataReceived as soon as a single byte is waiting.
            // Mono's setter throws NotImplementedException; its getter already answers 1.
            if (!_bMono) _oSerPor.ReceivedBytesThreshold = 1;
            _oSerPor.DtrEnable = true;
            _oSerPor.RtsEnable = true;
            // Removing before adding keeps exactly one subscription when this method is called
            // again.
            _oSerPor.DataReceived -= DataReceivedEventHandler;
            _oSerPor.DataReceived += DataReceivedEventHandler;
            try
            {
                _oSerPor.Open();
            }

            catch
            {
                throw new Exception("F91 Comport opening error");
            }

            // Mono's SerialPort never raises DataReceived, so a thread of our own drains the port.
            if (_bMono && _thrMonRxPmp == null)
            {
                _thrMonRxPmp = new Thread(vMonoRxPumpThrExe) { IsBackground = true };
                _thrMonRxPmp.Start();
            }
        }

        /// <summary>
        /// Sleeps 1 ms whenever the port is closed or empty; bytes are read on this thread, so on
        /// Mono the subscriber runs here.
        /// </summary>
        private void vMonoRxPumpThrExe()
        {
            while (true)
            {
                try
                {
                    if (_oSerPor.IsOpen && _oSerPor.BytesToRead > 0) DataReceivedEventHandler(_oSerPor, null);
                    else Thread.Sleep(1);
                }
                // The port may be closed under this thread by a second vF91InitSerialPort; the
                // loop carries on and reads the reopened port.
                catch (InvalidOperationException) { }
                // A far end that hung up fails every read, so the port is closed until reopened.
                catch (IOException) { _oSerPor.Close(); }
            }
        }

        /// <summary>
        /// One event can stand for several bytes, so it reads until none are waiting, handing them
        /// over in arrival order; on .NET, SerialPort raises it on a secondary thread, not the UI
        /// thread.
        /// </summary>
        public void DataReceivedEventHandler(Object sender, SerialDataReceivedEventArgs e)
        {
            while (_oSerPor.BytesToRead > 0)
            {
                vF91RxModeOutgoingDataHandler((byte)_oSerPor.ReadByte());
            }
        }

        /// <summary>
        /// Writes the whole array in one call; SerialPort throws if the port is not open.
        /// </summary>
        private void vWriteByteArrayDataToDefaultSerialPort(byte[] yaTxDta)
        {
            _oSerPor.Write(yaTxDta, 0, yaTxDta.Length);
        }
    }

    /// <summary>
    /// Value holder for the settings that vF91InitSerialPort copies onto the port.
    /// </summary>
    public struct stuComportSettings
    {
        private string _sPortName;
        private Int32 _iBaudRate;
        private Int32 _iDataBits;
        private StopBits _eStopBits;
        private Parity _eParity;
        private Handshake _eHandshake;

        public stuComportSettings(string sPorNam, Int32 iBauRat, Int32 iDtaBts, StopBits eStoBts, Parity eParTyp, Handshake eHndShk)
        {
            _sPortName = sPorNam;
            _iBaudRate = iBauRat;
            _iDataBits = iDtaBts;
            _eStopBits = eStoBts;
            _eParity = eParTyp;
            _eHandshake = eHndShk;
        }

        public string sPortName
        {
            get => _sPortName;
            set => _sPortName = value;
        }

        public Int32 iBaudRate
        {
            get => _iBaudRate;
            set => _iBaudRate = value;
        }

        public Int32 iDataBits
        {
            get => _iDataBits;
            set => _iDataBits = value;
        }

        public StopBits eStopBits
        {
            get => _eStopBits;
            set => _eStopBits = value;
        }

        public Parity eParity
        {
            get => _eParity;
            set => _eParity = value;
        }

        public Handshake eHandshake
        {
            get => _eHandshake;
            set => _eHandshake = value;
        }
    }
}
