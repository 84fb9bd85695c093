/*
 * Tests the update check against an HTTP server held in memory. xUnit builds a new instance for
 * each test, so each test gets its own P-256 key, its own temporary folder and a server that
 * already has version 1.2.0 published. `Pubblica` fills the server with a manifest, its signature
 * and a Setup. `Controlla` runs a `ControlloAggiornamenti` through that server and returns its
 * result. The remaining tests call `FirmaAggiornamenti`, `ManifestoAggiornamento`,
 * `PoliticaAggiornamenti` and `AvanzamentoDownload` directly.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DorlaTec.Core;

namespace DorlaTec.Core.Tests;

public sealed class AggiornamentiTests : IDisposable
{
    /// <summary>
    /// Only the last segment of the request address reaches the fake server, so the channel's host
    /// and path never decide which file is served.
    /// </summary>
    private static readonly Uri Canale = PoliticaAggiornamenti.IndirizzoCanale("stabile");
    private readonly ECDsa _chiave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// `CreateTempSubdirectory` gives a new folder with this prefix on each call, and `Dispose`
    /// deletes it recursively.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("dorlatec-agg-").FullName;
    /// <summary>
    /// Keyed by file name, for example "versione.json". `Servi` matches the last segment of each
    /// request against these keys.
    /// </summary>
    private readonly Dictionary<string, byte[]> _server = new();

    /// <summary>
    /// Every test starts with 1.2.0 on the server. A test that needs something else overwrites the
    /// entries.
    /// </summary>
    public AggiornamentiTests() => Pubblica("1.2.0", Encoding.ASCII.GetBytes("setup della 1.2.0"));

    public void Dispose()
    {
        _chiave.Dispose();
        Directory.Delete(_cartella, true);
    }

    private string Pem => _chiave.ExportSubjectPublicKeyInfoPem();
    private CartellaAggiornamenti Cartella => new(_cartella);

    /// <summary>
    /// With `$$`, only `{{...}}` interpolates, so single braces stay literal JSON. The defaults
    /// give a consistent manifest: for "2.0.1" and setup {1,2,3}, `dimensione` is 3, `file` is
    /// "Setup-DorlaTec-2.0.1.exe" and `sha256` is the lowercase hex of the bytes. The optional
    /// arguments let tests break one field at a time.
    /// </summary>
    private static byte[] Manifesto(string versione, byte[] setup, string? file = null, long? dimensione = null) =>
        Encoding.UTF8.GetBytes($$"""
            {"prodotto":"DorlaTec","versione":"{{versione}}","dimensione":{{dimensione ?? setup.Length}},
             "file":"{{file ?? "Setup-DorlaTec-" + versione + ".exe"}}","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(setup))}}"}
            """);

    /// <summary>
    /// A DER-encoded signature in base64, which is the form `FirmaAggiornamenti.Verifica` accepts.
    /// </summary>
    private string Firma(byte[] dati) =>
        Convert.ToBase64String(_chiave.SignData(dati, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    /// <summary>Mette sul server di prova manifesto, firma e Setup di una versione.</summary>
    private void Pubblica(string versione, byte[] setup, byte[]? setupServito = null)
    {
        var manifesto = Manifesto(versione, setup);
        _server["versione.json"] = manifesto;
        // The signature covers the exact manifest bytes. The trailing newline shows that
        // whitespace after the base64 text is tolerated.
        _server["versione.json.sig"] = Encoding.ASCII.GetBytes(Firma(manifesto) + "\n");
        // `setupServito` lets the server hand out bytes that differ from the ones hashed and sized
        // in the manifest.
        _server["Setup-DorlaTec-" + versione + ".exe"] = setupServito ?? setup;
    }

    /// <summary>
    /// Returns whatever the function gives, or lets its exception through, so a test can fail or
    /// alter any response without a network.
    /// </summary>
    private sealed class ServerDiProva(Func<HttpRequestMessage, CancellationToken, HttpResponseMessage> risposta)
        : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c) =>
            Task.FromResult(risposta(r, c));
    }

    /// <summary>
    /// For ".../totem/stabile/versione.json" the key is "versione.json", and an unknown name gives
    /// 404. `RequestMessage` is set so the response carries the address it answers. The test that
    /// fakes another address replaces exactly this.
    /// </summary>
    private HttpResponseMessage Servi(HttpRequestMessage r, CancellationToken _) =>
        _server.TryGetValue(r.RequestUri!.Segments[^1], out var dati)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(dati), RequestMessage = r }
            : new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = r };

    /// <summary>
    /// The installed version defaults to 1.0.0, so the published 1.2.0 counts as newer. Each call
    /// builds a new client and folder object.
    /// </summary>
    private Task<EsitoControllo> Controlla(string installata = "1.0.0",
        Func<HttpRequestMessage, CancellationToken, HttpResponseMessage>? server = null,
        CancellationToken annulla = default, IProgress<AvanzamentoDownload>? avanzamento = null) =>
        new ControlloAggiornamenti(new HttpClient(new ServerDiProva(server ?? Servi)), Canale, Pem, Cartella,
            Version.Parse(installata), avanzamento).EseguiAsync(annulla);

    [Fact]
    public async Task ScaricaVerificaESalvaUnaVersioneNuova()
    {
        var segnali = new List<AvanzamentoDownload>();
        var esito = await Controlla(avanzamento: new Progress<AvanzamentoDownload>(segnali.Add));

        Assert.Equal(TipoEsitoControllo.Pronto, esito.Tipo);
        Assert.Equal(new Version(1, 2, 0), esito.Pacchetto!.Versione);
        Assert.Equal("setup della 1.2.0", File.ReadAllText(esito.Pacchetto.PercorsoSetup));
        // `LeggiPronto` gives the package back only while it is newer than the version passed in.
        // With 1.2.0 installed it gives null.
        Assert.Equal(esito.Pacchetto, Cartella.LeggiPronto(Pem, new Version(1, 0, 0)));
        Assert.Null(Cartella.LeggiPronto(Pem, new Version(1, 2, 0)));
        // The partial download file does not stay behind after a successful download.
        Assert.False(File.Exists(Path.Combine(_cartella, "download.part")));
    }

    [Fact]
    public async Task NienteDiNuovoSulServer()
    {
        // The installed version equals the published one: no package, and nothing is written to
        // the folder.
        var esito = await Controlla("1.2.0");
        Assert.Equal(TipoEsitoControllo.NessunAggiornamento, esito.Tipo);
        Assert.Null(esito.Pacchetto);
        Assert.Empty(Directory.GetFiles(_cartella));
    }

    [Fact]
    public async Task RifiutaSetupSbagliatiERisposteNonSicure()
    {
        // "setup della 1.2.0" and "setup della 6.6.6" are both 17 bytes, so the size matches and
        // only the hash can reject the file.
        Pubblica("1.2.0", Encoding.ASCII.GetBytes("setup della 1.2.0"), Encoding.ASCII.GetBytes("setup della 6.6.6"));
        Assert.Contains("impronta", (await Controlla()).Messaggio);

        // The manifest declares 5 bytes and the server sends 13, so the size check rejects the
        // file.
        Pubblica("1.2.0", Encoding.ASCII.GetBytes("setup"), Encoding.ASCII.GetBytes("setup e altro"));
        Assert.Contains("dimensione", (await Controlla()).Messaggio);
        // Without a declared length the loop stops at the first block past the signed size.
        Assert.Contains("più grande", (await Controlla(server: (r, c) =>
        {
            var risposta = Servi(r, c);
            // Dropping Content-Length leaves the check to the read loop itself.
            if (r.RequestUri!.AbsolutePath.EndsWith(".exe"))
                risposta.Content.Headers.ContentLength = null;
            return risposta;
        })).Messaggio);
        // None of the rejected downloads leaves a file in the folder.
        Assert.Empty(Directory.GetFiles(_cartella));

        var esito = await Controlla(server: (r, c) =>
        {
            var risposta = Servi(r, c);
            // The response now claims to come from a plain http address other than the one
            // requested. The checker then treats the manifest as unavailable instead of using it.
            risposta.RequestMessage = new HttpRequestMessage(HttpMethod.Get, "http://aggiornamenti.example/x");
            return risposta;
        });
        Assert.Equal("versione.json non disponibile sul server", esito.Messaggio);

        // A valid signature, but over other data, and with no trailing newline.
        _server["versione.json.sig"] = Encoding.ASCII.GetBytes(Firma(Encoding.ASCII.GetBytes("altro")));
        Assert.Contains("firma", (await Controlla()).Messaggio);
    }

    [Fact]
    public async Task TempoScadutoEErroreMaAnnullamentoPassaOltre()
    {
        // A `TaskCanceledException` while the caller's token is not cancelled counts as a timeout,
        // and the result is an error instead of an exception.
        var esito = await Controlla(server: (_, _) => throw new TaskCanceledException());
        Assert.Equal((TipoEsitoControllo.Errore, "tempo scaduto"), (esito.Tipo, esito.Messaggio));

        // Any `HttpRequestException` becomes an error whose message starts with "server non
        // raggiungibile".
        esito = await Controlla(server: (_, _) => throw new HttpRequestException("giù"));
        Assert.StartsWith("server non raggiungibile", esito.Messaggio);

        // With the caller's own token already cancelled, the cancellation escapes as an exception
        // instead of becoming an error result. `return null!` is never reached.
        using var annulla = new CancellationTokenSource();
        annulla.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Controlla(
            server: (_, c) => { c.ThrowIfCancellationRequested(); return null!; }, annulla: annulla.Token));
    }

    [Fact]
    public void FirmaVerificataSoloConLaChiaveGiusta()
    {
        var dati = Encoding.UTF8.GetBytes("dati firmati");
        var firma = Firma(dati);
        // A trailing newline after the base64 signature still verifies.
        Assert.True(FirmaAggiornamenti.Verifica(dati, firma + "\n", Pem));
        Assert.False(FirmaAggiornamenti.Verifica(Encoding.UTF8.GetBytes("dati cambiati"), firma, Pem));
        // Bad base64 and unreadable key text give false, not an exception.
        Assert.False(FirmaAggiornamenti.Verifica(dati, "non base64!", Pem));
        Assert.False(FirmaAggiornamenti.Verifica(dati, firma, "nessuna chiave"));
        // The P-384 signature is valid for its own key and PEM, and `Verifica` still rejects it.
        using var altra = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.False(FirmaAggiornamenti.Verifica(dati,
            Convert.ToBase64String(altra.SignData(dati, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
            altra.ExportSubjectPublicKeyInfoPem()));
        // The same key's raw r‖s signature (P1363) is rejected. Only the DER sequence verifies.
        var grezza = _chiave.SignData(dati, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        Assert.False(FirmaAggiornamenti.Verifica(dati, Convert.ToBase64String(grezza), Pem));
    }

    [Fact]
    public void ManifestoAccettatoSoloNellaFormaPubblicata()
    {
        var setup = new byte[] { 1, 2, 3 };
        Assert.Equal(new Version(2, 0, 1), ManifestoAggiornamento.Leggi(Manifesto("2.0.1", setup))!.VersioneLetta);
        // Rejected cases, in order: a two-part version; a file name for another version; a path in
        // the file name; size 0; one byte over `DimensioneMassima`; another product name.
        Assert.Null(ManifestoAggiornamento.Leggi(Manifesto("2.0", setup, "Setup-DorlaTec-2.0.exe")));
        Assert.Null(ManifestoAggiornamento.Leggi(Manifesto("2.0.1", setup, "Setup-DorlaTec-2.0.2.exe")));
        Assert.Null(ManifestoAggiornamento.Leggi(Manifesto("2.0.1", setup, "../Setup-DorlaTec-2.0.1.exe")));
        Assert.Null(ManifestoAggiornamento.Leggi(Manifesto("2.0.1", setup, dimensione: 0)));
        Assert.Null(ManifestoAggiornamento.Leggi(Manifesto("2.0.1", setup, dimensione: ManifestoAggiornamento.DimensioneMassima + 1)));
        Assert.Null(ManifestoAggiornamento.Leggi(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Manifesto("2.0.1", setup)).Replace("\"DorlaTec\"", "\"Altro\""))));
        // The whole manifest is uppercased except the "sha256" key, and the result is rejected.
        Assert.Null(ManifestoAggiornamento.Leggi(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Manifesto("2.0.1", setup)).ToUpperInvariant().Replace("\"SHA256\"", "\"sha256\""))));
        // JSON `null` and a field of the wrong type give null instead of throwing.
        Assert.Null(ManifestoAggiornamento.Leggi("null"u8));
        Assert.Null(ManifestoAggiornamento.Leggi("{\"dimensione\":\"tanti\"}"u8));
    }

    [Fact]
    public async Task CartellaContaITentativiESiSvuota()
    {
        var pronto = (await Controlla()).Pacchetto!;
        Assert.Equal(0, pronto.Tentativi);
        // `RegistraTentativo` returns the new count. For 1.3.0 the count restarts at 1, and the
        // 1.2.0 package then reads 0, so the count belongs to one version.
        Assert.Equal(1, Cartella.RegistraTentativo(pronto.Versione));
        Assert.Equal(2, Cartella.RegistraTentativo(pronto.Versione));
        Assert.Equal(2, Cartella.LeggiPronto(Pem, new Version(1, 0, 0))!.Tentativi);
        Assert.Equal(1, Cartella.RegistraTentativo(new Version(1, 3, 0)));
        Assert.Equal(0, Cartella.LeggiPronto(Pem, new Version(1, 0, 0))!.Tentativi);

        // One extra byte changes both size and hash, so the package no longer reads as ready.
        File.AppendAllText(pronto.PercorsoSetup, "!");
        Assert.Null(Cartella.LeggiPronto(Pem, new Version(1, 0, 0)));

        Cartella.Svuota();
        Assert.Empty(Directory.GetFiles(_cartella));
        // Emptying a folder that does not exist does not throw.
        new CartellaAggiornamenti(Path.Combine(_cartella, "assente")).Svuota();
    }

    [Fact]
    public void PoliticaVersioniCanaliEOrariDeiControlli()
    {
        // The channel name becomes one path segment with a trailing slash. A name such as "../x"
        // throws.
        Assert.Equal(new Uri("https://aggiornamenti.example/totem/prova-2/"), PoliticaAggiornamenti.IndirizzoCanale("prova-2"));
        Assert.Throws<ArgumentException>(() => PoliticaAggiornamenti.IndirizzoCanale("../x"));
        Assert.Null(PoliticaAggiornamenti.LeggiVersione("1.2"));
        Assert.Null(PoliticaAggiornamenti.LeggiVersione("1.2.3.4"));
        Assert.True(PoliticaAggiornamenti.EPiuRecente(new Version(1, 0, 1), new Version(1, 0, 0, 9)));
        Assert.False(PoliticaAggiornamenti.EPiuRecente(new Version(1, 0, 0, 5), new Version(1, 0)));

        // The wait after startup is 2 minutes for -1 and 12 minutes for 1.
        Assert.Equal(TimeSpan.FromMinutes(2), PoliticaAggiornamenti.AttesaDopoAvvio(-1));
        Assert.Equal(TimeSpan.FromMinutes(12), PoliticaAggiornamenti.AttesaDopoAvvio(1));
        var giorno = new DateTime(2026, 3, 2);
        // From 08:00 with 0 the next check is 09:00. From 09:00 with 0.5 it is 13:30. From 17:00
        // with 2 it is 10:00 the next day.
        Assert.Equal(giorno.AddHours(9), PoliticaAggiornamenti.ProssimoControllo(giorno.AddHours(8), 0));
        Assert.Equal(giorno.AddHours(13.5), PoliticaAggiornamenti.ProssimoControllo(giorno.AddHours(9), 0.5));
        Assert.Equal(giorno.AddDays(1).AddHours(10), PoliticaAggiornamenti.ProssimoControllo(giorno.AddHours(17), 2));
    }

    [Fact]
    public void TestiDellAvanzamento()
    {
        var mega = 1024L * 1024;
        // 50 MB in 125 s is 0.4 MB/s. The 150 MB left take 375 s, about 6.25 minutes, which is
        // shown as "circa 7 min". The expected strings use a decimal comma.
        var a = new AvanzamentoDownload(new Version(1, 2, 0), 50 * mega, 200 * mega, TimeSpan.FromSeconds(125));
        Assert.Equal("25% – 50,0 di 200,0 MB – 0,4 MB/s – circa 7 min", a.Descrizione());
        Assert.Equal("50,0 MB in 2 min 5 s (0,4 MB/s)", a.Riepilogo());
        // With under a second elapsed there is no speed yet, so the remaining time is not
        // estimated.
        Assert.Equal("calcolo del tempo rimanente…", AvanzamentoDownload.TestoTempo(
            new AvanzamentoDownload(a.Versione, 10, 20, TimeSpan.FromMilliseconds(900)).Rimanente));
        Assert.Equal("meno di un minuto", AvanzamentoDownload.TestoTempo(TimeSpan.FromSeconds(59)));
        Assert.Equal("circa 2 ore", AvanzamentoDownload.TestoTempo(TimeSpan.FromMinutes(130)));
        // A total of 0 gives 0% and no division error.
        Assert.Equal(0, new AvanzamentoDownload(a.Versione, 5, 0, TimeSpan.Zero).Percentuale);
    }
}
