namespace namStepperMotor
{
	/// <summary>
	/// Byte-backed so the value fits one message byte as sent.
	/// </summary>
	public enum TeInstructionType : byte
	{		
		e_rx_msg_cmd_type_request = 0b0000_0010, // 0x02 2
		e_rx_msg_cmd_type_command = 0b0000_0011, // 0x03 3
	}
} // end of namespace namStepperMotor
