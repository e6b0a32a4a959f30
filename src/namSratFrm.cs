using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Resources;
using namStepperMotor;

namespace namStepperMotor
{
    /// <summary>
    /// Delegates to a non-GUI module, i.e. prototype descriptions 
    /// of functions or methods that will be called from inside this module. 
    /// </summary>
    public delegate void dgtComportSelection(String sSelComPor);
    /// <summary>
    /// Raised to ask the GUI to open its COM port selection dialog.
    /// </summary>
    public delegate void dgtFormComportSelectOpenRequest();
    /// <summary>
    /// Sends exactly one byte to the serial link per call.
    /// </summary>
    public delegate void dgtSingleCharacterSocket(byte txChr);
}  // namespace namStepperMotor
