/*
 * Device states numbered 1 to 9; default(State) is 0, which names no member.
 */
namespace Brimerel.MIP.AI.AIServices
{
    public enum State
    {
        StartUp = 1,
        Resetting = 2,
        Standby = 3,
        Initializing = 4,
        Idle = 5,
        Busy = 6,
        Paused = 7,
        ErrorHandling = 8,
        InError = 9
    }
}
