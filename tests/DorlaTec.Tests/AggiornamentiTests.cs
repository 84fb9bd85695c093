/*
 * Tests installing a downloaded update through `GestoreAggiornamenti` and at program startup.
 * `Scaricata` runs the publishing script and copies the stable channel's files into the update
 * folder. The launched Setup writes its run to the stub log, which the tests poll. The constructor
 * empties the data folder before each test.
 */
using System.Diagnostics;
using DorlaTec.Core;
using static DorlaTec.Tests.Aiuto;

namespace DorlaTec.Tests;

public sealed class AggiornamentiTests
{
    /// <summary>
    /// Five levels up from the test output folder is the folder that holds the stubs.
    /// </summary>
    private static readonly string Pubblica = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "../../../../../stubs/aggiornamenti/pubblica.sh"));

    public AggiornamentiTests() => Azzera();

    /// <summary>Pubblica una versione col canale sostituto e la copia nella cartella aggiornamenti, come dopo un
    /// download verificato.</summary>
    private static PacchettoPronto? Scaricata(string versione)
    {
        var canale = Path.Combine(Radice, "canale");
        // The script must finish before its files are copied.
        using (var p = Process.Start(new ProcessStartInfo("bash", $"{Pubblica} {versione} {canale}") { UseShellExecute = false })!)
            p.WaitForExit();
        Directory.CreateDirectory(Percorsi.CartellaAggiornamenti);
        foreach (var file in Directory.GetFiles(Path.Combine(canale, "totem", "stabile")))
            File.Copy(file, Path.Combine(Percorsi.CartellaAggiornamenti, Path.GetFileName(file)), true);
        return GestoreAggiornamenti.LeggiPronto();
    }

    [Fact]
    public void AvviaInstallazioneContaIlTentativoEAvviaIlSetup()
    {
        var pacchetto = Scaricata("1.0.3")!;
        Assert.Equal((new Version(1, 0, 3), 0), (pacchetto.Versione, pacchetto.Tentativi));

        // Null means the Setup started. Its name in the stub log confirms it, and the attempt is
        // counted.
        Assert.Null(GestoreAggiornamenti.AvviaInstallazione(pacchetto, "prova"));
        Attendi(() => Stub.Contains("Setup-DorlaTec-1.0.3.exe"));
        Assert.Equal(1, GestoreAggiornamenti.LeggiPronto()!.Tentativi);

        File.Delete(pacchetto.PercorsoSetup);
        // With the Setup deleted, an error message comes back and is logged.
        Assert.StartsWith("Impossibile avviare l'installazione", GestoreAggiornamenti.AvviaInstallazione(pacchetto, "prova"));
        Assert.Contains("ERRORE avvio del Setup", Log);
    }

    [Fact]
    public void AllAvvioInstallaFinchéITentativiLoConsentonoESvuotaDopo()
    {
        Scaricata("1.0.3");
        // Two attempts are allowed. The third is refused and logged, and the files stay.
        Assert.True(Program.InstallaAggiornamentoInAttesa());
        Assert.True(Program.InstallaAggiornamentoInAttesa());
        Assert.False(Program.InstallaAggiornamentoInAttesa());
        Assert.Contains("2 tentativi già fatti", Log);
        Assert.NotEmpty(Directory.GetFiles(Percorsi.CartellaAggiornamenti));

        // 1.0.0 is not newer, so there is no ready package, and startup empties the folder.
        Assert.Null(Scaricata("1.0.0"));
        Assert.False(Program.InstallaAggiornamentoInAttesa());
        Assert.Empty(Directory.GetFiles(Percorsi.CartellaAggiornamenti));
    }
}
