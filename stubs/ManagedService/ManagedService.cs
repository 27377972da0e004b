// Stand-in for the Windows CE managed-service host library (ManagedService): service states and start types as the
// host keeps them in the registry (HKLM\Software\ManagedServices\<guid>), and the control message to a service. The
// host is not here: a message is recorded under the service's key, and the quit message marks it stopped.
using Microsoft.Win32;

namespace ManagedService
{
    public enum ServiceState
    {
        Stopped,
        Starting,
        Running,
        Stopping
    }

    public enum ServiceStartType
    {
        Manual,
        Automatic
    }

    public static class ServiceMessageHelper
    {
        private const int QuitServiceMessage = 6028;

        public static void SendMessage(string guid, int message)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\ManagedServices\\" + guid))
            {
                key.SetValue("LastMessage", message);
                if (message == QuitServiceMessage)
                    key.SetValue("ServiceState", ServiceState.Stopped.ToString());
            }
        }
    }
}
