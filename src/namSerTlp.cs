/*
 * Callback types: a relay delegate receives a parameterless message callback.
 */
namespace namStepperMotor
{
    public delegate void RxMessageCallback();
    public delegate void RxMessageCallbackRelay( RxMessageCallback callback );
}
