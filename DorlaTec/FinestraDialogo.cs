using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DorlaTec;

// Base comune delle finestre di dialogo del Totem.
//
// Con una chiusura automatica indicata, la finestra si chiude da sola quando lo schermo resta senza tocchi per
// quel tempo; senza, resta aperta finché chi usa il Totem non risponde.
internal class FinestraDialogo : Form
{
    private readonly Timer? _controllo;
    private readonly TimeSpan? _chiusuraAutomatica;

    protected FinestraDialogo(TimeSpan? chiusuraAutomatica)
    {
        _chiusuraAutomatica = chiusuraAutomatica;
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = Stile.Sfondo;
        Font = Stile.Testo;
        Text = "Totem RALDEDEX";

        if (chiusuraAutomatica != null)
        {
            // Idle time is checked every 5 s, so the window can close up to about 5 s after the
            // limit.
            _controllo = new Timer { Interval = 5000 };
            _controllo.Tick += ControllaInattivita;
            _controllo.Start();
        }
    }

    private void ControllaInattivita(object? sender, EventArgs e)
    {
        // Written as "not less than", so the window closes when the idle time reaches the limit
        // exactly, not only when it goes past it.
        if (_chiusuraAutomatica is { } d && !(Sistema.TempoSenzaTocchi() < d))
        {
            // Stopped before Close so that no further tick can call Close a second time.
            _controllo?.Stop();
            Registro.Scrivi(GetType().Name + ": chiusa per inattività");
            DialogResult = DialogResult.Abort;
            Close();
        }
    }

    // Un contenuto più grande dello spazio disponibile fuori scala, anziché restare al centro con i margini fuori
    // dallo schermo: ci si deve poter spostare con lo scorrimento.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var schermo = Screen.FromControl(this).WorkingArea;
        // When the window fits the working area, it keeps its automatic size and the centring from
        // StartPosition.
        if (Width <= schermo.Width && Height <= schermo.Height) return;
        // AutoSize is turned off first. Otherwise the size set below would be recalculated from
        // the content.
        AutoSize = false;
        AutoScroll = true;
        Size = new System.Drawing.Size(Math.Min(Width, schermo.Width), Math.Min(Height, schermo.Height));
        // The reduced window is centred again inside the working area, which may not start at 0,0.
        Location = new System.Drawing.Point(schermo.Left + (schermo.Width - Width) / 2,
            schermo.Top + (schermo.Height - Height) / 2);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _controllo?.Dispose();
        base.Dispose(disposing);
    }
}
