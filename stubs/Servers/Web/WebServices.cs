// Stand-in host for the game's outside web services: auth (4000), server list (4001), social web
// socket (4002) and updates (4003), each bound to 127.0.0.1 only.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GClient.StandIns;

/// <summary>The four web stand-ins, running until stopped; tests start them in-process.</summary>
public sealed class WebServices : IAsyncDisposable
{
    public const int AuthPort = 4000, ServerListPort = 4001, SocialPort = 4002, UpdatePort = 4003;

    private readonly List<WebApplication> _apps = [];
    private readonly AccountStore _accounts;
    private readonly UpdateStandIn _update;

    private WebServices(string dataDir)
    {
        _accounts = new AccountStore(dataDir);
        _update = new UpdateStandIn(dataDir);
    }

    /// <summary>The release the update stand-in offers; null = no update (404). Can change while running.</summary>
    public UpdateRelease? Release { get => _update.Release; set => _update.Release = value; }

    /// <summary>Starts all four services on their fixed ports, keeping their data in <paramref name="dataDir"/>.</summary>
    public static async Task<WebServices> StartAsync(string dataDir, CancellationToken ct = default, UpdateRelease? release = null)
    {
        Directory.CreateDirectory(dataDir);
        var services = new WebServices(dataDir) { Release = release };
        try
        {
            var auth = services.Add(AuthPort);
            AuthStandIn.Map(auth, services._accounts);
            var social = new SocialStandIn(services._accounts, dataDir);
            social.Map(services.Add(SocialPort));
            ServerListStandIn.Map(services.Add(ServerListPort), dataDir, social);
            services._update.Map(services.Add(UpdatePort));
            foreach (var app in services._apps) await app.StartAsync(ct);
        }
        catch
        {
            await services.DisposeAsync();
            throw;
        }
        AuthTokens.Store = services._accounts;
        return services;
    }

    private WebApplication Add(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        // The owner stops the services; signals are not the hosts' business (tests run them in-process).
        builder.Services.AddSingleton<IHostLifetime, OwnerLifetime>();
        var app = builder.Build();
        _apps.Add(app);
        return app;
    }

    public async Task StopAsync()
    {
        Interlocked.CompareExchange(ref AuthTokens.Store, null, _accounts);
        foreach (var app in _apps)
        {
            try { await app.StopAsync(); } catch (Exception) { }
            await app.DisposeAsync();
        }
        _apps.Clear();
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private sealed class OwnerLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
