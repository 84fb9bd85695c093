// Sostituto di Microsoft Edge WebView2 (un motore di browser: qui non si ricostruisce) per far girare il Totem fuori
// da Windows. Stessi namespace e solo i membri che FinestraTotem usa. Scarica davvero le pagine in HTTP, ne mostra
// il testo e i collegamenti, e solleva gli eventi da quello che è successo davvero. Il processo del browser e quello
// del renderer sono processi figli veri (sleep, col nome in argv[0]); i loro pid vanno sull'uscita standard, così si
// può chiuderne uno e vedere la reazione del Totem.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    Timeout,
    CannotConnect,
    HostNameNotResolved,
    OperationCanceled,
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
    RenderProcessExited,
    RenderProcessUnresponsive,
}

public sealed class WebView2RuntimeNotFoundException(string message, Exception inner) : Exception(message, inner);

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    public string UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        // With no folder given, this stub uses a WebView2 folder under the temp path and ignores
        // browserExecutableFolder. The real CreateAsync puts its default folder beside the
        // executable and uses browserExecutableFolder to find a fixed-version runtime.
        var cartella = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2");
        Directory.CreateDirectory(cartella);
        return Task.FromResult(new CoreWebView2Environment(cartella));
    }

    /// <summary>Avvia il processo che fa da browser o da renderer.</summary>
    internal static Process AvviaProcesso(string tipo)
    {
        try
        {
            var p = Process.Start(new ProcessStartInfo("bash", $"-c \"exec -a msedgewebview2-{tipo} sleep infinity\"")
                { UseShellExecute = false })!;
            Console.WriteLine($"WebView2 {tipo}: pid {p.Id}");
            return p;
        }
        catch (Win32Exception e)
        {
            throw new WebView2RuntimeNotFoundException("Impossibile avviare il processo " + tipo + " del browser.", e);
        }
    }
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// These settings are only stored: nothing in this stub reads them, while the real control
    /// applies each one. The real IsPasswordAutosaveEnabled also starts false, not true.
    /// </summary>
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) : EventArgs
{
    public string Uri { get; } = uri;
    public ulong NavigationId { get; } = navigationId;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess,
    CoreWebView2WebErrorStatus webErrorStatus, int httpStatusCode) : EventArgs
{
    public ulong NavigationId { get; } = navigationId;
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
    public int HttpStatusCode { get; } = httpStatusCode;
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
}

public sealed class CoreWebView2
{
    private static readonly HttpClient Http = new();

    private readonly SynchronizationContext _ui;
    private readonly Action<Uri, string> _mostra;
    private readonly Process _browser;
    private Process? _renderer;
    private ulong _ultima;
    private bool _chiuso;

    internal CoreWebView2(Action<Uri, string> mostra)
    {
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        _mostra = mostra;
        _browser = Sorveglia(CoreWebView2Environment.AvviaProcesso("browser"), CoreWebView2ProcessFailedKind.BrowserProcessExited);
    }

    public CoreWebView2Settings Settings { get; } = new();

    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public void Navigate(string uri)
    {
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var indirizzo))
            throw new ArgumentException("Indirizzo non valido.", nameof(uri));
        _ = NavigaAsync(indirizzo);
    }

    /// <summary>Un clic su un collegamento della pagina mostrata.</summary>
    internal void Clic(string href, bool nuovaFinestra)
    {
        if (!System.Uri.TryCreate(new Uri(Source), href, out var indirizzo)) return;
        // Handled is never read here, so an unhandled request opens nothing; the real control
        // opens a popup window when no handler sets Handled.
        if (nuovaFinestra)
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(indirizzo.AbsoluteUri));
        else
            _ = NavigaAsync(indirizzo);
    }

    private async Task NavigaAsync(Uri indirizzo)
    {
        var id = ++_ultima;
        var inizio = new CoreWebView2NavigationStartingEventArgs(indirizzo.AbsoluteUri, id);
        NavigationStarting?.Invoke(this, inizio);
        if (inizio.Cancel || _chiuso)
        {
            Completa(id, CoreWebView2WebErrorStatus.OperationCanceled);
            return;
        }
        if (indirizzo.Scheme != System.Uri.UriSchemeHttp && indirizzo.Scheme != System.Uri.UriSchemeHttps)
        {
            // Un protocollo esterno si passa al sistema, se nessuno lo impedisce; la pagina resta quella di prima.
            LaunchingExternalUriScheme?.Invoke(this, new CoreWebView2LaunchingExternalUriSchemeEventArgs(indirizzo.AbsoluteUri));
            // Cancel is never read and nothing is launched. The real control passes the URI to the
            // system's handler for that scheme unless a handler cancels it.
            Completa(id, CoreWebView2WebErrorStatus.OperationCanceled);
            return;
        }
        if (_renderer is null || _renderer.HasExited)
            _renderer = Sorveglia(CoreWebView2Environment.AvviaProcesso("renderer"), CoreWebView2ProcessFailedKind.RenderProcessExited);
        try
        {
            using var risposta = await Http.GetAsync(indirizzo);
            if (risposta.Content.Headers.ContentDisposition?.DispositionType == "attachment")
            {
                // Cancel is ignored and nothing is saved. The real control goes on to download the
                // file unless a handler sets Cancel.
                DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs());
                Completa(id, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            var html = await risposta.Content.ReadAsStringAsync();
            // Una navigazione superata da una più nuova non arriva sullo schermo.
            if (id != _ultima || _chiuso)
            {
                Completa(id, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            var finale = risposta.RequestMessage?.RequestUri ?? indirizzo;
            Source = finale.AbsoluteUri;
            _mostra(finale, html);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id,
                risposta.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown, (int)risposta.StatusCode));
        }
        catch (HttpRequestException e)
        {
            Completa(id, Stato(e));
        }
        catch (TaskCanceledException)
        {
            Completa(id, CoreWebView2WebErrorStatus.Timeout);
        }
    }

    private void Completa(ulong id, CoreWebView2WebErrorStatus stato) =>
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, false, stato, 0));

    /// <summary>La causa di una connessione fallita, dalle eccezioni interne.</summary>
    private static CoreWebView2WebErrorStatus Stato(Exception e)
    {
        for (var x = e.InnerException; x is not null; x = x.InnerException)
        {
            if (x is WebException { Status: WebExceptionStatus.NameResolutionFailure }
                || x is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain })
                return CoreWebView2WebErrorStatus.HostNameNotResolved;
            if (x is WebException { Status: WebExceptionStatus.ConnectFailure } || x is SocketException)
                return CoreWebView2WebErrorStatus.CannotConnect;
        }
        return CoreWebView2WebErrorStatus.Unknown;
    }

    /// <summary>Alla fine del processo, ProcessFailed sul thread dell'interfaccia.</summary>
    private Process Sorveglia(Process processo, CoreWebView2ProcessFailedKind tipo)
    {
        processo.EnableRaisingEvents = true;
        processo.Exited += (_, _) => _ui.Post(_ =>
        {
            if (_chiuso) return;
            if (tipo == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // Senza browser non resta nessuna pagina.
                _chiuso = true;
                Termina(_renderer);
            }
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(tipo));
        }, null);
        return processo;
    }

    /// <summary>Chiude browser e renderer insieme al controllo, senza eventi.</summary>
    internal void Chiudi()
    {
        _chiuso = true;
        Termina(_renderer);
        Termina(_browser);
    }

    private static void Termina(Process? processo)
    {
        try
        {
            if (processo is { HasExited: false }) processo.Kill();
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // Già finito.
        }
    }
}
