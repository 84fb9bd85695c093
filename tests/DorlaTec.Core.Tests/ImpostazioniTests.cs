/*
 * Tests settings storage and validation, and what is built from the settings: the menu password's
 * allowed characters, the automatic-login address and login-page check, the retry and return
 * timings, and the import of two values from the old SQLite database. Each test works in its own
 * temporary folder, which `Dispose` deletes.
 */
using DorlaTec.Core;
using Microsoft.Data.Sqlite;

namespace DorlaTec.Core.Tests;

public sealed class ImpostazioniTests : IDisposable
{
    private readonly string _cartella = Directory.CreateTempSubdirectory("dorlatec-").FullName;

    public void Dispose() => Directory.Delete(_cartella, true);

    private static Impostazioni Valide(string utente = "totem1") =>
        new() { UtenteTotem = utente, IndirizzoSito = "https://sito.example/portale" };

    [Fact]
    public void SalvaECaricaConCopiaDellaVersionePrecedente()
    {
        // The "sotto" subfolder does not exist yet. Loading a missing file gives null, and the
        // save creates the folder.
        var archivio = new ArchivioImpostazioni(Path.Combine(_cartella, "sotto", "impostazioni.json"));
        Assert.Null(archivio.Carica());

        archivio.Salva(Valide("primo"));
        archivio.Salva(Valide("secondo"));

        Assert.Equal("secondo", archivio.Carica()!.UtenteTotem);
        // The .bak holds the file as it was before the last save.
        Assert.Equal("primo", new ArchivioImpostazioni(archivio.PercorsoCopia).Carica()!.UtenteTotem);

        // With the main file unreadable, loading falls back to the copy.
        File.WriteAllText(archivio.PercorsoFile, "{ rotto");
        Assert.Equal("primo", archivio.Carica()!.UtenteTotem);
        // A corrupt main file never replaces a good copy.
        archivio.Salva(Valide("terzo"));
        Assert.Equal("primo", new ArchivioImpostazioni(archivio.PercorsoCopia).Carica()!.UtenteTotem);
    }

    [Fact]
    public void SalvaRifiutaImpostazioniNonValideENonScriveNulla()
    {
        var archivio = new ArchivioImpostazioni(Path.Combine(_cartella, "impostazioni.json"));
        // An empty user is refused with a message containing "obbligatorio", and no file is
        // created.
        var e = Assert.Throws<InvalidOperationException>(() => archivio.Salva(Valide("")));
        Assert.Contains("obbligatorio", e.Message);
        Assert.False(archivio.Esiste);
    }

    /// <summary>
    /// Each row breaks one rule: a leading space in the user; a scheme other than http(s); a query
    /// string; a fragment; no scheme at all.
    /// </summary>
    [Theory]
    [InlineData(" totem", "https://sito.example", "spazi")]
    [InlineData("totem", "ftp://sito.example", "indirizzo")]
    [InlineData("totem", "https://sito.example/?a=1", "indirizzo")]
    [InlineData("totem", "https://sito.example/#x", "indirizzo")]
    [InlineData("totem", "sito.example", "indirizzo")]
    public void VerificaRifiuta(string utente, string sito, string parola)
    {
        var imp = new Impostazioni { UtenteTotem = utente, IndirizzoSito = sito };
        Assert.Contains(imp.Verifica(), e => e.Contains(parola));
        // Otherwise valid settings with only a bad update channel give exactly one error.
        imp = Valide();
        imp.CanaleAggiornamenti = "../Stabile";
        Assert.Single(imp.Verifica());
    }

    [Fact]
    public void PasswordMenuValidaSoloConICaratteriDellaTastiera()
    {
        // Spaces and letters such as "è" inside are accepted. An empty text, a leading space or a
        // tab are refused.
        Assert.True(Impostazioni.PasswordMenuValida("Totem.2024 è@ok"));
        Assert.False(Impostazioni.PasswordMenuValida(""));
        Assert.False(Impostazioni.PasswordMenuValida(" spazio"));
        Assert.False(Impostazioni.PasswordMenuValida("tab\t"));
        // No key writes a character outside the set, and none of the command labels counts.
        Assert.DoesNotContain('⌫', LayoutTastiera.CaratteriDigitabili);
        // The normal, shifted and symbol outputs of every character key together must all pass the
        // password check.
        Assert.All(LayoutTastiera.Righe.SelectMany(r => r).Where(t => t.Tipo == TipoTasto.Carattere),
            t => Assert.True(Impostazioni.PasswordMenuValida(t.Normale + t.Maiuscolo + t.Simbolo)));
    }

