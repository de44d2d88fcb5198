/*
 * Runs either as a one-shot command that saves a connection configuration from a file and exits,
 * or as a tray application that keeps services and monitors running and shows diagnostics. Main
 * picks the mode from the arguments. In tray mode, TrayContext owns the tray icon, a 5-minute
 * tooltip timer, a 15-second monitoring timer and one status form created on first open. Menu
 * actions and timer ticks all go through DiagnosticsReader, ServiceMonitor and MonitorStore.
 */
namespace TorveRa;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The switch needs a path after it and is matched case-insensitively; with fewer arguments
        // or another first argument, the tray UI starts instead.
        if (args.Length >= 2 &&
            args[0].Equals("--save-gestores-config", StringComparison.OrdinalIgnoreCase))
        {
            // Main is synchronous, so it blocks on the save, and the returned integer becomes the
            // process exit code without any window being created.
            Environment.ExitCode = DiagnosticsReader.SaveGestoresConnectionFromFileAsync(args[1])
                .GetAwaiter()
                .GetResult();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
    }
}

internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly System.Windows.Forms.Timer _monitorTimer;
    private StatusForm? _form;

    public TrayContext()
    {
        _notifyIcon = new NotifyIcon
        {
            Icon = GarrobexIcon.Load(),
            Text = "Garrobex One",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _notifyIcon.DoubleClick += (_, _) => OpenStatus();

        _timer = new System.Windows.Forms.Timer
        {
            Interval = (int)TimeSpan.FromMinutes(5).TotalMilliseconds
        };
        _timer.Tick += async (_, _) => await RefreshTooltipAsync();
        _timer.Start();

        _monitorTimer = new System.Windows.Forms.Timer
        {
            Interval = 15000
        };
        _monitorTimer.Tick += async (_, _) => await RunMonitoringAsync();
        _monitorTimer.Start();

        // Runs both jobs once at startup rather than waiting up to five minutes or fifteen seconds
        // for the first timer tick.
        _ = RefreshTooltipAsync();
        _ = RunMonitoringAsync();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => OpenStatus());
        menu.Items.Add("Atualizar", null, async (_, _) => await RefreshStatusAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => ExitThread());
        return menu;
    }

    private void OpenStatus()
    {
        if (_form is not null && !_form.IsDisposed)
        {
            _form.Show();
            _form.WindowState = FormWindowState.Normal;
            _form.Activate();
            _ = RefreshStatusAsync();
            return;
        }

        _form = new StatusForm();
        // Cancelling a user close keeps this form instance alive for reuse; other close reasons
        // let it be disposed, and the next OpenStatus then creates a new form.
        _form.FormClosing += (_, args) =>
        {
            if (args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                _form.Hide();
            }
        };
        _form.Show();
        _ = RefreshStatusAsync();
    }

    private async Task RefreshStatusAsync()
    {
        // With no live form there is nothing to update, so no diagnostics are read.
        if (_form is null || _form.IsDisposed)
        {
            return;
        }

        _form.SetLoading();
        var snapshot = await DiagnosticsReader.ReadAsync();
        _form.SetSnapshot(snapshot);
        SetTooltip(snapshot);
    }

    private async Task RefreshTooltipAsync()
    {
        try
        {
            SetTooltip(await DiagnosticsReader.ReadQuickAsync());
        }
        catch
        {
            _notifyIcon.Text = "Garrobex One - diagnostico indisponivel";
        }
    }

    private async Task RunMonitoringAsync()
    {
        await ServiceMonitor.EnsureRunningAsync();
        await MonitorStore.EnsureRunningAsync();
        _form?.RefreshMonitoringStatus();
    }

    private void SetTooltip(DiagnosticSnapshot snapshot)
    {
        var running = snapshot.Services.Count(service => service.IsRunning);
        var installed = snapshot.Services.Count(service => service.Installed);
        var label = $"Garrobex One - {running}/{installed} servicos ativos";
        // Cuts the tooltip to at most 63 characters; for example, "Garrobex One - 3/4 servicos
        // ativos" is 34 characters and is kept whole.
        _notifyIcon.Text = label.Length <= 63 ? label : label[..63];
    }

    protected override void ExitThreadCore()
    {
        // The timers are stopped before the icon is disposed, and the icon is hidden so it leaves
        // the tray before the message loop ends.
        _timer.Stop();
        _timer.Dispose();
        _monitorTimer.Stop();
        _monitorTimer.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.ExitThreadCore();
    }
}
