namespace namStepperMotor
{
	public enum TenuComIncLocCmd
	{
		/// <summary>
		/// Zero is the default value, so an unset command reads as NONE.
		/// </summary>
		NONE = 0,
		SWITCH_LED_1_ON,
		SWITCH_LED_1_OFF,
		SWITCH_LED_2_ON,
		SWITCH_LED_2_OFF,
    }
} // end of namespace namStepperMotor
