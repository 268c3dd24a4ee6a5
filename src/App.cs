using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Oblerio;

/// <summary>The application: starts crash reporting and telemetry, signs the user in and opens the snippets window.</summary>
public sealed class App : Application
{
    public AppSettings Settings { get; } = AppSettings.Load();

    public App()
    {
        DispatcherUnhandledException += (_, e) => Telemetry.RecordFatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Telemetry.RecordFatal((Exception)e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => Telemetry.RecordNonFatal(e.Exception);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Telemetry.QueuePendingCrash();
        _ = Telemetry.Flush();
        Api.WarmUp();

        var choice = MessageBox.Show("Sign in with Google?\n\nYes: Google    No: Apple", "Oblerio", MessageBoxButton.YesNoCancel);
        if (choice == MessageBoxResult.Cancel) { Shutdown(); return; }
        try
        {
            await SignIn.Run(choice == MessageBoxResult.Yes ? SignInProvider.Google : SignInProvider.Apple, CancellationToken.None);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't sign in: " + ex.Message, "Oblerio");
            Shutdown();
            return;
        }
        // The snippets window is the only window, so closing it ends the app.
        MainWindow = new SnippetsWindow();
        MainWindow.Show();
    }
}