    [Fact]
    public void IndirizzoDiAccessoAutomaticoEPaginaDiLogin()
    {
        // The user is escaped into the query: "a&b=c" becomes "a%26b%3Dc". The site's trailing
        // slash does not double.
        var indirizzo = IndirizzoTotem.Costruisci("https://sito.example/portale/", "a&b=c");
        Assert.Equal("https://sito.example/portale/login.aspx?idtotem=a%26b%3Dc&_action=authdir", indirizzo.AbsoluteUri);

        // The automatic-login address itself does not count as the login page. Host and
        // "login.aspx" compare case-insensitively, and scheme, port and query may differ. Another
        // host, another page or null gives false.
        Assert.False(IndirizzoTotem.EPaginaLogin(indirizzo, "https://sito.example/portale"));
        Assert.True(IndirizzoTotem.EPaginaLogin(new Uri("http://SITO.example:8080/x/Login.aspx?r=1"), "https://sito.example"));
        Assert.False(IndirizzoTotem.EPaginaLogin(new Uri("https://altro.example/login.aspx"), "https://sito.example"));
        Assert.False(IndirizzoTotem.EPaginaLogin(new Uri("https://sito.example/home.aspx"), "https://sito.example"));
        Assert.False(IndirizzoTotem.EPaginaLogin(null, "https://sito.example"));
    }

    [Fact]
    public void TempiDiRitornoENuovoTentativo()
    {
        // Attempts 0 to 4 wait 15, 15, 30, 60 and 120 seconds, and later attempts stay at 120.
        Assert.Equal(new[] { 15, 15, 30, 60, 120, 120 },
            new[] { 0, 1, 2, 3, 4, 9 }.Select(n => (int)PoliticaRitorno.AttesaNuovoTentativo(n).TotalSeconds));

        var quindici = TimeSpan.FromMinutes(15);
        // True only when both spans reach the 15 minutes. One second short on the first, or only 3
        // minutes on the second, gives false.
        Assert.True(PoliticaRitorno.DeveTornareAllInizio(quindici, quindici, 15));
        Assert.False(PoliticaRitorno.DeveTornareAllInizio(quindici - TimeSpan.FromSeconds(1), quindici, 15));
        Assert.False(PoliticaRitorno.DeveTornareAllInizio(quindici, TimeSpan.FromMinutes(3), 15));

        // Recovery from the login page needs at least 60 seconds: 59 is refused.
        Assert.True(PoliticaRitorno.PuoRecuperareDalLogin(TimeSpan.FromSeconds(60)));
        Assert.False(PoliticaRitorno.PuoRecuperareDalLogin(TimeSpan.FromSeconds(59)));
    }

    [Fact]
    public void ImportaIDueValoriDalVecchioDatabase()
    {
        var percorso = Path.Combine(_cartella, "totemmanager.db");
        // A database file that does not exist gives null.
        Assert.Null(ImportaVecchioTotem.Leggi(percorso));
        // `Pooling=False` closes the file when the connection is disposed, so it can be
        // overwritten further down.
        using (var conn = new SqliteConnection("Data Source=" + percorso + ";Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE tbl_config_configurazione (chiave TEXT, valore TEXT);"
                + "INSERT INTO tbl_config_configurazione VALUES ('totemuser', ' utente7 '), ('totemurl', '  '),"
                + " ('password', 'segreta'), (NULL, 'x');";
            cmd.ExecuteNonQuery();
        }
        var dati = ImportaVecchioTotem.Leggi(percorso);
        // Values are trimmed, and a whitespace-only address becomes null. Other keys and a NULL
        // key are ignored.
        Assert.Equal(new DatiVecchioTotem("utente7", null), dati);

        File.WriteAllText(percorso, "non è un database");
        // A file that is not a database gives null instead of throwing.
        Assert.Null(ImportaVecchioTotem.Leggi(percorso));
    }
}
