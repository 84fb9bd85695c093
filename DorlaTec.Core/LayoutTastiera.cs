namespace DorlaTec.Core;

/// <summary>
/// Un tasto della tastiera a schermo: cosa scrive in pagina nelle tre tastiere possibili.
/// </summary>
/// <param name="Normale">scritto nella tastiera minuscola</param>
/// <param name="Maiuscolo">scritto nella tastiera delle maiuscole</param>
/// <param name="Simbolo">scritto nella tastiera dei simboli</param>
public record Tasto(
    string Normale,
    string Maiuscolo,
    string Simbolo,
    double Larghezza = 1.0,
    TipoTasto Tipo = TipoTasto.Carattere);

/// <summary>Cosa fa un tasto: scrive un carattere oppure comanda la tastiera.</summary>
public enum TipoTasto
{
    Carattere,
    Cancella,
    Maiuscole,
    Simboli,
    Spazio
}

public static class LayoutTastiera
{
    /// <summary>
    /// This is a shorthand for ordinary character keys, with width 1.0 and type Carattere.
    /// </summary>
    private static Tasto C(string normale, string maiuscolo, string simbolo)
        => new(normale, maiuscolo, simbolo);

    /// <summary>
    /// Righe della tastiera, nell'ordine dalla prima in alto alla spaziatura
    /// in basso.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Tasto>> Righe { get; } = new IReadOnlyList<Tasto>[]
    {
        // Riga 1 — cifre e simboli; backspace in ultima posizione
        new[]
        {
            C(@"\", "|", "~"), C("1", "!", "1"), C("2", "\"", "2"), C("3", "£", "3"), C("4", "$", "4"),
            C("5", "%", "5"), C("6", "&", "6"), C("7", "/", "7"), C("8", "(", "8"), C("9", ")", "9"),
            C("0", "=", "0"), C("'", "?", "`"), C("ì", "^", "^"), new("⌫", "⌫", "⌫", 1.6, TipoTasto.Cancella)
        },
        // Riga 2
        new[]
        {
            C("q", "Q", "@"), C("w", "W", "#"), C("e", "E", "€"), C("r", "R", "$"), C("t", "T", "%"),
            C("y", "Y", "&"), C("u", "U", "*"), C("i", "I", "("), C("o", "O", ")"), C("p", "P", "["),
            C("è", "é", "]"), C("+", "*", "_")
        },
        // Riga 3
        new[]
        {
            C("a", "A", "-"), C("s", "S", "+"), C("d", "D", "="), C("f", "F", "<"), C("g", "G", ">"),
            C("h", "H", "{"), C("j", "J", "}"), C("k", "K", "|"), C("l", "L", @"\"), C("ò", "ç", ";"),
            C("à", "°", ":"), C("ù", "§", "~")
        },
        // Riga 4 — shift in prima posizione
        new[]
        {
            new Tasto("⇧ Maiusc", "⇧ Maiusc", "⇧ Maiusc", 1.8, TipoTasto.Maiuscole),
            C("<", ">", "«"), C("z", "Z", "»"), C("x", "X", "\""), C("c", "C", "'"),
            C("v", "V", "!"), C("b", "B", "?"), C("n", "N", ","), C("m", "M", "."), C(",", ";", "/"),
            C(".", ":", "£"), C("-", "_", "§")
        },
        // Riga 5 — gestione e spaziatura
        new[]
        {
            new Tasto("@#€", "@#€", "abc", 1.8, TipoTasto.Simboli),
            new Tasto("spazio", "spazio", "spazio", 7.0, TipoTasto.Spazio)
        }
    };

    /// <summary>
    /// Static initializers run in textual order, so Righe must be declared above
    /// CaratteriDigitabili, or this method would read null. Only Carattere keys contribute
    /// characters, so labels like "⇧ Maiusc" or "spazio" add nothing. That is why the space is
    /// added by hand. Changing any key here changes which passwords PasswordMenuValida accepts.
    /// </summary>
    private static HashSet<char> CalcolaCaratteri()
    {
        var set = new HashSet<char> { ' ' };
        foreach (var riga in Righe)
            foreach (var tasto in riga)
                if (tasto.Tipo == TipoTasto.Carattere)
                    foreach (var testo in new[] { tasto.Normale, tasto.Maiuscolo, tasto.Simbolo })
                        foreach (var c in testo) set.Add(c);
        return set;
    }

    /// <summary>Ogni carattere che la tastiera a schermo può produrre.</summary>
    public static IReadOnlySet<char> CaratteriDigitabili { get; } = CalcolaCaratteri();
}
