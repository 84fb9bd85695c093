using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DorlaTec;

/// <summary>
/// Quel che il Totem chiede a Windows: tempo senza tocchi, schermo acceso, riavvio e spegnimento, i programmi di
/// Windows (assistenza, tastiera). I programmi si chiamano col nome .exe.
/// </summary>
internal static class Sistema
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    private static readonly Stopwatch Orologio = Stopwatch.StartNew();

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("kernel32")]
    private static extern uint SetThreadExecutionState(uint stato);

    /// <summary>Orologio monotono: non salta col cambio dell'ora.</summary>
    public static TimeSpan Adesso => Orologio.Elapsed;

    /// <summary>La versione del programma, in tre numeri.</summary>
    public static string Versione { get; } = typeof(Sistema).Assembly.GetName().Version!.ToString(3);

    /// <summary>Da quanto nessuno tocca lo schermo, il mouse o la tastiera, in tutto il sistema.</summary>
    public static TimeSpan TempoSenzaTocchi()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Entrambi in millisecondi dall'avvio: la sottrazione senza segno regge il giro del contatore.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }

    /// <summary>Tiene acceso lo schermo finché il Totem gira.</summary>
    public static void MantieniSchermoAcceso(bool acceso) =>
        SetThreadExecutionState(acceso ? ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED : ES_CONTINUOUS);

    /// <summary>Le caratteristiche del PC mostrate nel menu.</summary>
    public static IEnumerable<(string, string)> InformazioniPC()
    {
        yield return ("Nome PC", Environment.MachineName);
        yield return ("Utente", Environment.UserName);
        yield return ("Sistema", Environment.OSVersion.VersionString);
        yield return ("DorlaTec", Versione);
        var indirizzi = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString());
        yield return ("Indirizzo IP", string.Join(", ", indirizzi) is { Length: > 0 } ip ? ip : "nessuno");
    }

    public static void Riavvia()
    {
        Registro.Scrivi("Riavvio del PC");
        Process.Start("shutdown.exe", "/r /t 0")?.Dispose();
    }

    public static void Spegni()
    {
        Registro.Scrivi("Spegnimento del PC");
        Process.Start("shutdown.exe", "/s /t 0")?.Dispose();
    }

    /// <summary>Avvia l'Assistenza remota di Windows. Null se è partita, altrimenti l'avviso da mostrare.</summary>
    public static string? AvviaAssistenza()
    {
        try
        {
            Process.Start("msra.exe")?.Dispose();
            Registro.Scrivi("Assistenza remota avviata");
            return null;
        }
        catch (Win32Exception e)
        {
            Registro.Errore("avvio assistenza", e);
            return "Impossibile avviare l'Assistenza remota di Windows.\nDettagli nel file log.txt.";
        }
    }

    /// <summary>La tastiera a schermo di Windows.</summary>
    public static void ApriTastieraWindows()
    {
        try
        {
            Process.Start("osk.exe")?.Dispose();
            Registro.Scrivi("Tastiera di Windows aperta");
        }
        catch (Win32Exception e)
        {
            Registro.Errore("tastiera di Windows", e);
        }
    }

    /// <summary>Avvia un'altra copia del programma: true se è partita.</summary>
    public static bool RiapriProgramma()
    {
        try
        {
            Process.Start(typeof(Sistema).Assembly.Location)?.Dispose();
            return true;
        }
        catch (Win32Exception e)
        {
            Registro.Errore("riapertura del programma", e);
            return false;
        }
    }
}
