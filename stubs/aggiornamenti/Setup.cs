// Sostituto del Setup di DorlaTec pubblicato dall'autore: un programma .NET che registra di essere stato eseguito,
// con il suo nome e gli argomenti, nel file $STUBS_REGISTRO (predefinito /tmp/dorlatec-stubs.txt). Non installa nulla.
using System;
using System.IO;

static class Setup
{
    static void Main(string[] argomenti)
    {
        var registro = Environment.GetEnvironmentVariable("STUBS_REGISTRO") ?? "/tmp/dorlatec-stubs.txt";
        var nome = Path.GetFileName(typeof(Setup).Assembly.Location);
        File.AppendAllText(registro, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {nome} {string.Join(" ", argomenti)}\n");
    }
}
