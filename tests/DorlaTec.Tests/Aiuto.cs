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
        Sito.Nuovo();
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

/// <summary>
/// Il sito di prova su 127.0.0.1: registra le richieste, risponde con una pagina o rimanda altrove. Uno solo, aperto
/// prima di ogni altro socket e mai chiuso: sotto Mono, dopo una connessione rifiutata, a volte un socket aperto subito
/// dopo si ritrova chiuso, e il sito di un test rifiutava le connessioni.
/// </summary>
internal sealed class Sito
{
    private static readonly Sito Unico = new();
    private readonly TcpListener _ascolto = new(IPAddress.Loopback, 0);
    private readonly List<string> _richieste = new();
    private Func<string, string?>? _rimanda;

    public string Indirizzo { get; }

    /// <summary>Il sito, senza richieste; <paramref name="rimanda"/> dà dal percorso chiesto l'indirizzo a cui
    /// rimandare, null per la pagina.</summary>
    public static Sito Nuovo(Func<string, string?>? rimanda = null)
    {
        lock (Unico._richieste)
        {
            Unico._richieste.Clear();
            Unico._rimanda = rimanda;
        }
        return Unico;
    }

    private Sito()
    {
        _ascolto.Start();
        Indirizzo = $"http://127.0.0.1:{((IPEndPoint)_ascolto.LocalEndpoint).Port}";
        Task.Run(async () =>
        {
            while (true)
            {
                using var cliente = await _ascolto.AcceptTcpClientAsync();
                using var flusso = cliente.GetStream();
                var lettore = new StreamReader(flusso);
                var percorso = (await lettore.ReadLineAsync())!.Split(' ')[1];
                while (!string.IsNullOrEmpty(await lettore.ReadLineAsync())) { }
                string? altrove;
                lock (_richieste)
                {
                    _richieste.Add(percorso);
                    altrove = _rimanda?.Invoke(percorso);
                }
                var corpo = "<html><title>Prova</title><body>Pagina " + percorso + "</body></html>";
                var risposta = altrove is not null
                    ? $"HTTP/1.1 302 Found\r\nLocation: {altrove}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: {corpo.Length}\r\nConnection: close\r\n\r\n{corpo}";
                var dati = System.Text.Encoding.ASCII.GetBytes(risposta);
                await flusso.WriteAsync(dati, 0, dati.Length);
            }
        });
    }

    public int Conta(string parte)
    {
        lock (_richieste) return _richieste.Count(r => r.Contains(parte));
    }
}
