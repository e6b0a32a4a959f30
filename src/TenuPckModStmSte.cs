/*
 * States with UNDEFINED at zero; the later members take implicit values 1 to 6 in declaration
 * order.
 */
namespace namStepperMotor
{
    public enum TenuPckModStmSte
    {
        UNDEFINED = 0,
        STANDBY,
        WAITING_FOR_FIRST_INCOMING_RX_MESSAGE_BYTE,
        WAITING_FOR_LAST_INCOMING_RX_MESSAGE_BYTE,
        RX_MESSAGE_TIMEOUT_OCCURRED,
        EVALUATING_INCOMING_COMMAND,
        CALL_DEVELOPER,
	}
} // end of namespace namStepperMotor
