/*
 * State values, with UNDEFINED as zero so default-initialized fields read UNDEFINED.
 */
namespace namStepperMotor
{
    public enum TenuComModStmSte
    {
        UNDEFINED = 0,
        STANDBY,
        WAITING_FOR_INCOMING_COMMAND,
        EVALUATING_INCOMING_COMMAND,
        CALL_DEVELOPER,
	}
} // end of namespace namStepperMotor
