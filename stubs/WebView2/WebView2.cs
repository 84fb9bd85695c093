// Sostituto del controllo WinForms di Microsoft Edge WebView2 (vedi Core.cs): mostra il testo e i collegamenti della
// pagina scaricata; un clic su un collegamento fa quello che farebbe in un browser.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private static readonly Regex Nascosto = new(@"<(head|script|style)\b.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Collegamento = new(@"<a\b([^>]*)>(.*?)</a\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Href = new(@"href\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
    private static readonly Regex Titolo = new(@"<title[^>]*>(.*?)</title\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private readonly FlowLayoutPanel _pagina = new()
    {
        Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        Padding = new Padding(24), BackColor = System.Drawing.Color.White,
    };

    public WebView2() => Controls.Add(_pagina);

    // Come nel pacchetto vero, senza annotazioni: null finché EnsureCoreWebView2Async non finisce.
#nullable disable annotations
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore annotations

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        // In this stub the environment is only awaited and never given to CoreWebView2. WebView2
        // starts the browser with that environment's user data folder.
        await (environment is null ? CoreWebView2Environment.CreateAsync() : Task.FromResult(environment));
        CoreWebView2 = new CoreWebView2(Mostra);
    }

    /// <summary>Il testo della pagina, a pezzi, con i collegamenti al loro posto.</summary>
    private void Mostra(Uri indirizzo, string html)
    {
        _pagina.SuspendLayout();
        foreach (Control c in _pagina.Controls.Cast<Control>().ToList()) c.Dispose();
        var titolo = Titolo.Match(html);
        AggiungiTesto(titolo.Success ? titolo.Groups[1].Value : indirizzo.AbsoluteUri, 20, System.Drawing.FontStyle.Bold);
        var corpo = Nascosto.Replace(html, "");
        var da = 0;
        foreach (Match a in Collegamento.Matches(corpo))
        {
            AggiungiTesto(corpo.Substring(da, a.Index - da), 14, System.Drawing.FontStyle.Regular);
            var href = Href.Match(a.Groups[1].Value).Groups[1].Value;
            var nuova = a.Groups[1].Value.IndexOf("_blank", StringComparison.OrdinalIgnoreCase) >= 0;
            var link = new LinkLabel { Text = Pulisci(a.Groups[2].Value), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 14) };
            link.LinkClicked += (_, _) => CoreWebView2?.Clic(WebUtility.HtmlDecode(href), nuova);
            _pagina.Controls.Add(link);
            da = a.Index + a.Length;
        }
        AggiungiTesto(corpo.Substring(da), 14, System.Drawing.FontStyle.Regular);
        _pagina.ResumeLayout();
    }

    private void AggiungiTesto(string html, float punti, System.Drawing.FontStyle stile)
    {
        var testo = Pulisci(html);
        if (testo.Length > 0)
            _pagina.Controls.Add(new Label { Text = testo, AutoSize = true, MaximumSize = new System.Drawing.Size(Math.Max(200, Width - 60), 0),
                Font = new System.Drawing.Font("Segoe UI", punti, stile), UseMnemonic = false });
    }

    /// <summary>Il testo senza marcatori, a capo dove finiscono righe e paragrafi.</summary>
    private static string Pulisci(string html)
    {
        var testo = Regex.Replace(html, @"<br\s*/?>|</(p|div|h\d|li|tr)\s*>", "\n", RegexOptions.IgnoreCase);
        testo = WebUtility.HtmlDecode(Regex.Replace(testo, "<[^>]+>", ""));
        var righe = testo.Split('\n').Select(r => Regex.Replace(r, @"\s+", " ").Trim()).Where(r => r.Length > 0);
        return string.Join("\n", righe);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Chiudi();
        base.Dispose(disposing);
    }
}
