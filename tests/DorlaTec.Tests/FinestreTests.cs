/*
 * These tests drive the totem app's windows and on-screen keyboard end to end. Each test starts
 * from a reset state. The app tests then write settings that point at a local test site and start
 * the app through Program.Avvia. They check the outcome through the site's request counts, the
 * log, saved settings files and the recorded commands. Apri is the shared start path. Handlers
 * registered with QuandoAppare must be in place before the action that opens their window.
 */
using System.Diagnostics;
using DorlaTec.Core;
using static DorlaTec.Tests.Aiuto;

namespace DorlaTec.Tests;

public sealed class FinestreTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the reset runs before each one.
    /// </summary>
    public FinestreTests() => Azzera();

    /// <summary>Il Totem avviato come da Program su impostazioni che nominano il sito, con la prima pagina chiesta.</summary>
    private static FinestraTotem Apri(Sito sito, string utente = "totem7")
    {
        ScriviImpostazioni(sito.Indirizzo, utente);
        var totem = Program.Avvia()!;
        totem.Show();
        try
        {
            // The first automatic-login request shows the browser has navigated, so callers count
            // further requests from a known starting point.
            Attendi(() => sito.Conta($"/login.aspx?idtotem={utente}&_action=authdir") >= 1);
        }
        catch
        {
            // Chiude anche i processi del browser.
            totem.Dispose();
            throw;
        }
        return totem;
    }

    [Fact]
    public void AvvioConImpostazioniApreATuttoSchermoLAccessoAutomatico()
    {
        var sito = Sito.Nuovo();
        using var totem = Apri(sito);
        // Comparing tuples lets a single assertion check both the borderless style and the full
        // primary-screen bounds.
        Assert.Equal((FormBorderStyle.None, Screen.PrimaryScreen.Bounds), (totem.FormBorderStyle, totem.Bounds));
        Assert.Contains("Ritorno all'inizio (avvio)", Log);
        // Alt-F4 and any other close by the user are refused.
        totem.Close();
        Assert.True(totem.Visible);
    }

    [Fact]
    public void PrimoAvvioChiedeLUtenteESalva()
    {
        string? errore = null;
        // The first Salva, pressed with an empty field, captures the required-field message.
        // Typing a user and saving again then lets the window close.
        QuandoAppare<FinestraImpostazioni>(f =>
        {
            Premi(Trova<Button>(f, "Salva"));
            errore = Tutti<Label>(f).Select(l => l.Text).FirstOrDefault(t => t.Contains("obbligatorio"));
            Digita(Tutti<TastieraItaliana>(f).Single(), "Totem 9");
            Premi(Trova<Button>(f, "Salva"));
        });
        using var totem = Program.Avvia();
        Controlla();
        Assert.NotNull(totem);
        Assert.Equal("L'utente Totem è obbligatorio.", errore);
        // Reloading the settings from disk proves the typed user was saved and not just held in
        // memory.
        Assert.Equal("Totem 9", new ArchivioImpostazioni(Percorsi.FileImpostazioni).Carica()!.UtenteTotem);
    }

    [Fact]
    public void SenzaReteMostraLAvvisoERiprovaTraQuindiciSecondi()
    {
        // Nothing listens on a free port, so the connection fails with CannotConnect and HTTP 0.
        ScriviImpostazioni($"http://127.0.0.1:{PortaLibera()}");
        using var totem = Program.Avvia()!;
        totem.Show();
        Attendi(() => Log.Contains("Errore di navigazione: CannotConnect (HTTP 0); nuovo tentativo tra 15 s"));
        Assert.True(Trova<Label>(totem, "In attesa di connessione a Internet…").Visible);
    }

    [Fact]
    public void PaginaDiLoginRiportaAllAccessoAutomatico()
    {
        var rimandati = 0;
        // The post-increment leaves rimandati at 0 only for the first authdir request, so only
        // that request is redirected to the plain login page.
        var sito = Sito.Nuovo(percorso => percorso.Contains("_action=authdir") && rimandati++ == 0 ? "/login.aspx" : null);
        using var totem = Apri(sito);
        Attendi(() => sito.Conta("_action=authdir") == 2);
        // Authdir paths also contain "/login.aspx". With counts of 3 and 2, the difference of 1 is
        // the single plain login page visit.
        Assert.Equal(1, sito.Conta("/login.aspx") - sito.Conta("_action=authdir"));
        Assert.Contains("Ritorno all'inizio (pagina di login)", Log);
    }

    [Fact]
    public void RendererChiusoRicaricaLaPagina()
    {
        var sito = Sito.Nuovo();
        using var totem = Apri(sito);
        // Waiting for pkill to exit makes sure the renderer is killed before the test starts
        // waiting for the reload.
        Process.Start("pkill", $"-P {Process.GetCurrentProcess().Id} -f msedgewebview2-renderer")!.WaitForExit();
        // A second authdir request shows the page was reloaded from the start.
        Attendi(() => sito.Conta("_action=authdir") == 2);
        Assert.Contains("Processo del browser fallito: RenderProcessExited", Log);
    }

    [Fact]
    public void RiavviaESoloDopoLaPasswordEAssistenzaParte()
    {
        var sito = Sito.Nuovo();
        using var totem = Apri(sito);
        // A wrong password followed by Annulla cancels the prompt, so the first Riavvia must do
        // nothing.
        QuandoAppare<FinestraPassword>(f =>
        {
            Digita(Tutti<TastieraItaliana>(f).Single(), "sbagliata");
            Premi(Trova<Button>(f, "Conferma"));
            Premi(Trova<Button>(f, "Annulla"));
        });
        Menu(totem, "Riavvia");
        Assert.DoesNotContain("Riavvio del PC", Log);

        RispondiPassword(Password);
        Menu(totem, "Riavvia");
        // Once the right password is given, the restart command appears in Stub.
        Attendi(() => Stub.Contains("shutdown.exe /r /t 0"));

        Menu(totem, "Assistenza");
        Attendi(() => Stub.Contains("msra.exe"));
    }

    [Fact]
    public void ImpostazioniDalMenuSalvateConCopiaERicaricaIlSito()
    {
        var sito = Sito.Nuovo();
        // Starting as "vecchio" gives the backup file a known old value to check.
        using var totem = Apri(sito, "vecchio");
        RispondiPassword(Password);
        QuandoAppare<FinestraImpostazioni>(f =>
        {
            var utente = Tutti<TextBox>(f).Single();
            // The field is cleared so the keyboard writes "nuovo" into an empty box.
            utente.Clear();
            Digita(Tutti<TastieraItaliana>(f).Single(), "nuovo");
            Premi(Trova<Button>(f, "Salva"));
        });
        Menu(totem, "Impostazioni");
        Assert.Equal("nuovo", new ArchivioImpostazioni(Percorsi.FileImpostazioni).Carica()!.UtenteTotem);
        Assert.Equal("vecchio", new ArchivioImpostazioni(Percorsi.FileImpostazioni + ".bak").Carica()!.UtenteTotem);
        Attendi(() => sito.Conta("/login.aspx?idtotem=nuovo&_action=authdir") == 1);
    }

    [Fact]
    public void TastieraScriveNeiTreModiECancellaAlCursore()
    {
        using var finestra = new Form();
        var campo = new TextBox();
        var tastiera = new TastieraItaliana { Destinazione = campo };
        finestra.Controls.AddRange([campo, tastiera]);
        finestra.Show();
        // Buttons are found by their current label. "Q" exists only after shift, and "@" only in
        // symbol mode.
        Button Tasto(string testo) => Tutti<Button>(tastiera).First(b => b.Text == testo);

        Premi(Tasto("q"));
        Premi(Tasto("⇧ Maiusc"));
        Premi(Tasto("Q"));
        Premi(Tasto("@#€"));
        Premi(Tasto("@"));
        // Shift applies to a single letter, giving q, then Q, then @.
        Assert.Equal("qQ@", campo.Text);
        // In symbol mode, the letters key shows "abc" for switching back.
        Assert.Equal("abc", Tasto("abc").Text);

        // With the cursor after "q", the space goes in at position 1.
        campo.SelectionStart = 1;
        Premi(Tasto("spazio"));
        Assert.Equal("q Q@", campo.Text);
        Premi(Tasto("⌫"));
        Premi(Tasto("⌫"));
        // The two backspaces remove the space and then "q", leaving the cursor at 0. A third
        // backspace at 0 changes nothing.
        Assert.Equal(("Q@", 0), (campo.Text, campo.SelectionStart));
        Premi(Tasto("⌫"));
        Assert.Equal("Q@", campo.Text);
        // No button can take focus, so key presses never pull the caret out of the target field.
        Assert.DoesNotContain(Tutti<Button>(tastiera), b => b.CanSelect);
    }

    [Fact]
    public void PasswordErrataSvuotaIlCampoQuellaGiustaConferma()
    {
        using var finestra = new FinestraPassword();
        finestra.Show();
        var tastiera = Tutti<TastieraItaliana>(finestra).Single();
        var campo = Tutti<TextBox>(finestra).Single();
        Digita(tastiera, "totem#2026");
        Premi(Trova<Button>(finestra, "Conferma"));
        Assert.Equal("", campo.Text);
        Assert.Equal("Password errata.", Trova<Label>(finestra, "errata").Text);
        // The typed password must never reach the log.
        Assert.DoesNotContain("totem#2026", Log);

        Digita(tastiera, Password);
        Premi(Trova<Button>(finestra, "Conferma"));
        Assert.Equal(DialogResult.OK, finestra.DialogResult);
    }
}
