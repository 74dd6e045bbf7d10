using System.Drawing;
using System.Windows.Forms;

namespace Filer.Launcher.UI;

/// <summary>
/// The Windows splash: a small borderless window with the phase, a progress bar and a detail
/// line. It runs its own message loop on its own STA thread; <see cref="UpdateStatus"/> and
/// <see cref="Close"/> post to that thread, so callers never Invoke.
/// </summary>
internal sealed class Splash : ISplash
{
    private readonly Form _form;
    private readonly Label _phase;
    private readonly ProgressBar _progress;
    private readonly Label _detail;

    private Splash()
    {
        _phase = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 11f), Text = "Starting Filer…" };
        _progress = new ProgressBar { Dock = DockStyle.Top, Height = 18, Style = ProgressBarStyle.Marquee, Minimum = 0, Maximum = 100 };
        _detail = new Label { Dock = DockStyle.Top, Height = 36, ForeColor = SystemColors.GrayText, AutoEllipsis = true };
        _form = new Form
        {
            Text = "Filer",
            FormBorderStyle = FormBorderStyle.FixedSingle,
            ControlBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(420, 110),
            Padding = new Padding(16, 12, 16, 8),
            ShowInTaskbar = true,
            TopMost = true,
        };
        // Docked to the top in reverse order: the last added sits highest.
        _form.Controls.Add(_detail);
        _form.Controls.Add(_progress);
        _form.Controls.Add(_phase);
    }

    /// <summary>Shows the splash on a thread of its own and returns once it is on screen.</summary>
    public static Splash Show()
    {
        Splash? splash = null;
        using var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            splash = new Splash();
            splash._form.Shown += (_, _) => shown.Set();
            Application.Run(splash._form);
        })
        {
            IsBackground = true,
            Name = "Filer splash",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.Wait();
        return splash!;
    }

    public void UpdateStatus(string phase, int? percent, string? detail = null) => Post(() =>
    {
        _phase.Text = phase;
        if (percent is { } p)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = Math.Clamp(p, 0, 100);
        }
        else
        {
            _progress.Style = ProgressBarStyle.Marquee;
        }
        _detail.Text = detail ?? "";
    });

    public void Close() => Post(_form.Close);

    private void Post(Action action)
    {
        if (_form.IsDisposed) return;
        try
        {
            _form.BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
            // The window is already gone.
        }
    }
}
