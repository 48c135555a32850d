// Stand-in for 3ds Max's ManagedServices.MaxscriptSDK: only the member the plug-in calls.
// There is no MAXScript outside 3ds Max, so no command runs.
namespace ManagedServices
{
    public static class MaxscriptSDK
    {
        public static bool ExecuteMaxscriptCommand(string command)
        {
            return false;
        }
    }
}
