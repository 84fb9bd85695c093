/*
 * Asks for the password that protects the menu entries. The password can be typed with the
 * on-screen keyboard or through the Windows keyboard link. Conferma, or Enter, passes the text to
 * PasswordMenu.Corretta. A match closes with OK, while a mismatch logs, shows a message and clears
 * the field for another try. Annulla, or Esc, closes with Cancel, and two minutes without touches
 * close with Abort through the base class. The caller learns the outcome only from DialogResult,
 * because the typed text is not exposed.
 */
using System.Windows.Forms;

namespace DorlaTec;

// Password richiesta per le voci protette del menu, scritta con la tastiera virtuale; resta nascosta finché non si
// preme Mostra.
internal sealed class FinestraPassword : FinestraDialogo
{
    private readonly TextBox _campo;
    private readonly Label _messaggio;
    public FinestraPassword() : base(TimeSpan.FromMinutes(2))
    {
        var impilato = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16),
        };
        impilato.Controls.Add(new Label { Text = "Password", Font = Stile.Titolo, AutoSize = true });
        var riga = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        _campo = new TextBox { UseSystemPasswordChar = true, Font = Stile.Titolo, Width = 640, Margin = new Padding(3) };
        var mostra = Stile.PulsanteSecondario("Mostra");
        // Matching the field's height keeps the button aligned with it on the same row.
        mostra.Size = new System.Drawing.Size(120, _campo.Height);
        mostra.Font = Stile.Testo;
        mostra.Margin = new Padding(8, 3, 3, 3);
        mostra.Click += (_, _) =>
        {
            // The caption names what the next press will do, and focus returns to the field so the
            // virtual keyboard keeps typing into it.
            _campo.UseSystemPasswordChar = !_campo.UseSystemPasswordChar;
            mostra.Text = _campo.UseSystemPasswordChar ? "Mostra" : "Nascondi";
            _campo.Focus();
        };
        riga.Controls.AddRange(new Control[] { _campo, mostra });
        impilato.Controls.Add(riga);
        _messaggio = new Label { AutoSize = true, ForeColor = Stile.Errore, Text = " " };
        impilato.Controls.Add(_messaggio);
        // With Anchor set to None, the keyboard is centred in the top-down column.
        var tastiera = new TastieraItaliana { Destinazione = _campo, Margin = new Padding(0, 6, 0, 6), Anchor = AnchorStyles.None };
        impilato.Controls.Add(tastiera);
        var pulsanti = new FlowLayoutPanel
        {
            AutoSize = true, Margin = new Padding(0, 10, 0, 0), Anchor = AnchorStyles.None,
        };
        var conferma = Stile.GrandePulsante("Conferma");
        conferma.Width = 260;
        conferma.Click += (_, _) => Verifica();
        var annulla = Stile.PulsanteSecondario("Annulla");
        annulla.Width = 260;
        annulla.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        pulsanti.Controls.AddRange(new Control[] { conferma, annulla });
        impilato.Controls.Add(pulsanti);
        impilato.Controls.Add(Stile.LinkTastieraWindows(() => _campo.Focus()));
        AcceptButton = conferma;
        CancelButton = annulla;
        Controls.Add(impilato);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Shown += (_, _) => _campo.Focus();
    }

    private void Verifica()
    {
        // Nothing here counts attempts; each failure writes the same log line, without the typed
        // text.
        if (PasswordMenu.Corretta(_campo.Text))
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            Registro.Scrivi("Password errata");
            _messaggio.Text = "Password errata.";
            // The field is cleared so that the next attempt starts empty instead of appending to
            // the wrong text.
            _campo.Clear();
            _campo.Focus();
        }
    }
}
