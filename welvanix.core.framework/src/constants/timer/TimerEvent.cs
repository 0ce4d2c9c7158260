/*
 * Timer events for changes of second, minute, hour and day, implicitly numbered 0 to 3.
 */
namespace welvanix.core.framework.constants.timer
{
    public enum TimerEvent
    {
        SecondChanged,
        MinuteChanged,
        HourChanged,
        DayChanged
    }
}
