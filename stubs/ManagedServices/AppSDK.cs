// Stand-in for 3ds Max's ManagedServices.AppSDK: only the member the plug-in calls.
// In 3ds Max it parents the window to the 3ds Max main window; outside 3ds Max there is none.
using System.Windows;

namespace ManagedServices
{
    public static class AppSDK
    {
        public static void ConfigureWindowForMax(Window window)
        {
        }
    }
}
