// Stand-in for the device's VNC server (winCeVncServer\winvnc.exe), which the web service's RestartVnc ends by its
// exe name and starts again. It serves no screen: it runs until it is killed.
using System.Threading;

internal static class Program
{
    private static void Main()
    {
        Thread.Sleep(Timeout.Infinite);
    }
}
