using System;
using System.Threading;

namespace Oblerio;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Velopack must run first: during install, update or uninstall hooks it may exit the
        // process before any window or mutex exists.
        Velopack.VelopackApp.Build().Run();

        // Only one instance runs at a time; a second launch exits at once.
        using var mutex = new Mutex(true, "Oblerio.SingleInstance", out var firstInstance);
        // The mutex is held until Main returns, so later launches exit while this copy runs.
        if (!firstInstance) return;

        new App().Run();
    }
}
