namespace DorlaTec;

/// <summary>Le voci del menu nascosto.</summary>
internal enum AzioneMenu
{
    TornaAllInizio,
    Assistenza,
    ControllaAggiornamenti,
    NuovoAggiornamento,
    Impostazioni,
    Riavvia,
    Spegni,
    Esci,
    TastieraWindows,
}
