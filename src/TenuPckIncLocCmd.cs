/*
 * Command codes: NONE is 0, and later members count up to STOP_MOTOR at 7.
 */
namespace namStepperMotor
{
	public enum TenuPckIncLocCmd
	{
		NONE = 0,
		TURN_MOTOR_CCW,
		TURN_MOTOR_CLW,
		SWITCH_LED_1_ON,
		SWITCH_LED_1_OFF,
		SWITCH_LED_2_ON,
		SWITCH_LED_2_OFF,
		STOP_MOTOR,
    }
} // end of namespace namStepperMotor
