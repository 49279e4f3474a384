/*
 * Hosts a Kestrel server on the loopback address that serves one or more directories, each on its
 * own port. Serve records the directories and builds one binding per directory, starting at port
 * 32767. StartAsync then builds and starts a web host. When a port is taken, it moves unbound
 * endpoints to a new port and tries again until the bindings are bound or the port range runs out.
 * Status goes from Stopped through Starting to Started, and back through Stopping. Starting
 * requires Stopped and stopping requires Started; the SafelyStartAsync overloads choose between
 * start and restart from the current Status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Quaratia.PreviewServer;

internal class HttpPreviewServer : IDisposable
{
    /// <summary>
    /// First port tried; the binding at index n starts at PORT_MIN + n. StartAsync stops retrying
    /// once Bindings.NextPort reaches PORT_MAX.
    /// </summary>
    private const int PORT_MIN = 32767;
    private const int PORT_MAX = 65535;

    private readonly IPAddress _BindAddress = IPAddress.Loopback;
    private readonly IPrototypeGenerator _previewGenerator;
    private bool _Disposed;
    /// <summary>
    /// Holds the host's start task; assigned and awaited only within StartAsync.
    /// </summary>
    private Task _Current;

    private IWebHost _Host;

    /// <summary>
    /// Registered as a singleton in every host that is built, so the running app shares this same
    /// object.
    /// </summary>
    public PreviewServerBindings Bindings { get; private set; } = new();

    public HttpPreviewServer(IPrototypeGenerator previewGenerator)
    {
        _previewGenerator = previewGenerator;
    }

    public IReadOnlyCollection<Uri> Addresses { get; private set; }
    public IReadOnlyCollection<DirectoryInfo> Directories { get; private set; }
    public PreviewServerStatus Status { get; private set; }

    /// <summary>
    /// Sets served directory.
    /// </summary>
    public void Serve(DirectoryInfo directory)
    {
        Serve(new List<DirectoryInfo> { directory });
    }

    /// <summary>
    /// Sets served directory.
    /// </summary>
    public void Serve(IReadOnlyCollection<DirectoryInfo> directories)
    {
        Directories = directories;


        var bindings = directories.Select((directoryInfo, index) =>
        {
            var port = PORT_MIN + index;
            return new PreviewServerBinding
            {
                Directory = directoryInfo,
                Endpoint = new IPEndPoint(_BindAddress, port)
            };
        });

        // Replaces all previous bindings; a host that is already running keeps its ports until it
        // is restarted.
        Bindings.Clear();
        Bindings.AddRange(bindings);
    }

    /// <summary>
    /// Calls Serve() internally, so throws same exceptions.
    /// </summary>
    public Task ServeAndStartAsync(IReadOnlyCollection<DirectoryInfo> directories, CancellationToken cancellationToken = default)
    {
        Serve(directories);
        return StartAsync(cancellationToken);
    }


    /// <summary>
    /// Calls Serve() internally, so throws same exceptions.
    /// </summary>
    public async Task ServeAndRestartAsync(IReadOnlyCollection<DirectoryInfo> directories, CancellationToken cancellationToken = default)
    {
        // StopAsync throws unless Status is Started, so this works only on a running server.
        await StopAsync(cancellationToken);
        await ServeAndStartAsync(directories, cancellationToken);
    }

    public async Task RestartAsync(CancellationToken cancellationToken = default)
    {
        // Serves the last directories again, which rebuilds the bindings at their starting ports.
        await StopAsync(cancellationToken);
        await ServeAndStartAsync(Directories, cancellationToken);
    }

    /// <summary>
    /// Restarts server if it is currently running.
    /// </summary>
    public Task SafelyStartAsync(CancellationToken cancellationToken = default)
    {
        return StartSafelyImpl(cancellationToken);
    }

    /// <summary>
    /// Restarts server with new directory if it is currently running.
    /// </summary>
    public Task SafelyStartAsync(DirectoryInfo directory, CancellationToken cancellationToken = default)
    {
        return SafelyStartAsync(new[] { directory }, cancellationToken);
    }

    /// <summary>
    /// Restarts server with new directories if it is currently running.
    /// </summary>
    public Task SafelyStartAsync(IReadOnlyCollection<DirectoryInfo> directories, CancellationToken cancellationToken = default)
    {
        Serve(directories);
        return StartSafelyImpl(cancellationToken);
    }

    /// <summary>
    /// A running server is restarted with Directories; a stopped one is started with the current
    /// Bindings.
    /// </summary>
    private Task StartSafelyImpl(CancellationToken cancellationToken)
    {
        // не проверяем на наличие директорий
        if (Status == PreviewServerStatus.Started)
        {
            return RestartAsync(cancellationToken);
        }
        else
        {
            return StartAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Startup server.
    /// Throws exception if server is already running.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (Status != PreviewServerStatus.Stopped)
        {
            throw new InvalidOperationException("Couldn't start preview server. Server is already running or starting up.");
        }

        // Set before binding, so a second StartAsync during startup is rejected by the check
        // above.
        Status = PreviewServerStatus.Starting;

        // With no bindings, one endpoint on port 32767 with no directory is added, so Kestrel
        // always has an address to listen on.
        EnsureBindingsNotEmpty();

        // Each pass builds a new host from the current endpoints; the finally block below moves
        // endpoints that failed to bind before the next pass.
        while (!Bindings.Binded && Bindings.NextPort < PORT_MAX)
        {
            _Host = new WebHostBuilder()
                .UseKestrel((context, options) =>
                {
                    options.AddServerHeader = false;

                    foreach (var item in Bindings.Items)
                    {
                        options.Listen(item.Endpoint);
                    }
                })
                .UseStartup<Startup>()
                .ConfigureServices(services =>
                {
                    services.AddSingleton(Bindings);
                    services.AddSingleton(_previewGenerator);
                })
                .Build();

            try
            {
                _Current = _Host.StartAsync(cancellationToken);
                await _Current;
                Status = PreviewServerStatus.Started;
                return;
            }
            catch (IOException e) when (e.InnerException is AddressInUseException)
            {
                // A port conflict arrives as an IOException wrapping AddressInUseException; the
                // loop retries instead of failing.
                continue;
            }
            catch
            {
                // Any other failure resets Status to Stopped so a later StartAsync is allowed; the
                // finally block still runs before the rethrow.
                Status = PreviewServerStatus.Stopped;
                throw;
            }
            finally
            {
                // Runs after success, a port conflict or any other failure: each binding is marked
                // by whether Kestrel reports its endpoint, and unbound ones take Bindings.NextPort
                // for the next pass.
                var addressFeature = _Host.ServerFeatures.Get<IServerAddressesFeature>();

                var bindedUrls = addressFeature.Addresses.Select(ToIPEndpoint).ToList();

                foreach (var binding in Bindings.Items)
                {
                    binding.Binded = bindedUrls.Contains(binding.Endpoint);
                    if (!binding.Binded)
                    {
                        // waiting ipv6 support
                        // https://github.com/dotnet/aspnetcore/issues/5808
                        binding.Endpoint.Port = Bindings.NextPort;
                    }
                }

                // Addresses changes only when Bindings reports itself bound; otherwise it keeps
                // its previous value.
                if (Bindings.Binded)
                {
                    Addresses = addressFeature.Addresses.Select(ToUri).ToList();
                }
            }
        }

        // Reached only when NextPort reaches PORT_MAX before Bindings reports itself bound.
        Status = PreviewServerStatus.Stopped;
        throw new Exception("Preview server start has failed. Couldn't find available http port.");
    }

    private void EnsureBindingsNotEmpty()
    {
        if (Bindings.Empty)
        {
            Bindings.Add(new PreviewServerBinding
            {
                Endpoint = new IPEndPoint(_BindAddress, PORT_MIN)
            });
        }
    }

    /// <summary>
    /// Shutdown server.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (Status != PreviewServerStatus.Started)
        {
            throw new InvalidOperationException("Couldn't stop preview server. Server is not started.");
        }

        Status = PreviewServerStatus.Stopping;


        if (_Host != null)
        {
            // Signals the host to stop, then waits until shutdown finishes or the token is
            // cancelled.
            _Host.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>().StopApplication();
            await _Host.WaitForShutdownAsync(cancellationToken);
        }

        Status = PreviewServerStatus.Stopped;
    }

    /// <summary>
    /// Unlike StopAsync, this does not wait for shutdown, and it also clears Bindings, so the next
    /// start uses the single default binding unless Serve is called first.
    /// </summary>
    public void StopServer()
    {
        if (Status != PreviewServerStatus.Started)
        {
            throw new InvalidOperationException("Couldn't stop preview server. Server is not started.");
        }

        Status = PreviewServerStatus.Stopping;


        if (_Host != null)
        {
            _Host.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>().StopApplication();
        }

        Bindings.Clear();

        Status = PreviewServerStatus.Stopped;

    }

    private static IPEndPoint ToIPEndpoint(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            // A negative Uri.Port, meaning the URL had no port, becomes 0.
            return new IPEndPoint(IPAddress.Parse(uri.Host), uri.Port < 0 ? 0 : uri.Port);
        }

        throw new FormatException("Failed to parse text to IPEndPoint");
    }

    private static Uri ToUri(string url)
    {
        return new Uri(url);
    }

    #region idispose-impl

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Repeat calls return at once; the host is disposed only when called through Dispose().
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_Disposed)
        {
            return;
        }

        if (disposing)
        {
            _Host?.Dispose();
        }

        _Disposed = true;
    }

    #endregion
}
