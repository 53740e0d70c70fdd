/*
 * Lists five launcher lifecycle states with explicit integer values, Idle being zero.
 */
namespace VallaRel
{
    public enum LauncherState
    {
        Idle = 0,
        Starting = 1,
        Running = 2,
        Stopping = 3,
        Error = 4
    }
}
