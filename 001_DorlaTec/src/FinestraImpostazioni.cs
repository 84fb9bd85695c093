using System.Windows.Forms;
using DorlaTec.Core;

namespace DorlaTec;

// Impostazioni del Totem modificabili dal menu: verificate al salvataggio, gli errori restano scritti nella finestra.
internal sealed class FinestraImpostazioni : FinestraDialogo
{
    private readonly TextBox _utente;
    private readonly Label _errori;
    private readonly Impostazioni _iniziali;

    public Impostazioni? Risultato { get; private set; }

    private static TextBox Campo() => new() { Width = 460, Font = Stile.Testo };

    private static void Riga(TableLayoutPanel griglia, string etichetta, Control campo)
    {
        griglia.Controls.Add(new Label { Text = etichetta, AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 10, 16, 10) });
        campo.Margin = new Padding(3, 6, 3, 6);
        griglia.Controls.Add(campo);
    }

    private void Salva()
    {
        // Changes go into a copy, so _iniziali stays untouched on cancel or on a failed check.
        var modifica = _iniziali.Copia();
        // Surrounding spaces are removed before the check, so a name made only of spaces is
        // checked as empty.
        modifica.UtenteTotem = _utente.Text.Trim();
        var errori = modifica.Verifica();
        // On errors the window stays open and Risultato stays null. Only a successful check sets
        // it.
        if (errori.Count > 0)
        {
            _errori.Text = string.Join(Environment.NewLine, errori);
            return;
        }
        Risultato = modifica;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void ConfermaClic(object? sender, EventArgs e) => Salva();

    private void AnnullaClic(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void FuocoSulCampo() => _utente.Focus();

    private void AlComparire(object? sender, EventArgs e)
    {
        _utente.Focus();
        // The caret goes to the end instead of selecting everything, so a touch on a key adds text
        // rather than replacing it.
        _utente.SelectionStart = _utente.Text.Length;
    }
}
