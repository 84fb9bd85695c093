using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using DorlaTec.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorlaTec.Tests;

/// <summary>Quel che serve ai test delle finestre: una cartella dati loro, l'attesa pompando i messaggi, i clic.</summary>
internal static class Aiuto
{
    public static readonly string Radice = Path.Combine(Path.GetTempPath(), "dorlatec-prove-" + Process.GetCurrentProcess().Id);
    public static string RegistroStub => Path.Combine(Radice, "stubs.txt");
    public const string Password = "Totem#2026";

    [ModuleInitializer]
    internal static void Prepara()
    {
        // Prima che Percorsi legga la cartella dei dati locali; i programmi sostituti scrivono in RegistroStub.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Radice);
        Environment.SetEnvironmentVariable("STUBS_REGISTRO", RegistroStub);
    }

    /// <summary>Una cartella dati vuota per ogni test.</summary>
    public static void Azzera()
    {
        if (Directory.Exists(Radice)) Directory.Delete(Radice, true);
        Directory.CreateDirectory(Percorsi.CartellaDati);
    }

    public static string Log => File.Exists(Percorsi.FileLog) ? File.ReadAllText(Percorsi.FileLog) : "";
    public static string Stub => File.Exists(RegistroStub) ? File.ReadAllText(RegistroStub) : "";

    public static void ScriviImpostazioni(string sito, string utente = "totem7") =>
        new ArchivioImpostazioni(Percorsi.FileImpostazioni).Salva(new Impostazioni { UtenteTotem = utente, IndirizzoSito = sito });

    /// <summary>Un'eccezione in una risposta automatica a una finestra: la rilancia il test.</summary>
    private static Exception? _errore;

    public static void Controlla()
    {
        var e = _errore;
        _errore = null;
        if (e is not null) throw new InvalidOperationException("Errore in una finestra automatica", e);
    }

    /// <summary>Pompa i messaggi finché la condizione vale.</summary>
    public static void Attendi(Func<bool> condizione, int secondi = 30)
    {
        var fine = DateTime.Now.AddSeconds(secondi);
        while (!condizione())
        {
            Controlla();
            if (DateTime.Now > fine) throw new TimeoutException("Condizione mai verificata. Log:\n" + Log);
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static IEnumerable<T> Tutti<T>(Control radice) where T : Control =>
        radice.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(Tutti<T>(c)));

    public static T Trova<T>(Control radice, string testo) where T : Control =>
        Tutti<T>(radice).First(c => c.Text.Contains(testo));

    /// <summary>Un clic, anche sui tasti a schermo che non si possono selezionare.</summary>
    public static void Premi(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);

    /// <summary>Quando compare una finestra di tipo T (anche modale), esegue l'azione una volta.</summary>
    public static void QuandoAppare<T>(Action<T> azione) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is not { } finestra) return;
            timer.Dispose();
            try
            {
                azione(finestra);
            }
            catch (Exception e)
            {
                // Non resta aperta una finestra modale che nessuno chiuderà.
                _errore = e;
                finestra.Close();
            }
        };
        timer.Start();
    }

    /// <summary>Scrive un testo con i tasti della tastiera a schermo, passando da maiuscole e simboli.</summary>
    public static void Digita(TastieraItaliana tastiera, string testo)
    {
        foreach (var c in testo)
        {
            if (c == ' ')
            {
                Premi(Trova<Button>(tastiera, "spazio"));
                continue;
            }
            var tasto = LayoutTastiera.Righe.SelectMany(r => r).First(t => t.Tipo == TipoTasto.Carattere
                && (t.Normale == c.ToString() || t.Maiuscolo == c.ToString() || t.Simbolo == c.ToString()));
            var modo = tasto.Normale == c.ToString() ? "" : tasto.Maiuscolo == c.ToString() ? "⇧ Maiusc" : "@#€";
            if (modo != "") Premi(Trova<Button>(tastiera, modo));
            Premi(Tutti<Button>(tastiera).First(b => b.Text == c.ToString()));
            if (modo != "") Premi(Trova<Button>(tastiera, modo == "@#€" ? "abc" : modo));
        }
    }

    /// <summary>Risponde alla finestra della password con la tastiera a schermo.</summary>
    public static void RispondiPassword(string password) => QuandoAppare<FinestraPassword>(f =>
    {
        Digita(Tutti<TastieraItaliana>(f).Single(), password);
        Premi(Trova<Button>(f, "Conferma"));
    });

    /// <summary>Apre il menu dal pulsante in basso a sinistra e sceglie la voce.</summary>
    public static void Menu(FinestraTotem totem, string voce)
    {
        QuandoAppare<FinestraMenu>(m => Premi(Trova<Button>(m, voce)));
        Trova<Button>(totem, "☰").PerformClick();
        Controlla();
    }

    public static int PortaLibera()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }
}

/// <summary>Un sito di prova su 127.0.0.1: registra le richieste e risponde con la funzione data.</summary>
internal sealed class Sito : IDisposable
{
    private readonly HttpListener _ascolto = new();
    public readonly List<string> Richieste = new();
    public string Indirizzo { get; } = $"http://127.0.0.1:{Aiuto.PortaLibera()}";

    public Sito(Func<HttpListenerRequest, HttpListenerResponse, bool>? risposta = null)
    {
        _ascolto.Prefixes.Add(Indirizzo + "/");
        _ascolto.Start();
        Task.Run(async () =>
        {
            while (_ascolto.IsListening)
            {
                var c = await _ascolto.GetContextAsync();
                lock (Richieste) Richieste.Add(c.Request.Url.PathAndQuery);
                if (risposta?.Invoke(c.Request, c.Response) != true)
                {
                    var corpo = System.Text.Encoding.UTF8.GetBytes("<html><title>Prova</title><body>Pagina " + c.Request.Url.AbsolutePath + "</body></html>");
                    c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                }
                c.Response.Close();
            }
        });
    }

    public int Conta(string parte)
    {
        lock (Richieste) return Richieste.Count(r => r.Contains(parte));
    }

    public void Dispose() => _ascolto.Close();
}
