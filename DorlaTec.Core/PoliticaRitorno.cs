namespace DorlaTec.Core;

/// <summary>
/// Timer di inattività e recupero: dove il Totem torna all'accesso dopo un
/// tempo di inattività o un errore, senza chiudere Windows né resettarlo.
/// </summary>
public static class PoliticaRitorno
{
    /// <summary>
    /// Tempo prima di ritentare dopo un fallimento di caricamento: 15
    /// secondi per il primo, 30, 60 e al massimo 120.
    /// </summary>
    /// <param name="tentativiFalliti">da 1 in poi, quantiesimo fallimento è in corso</param>
    public static TimeSpan AttesaNuovoTentativo(int tentativiFalliti)
    {
        // Zero and negative counts are treated as the first failure. The fourth failure and any
        // later one wait 120 seconds.
        var secondi = tentativiFalliti switch
        {
            <= 1 => 15,
            2 => 30,
            3 => 60,
            _ => 120
        };
        return TimeSpan.FromSeconds(secondi);
    }

    /// <summary>
    /// True se il Totem deve tornare all'inizio: è passato il tempo
    /// configurato senza tocchi, e dall'ultimo ritorno è passato almeno
    /// altrettanto tempo.
    /// </summary>
    public static bool DeveTornareAllInizio(TimeSpan tempoSenzaTocchi, TimeSpan tempoDallUltimoRitorno,
        int minutiInattivita)
    {
        var limite = TimeSpan.FromMinutes(minutiInattivita);
        // Both conditions must hold. With 15 minutes, a kiosk left untouched returns once, then
        // again at most every 15 minutes, not on every check.
        return tempoSenzaTocchi >= limite && tempoDallUltimoRitorno >= limite;
    }

    /// <summary>
    /// True se sono passati almeno sessanta secondi dall'ultimo recupero:
    /// il ciclo è un minuto fisso, non un tentativo ogni due secondi.
    /// </summary>
    public static bool PuoRecuperareDalLogin(TimeSpan tempoDallUltimoRecupero)
        => tempoDallUltimoRecupero >= TimeSpan.FromMinutes(1);
}
