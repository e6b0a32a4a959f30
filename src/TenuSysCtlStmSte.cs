/*
 * Mirrors TenuComModStmSte's names and values, UNDEFINED 0 through CALL_DEVELOPER 4.
 */
namespace namStepperMotor
{
    public enum TenuSysCtlStmSte
    {
        UNDEFINED = 0,
        STANDBY,
        WAITING_FOR_INCOMING_COMMAND,
        EVALUATING_INCOMING_COMMAND,
        CALL_DEVELOPER,
	}
} // end of namespace namStepperMotor
