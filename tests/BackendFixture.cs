using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackendStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Oblerio.Tests;

/// <summary>
/// Runs the backend stand-in on a free loopback port, points Api at it before Api is first
/// touched, and puts stubs/ first on PATH so that SignIn's browser is stubs/xdg-open.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public WebApplication Backend { get; } = BackendStub.Backend.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public Store Store => Backend.Services.GetRequiredService<Store>();

    public async Task InitializeAsync()
    {
        await Backend.StartAsync();
        Environment.SetEnvironmentVariable("OBLERIO_API_URL", Backend.Urls.First());
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "xdg-open"))) root = root.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public Task DisposeAsync() => Backend.StopAsync();

    /// <summary>Signs a new account in through the browser stand-in, as the app does.</summary>
    public static Task<Account> SignInNew(SignInProvider provider = SignInProvider.Google) =>
        SignIn.Run(provider, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
}

/// <summary>Session and Api are static, so every test that signs in runs in this one collection.</summary>
[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>;
