/*
 * Builds the Windows Forms diagnostic window and fills it from a DiagnosticSnapshot, with status
 * cards, company and service grids, and two monitoring lists. DiagnosticsReader.ReadAsync produces
 * the snapshot, and SetSnapshot rebuilds every card and grid row from it, keeping the snapshot in
 * _snapshot for later detail dialogs. Each grid row carries its source record in Tag, so clicks,
 * details and row colouring read typed objects instead of cell text. The token and connection
 * dialogs save through DiagnosticsReader, and a successful save triggers a fresh read. The
 * monitoring tabs read ServiceMonitor and MonitorStore directly and do not depend on the snapshot.
 */
using System.Drawing;
using System.Text.Json;

namespace TorveRa;

/// <summary>
/// One window instance owns every control below and rebuilds their contents on each refresh instead
/// of recreating the controls.
/// </summary>
internal sealed class StatusForm : Form
{
    private readonly Label _title = new();
    private readonly Label _summary = new();
    /// <summary>
    /// Holds the four summary cards; SetSnapshot disposes and replaces them on every snapshot.
    /// </summary>
    private readonly FlowLayoutPanel _cards = new();
    /// <summary>
    /// Rows carry a CompanyStatusInfo in Tag, which ShowCompanyDetails and PaintCompanyRows read
    /// back.
    /// </summary>
    private readonly DataGridView _companies = new();
    private readonly DataGridView _services = new();
    /// <summary>
    /// Columns are created lazily by the first RefreshServiceMonitoringGrid call, not here or in
    /// the panel builder.
    /// </summary>
    private readonly DataGridView _monitoredServices = new();
    /// <summary>
    /// Columns are created once in BuildProgramMonitoringPanel; rows carry a MonitoredProgram in
    /// Tag.
    /// </summary>
    private readonly DataGridView _monitoredPrograms = new();
    private readonly Label _message = new();
    private readonly TabControl _tabs = new();
    /// <summary>
    /// Editor field shared by the browse button, the grid row click and AddProgram.
    /// </summary>
    private readonly TextBox _programPath = new();
    /// <summary>
    /// Enabled flag sent to MonitorStore.Add along with _programPath.
    /// </summary>
    private readonly CheckBox _monitorEnabled = new();
    private readonly Button _addProgram = new();
    private readonly Button _removeProgram = new();
    private readonly Button _checkPrograms = new();
    /// <summary>
    /// Last snapshot passed to SetSnapshot; it stays null until the first one arrives, and
    /// ShowCompanyDetails does nothing while it is null.
    /// </summary>
    private DiagnosticSnapshot? _snapshot;

    /// <summary>
    /// Builds the whole layout once: a fixed header strip on top, then a table with the card row,
    /// the tab area and a one-line message bar. The controls start empty, and SetSnapshot fills
    /// them later.
    /// </summary>
    public StatusForm()
    {
        Text = "Garrobex One - Diagnostico local";
        Icon = GarrobexIcon.Load();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 520);
        Size = new Size(900, 620);
        BackColor = Color.FromArgb(248, 246, 241);
        Font = new Font("Segoe UI", 9);

        // Fixed-height band for title, summary line and the refresh button; docked to the top, so
        // it keeps its height when the window is resized.
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78,
            Padding = new Padding(20, 12, 20, 10),
            BackColor = Color.FromArgb(22, 61, 58)
        };

        _title.Text = "Garrobex One";
        _title.Font = new Font("Segoe UI", 18, FontStyle.Bold);
        _title.ForeColor = Color.White;
        _title.AutoSize = true;
        _title.Location = new Point(20, 12);

        // Placeholder shown until the first SetSnapshot call replaces it with counts and a
        // timestamp.
        _summary.Text = "Lendo ambiente local...";
        _summary.Font = new Font("Segoe UI", 9);
        _summary.ForeColor = Color.FromArgb(218, 236, 229);
        _summary.AutoEllipsis = true;
        _summary.Left = 20;
        _summary.Top = 44;
        _summary.Width = 610;
        _summary.Height = 20;

        header.Controls.Add(_title);
        header.Controls.Add(_summary);
        // The starting Left of 760 only holds until the first header Resize, which re-anchors the
        // button from the right edge.
        var refresh = new Button
        {
            Text = "Atualizar",
            Width = 104,
            Height = 34,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Left = 760,
            Top = 22,
            BackColor = Color.FromArgb(245, 157, 34),
            ForeColor = Color.FromArgb(30, 24, 14),
            FlatStyle = FlatStyle.Flat
        };
        refresh.FlatAppearance.BorderSize = 0;
        // Awaiting keeps the UI thread free while DiagnosticsReader reads; the continuation
        // returns to the UI thread, where SetSnapshot can touch controls.
        refresh.Click += async (_, _) => await RefreshAsync();
        // Keeps the button 20 px from the right edge and shrinks the summary so it ends 16 px
        // before the button. For example, a header 884 px wide gives refresh.Left = 884 - 104 - 20
        // = 760 and summary width 760 - 20 - 16 = 724. The width never drops below 120, even if
        // that makes it overlap the button.
        header.Resize += (_, _) =>
        {
            refresh.Left = header.Width - refresh.Width - 20;
            _summary.Width = Math.Max(120, refresh.Left - _summary.Left - 16);
        };
        header.Controls.Add(refresh);

        // Three stacked rows: cards at a fixed 104 px, tabs taking all remaining height, and the
        // message bar at a fixed 38 px.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 3
        };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

        _cards.Dock = DockStyle.Fill;
        // Cards stay on one horizontal line and scroll sideways instead of wrapping into a second
        // row that the 104 px row could not show.
        _cards.WrapContents = false;
        _cards.AutoScroll = true;

        // All four grids share the same read-only, full-row, fill-width style.
        ConfigureGrid(_companies);
        ConfigureGrid(_services);
        ConfigureGrid(_monitoredServices);
        ConfigureGrid(_monitoredPrograms);
        // ShowCompanyDetails receives -1 for header double-clicks and rejects it itself.
        _companies.CellDoubleClick += (_, e) => ShowCompanyDetails(e.RowIndex);
        _companies.CellClick += (_, e) =>
        {
            // RowIndex is -1 when the header is clicked, so the hint only appears for real rows.
            if (e.RowIndex >= 0) _message.Text = "Dica: de dois cliques na empresa para ver o motivo detalhado.";
        };
        _message.Dock = DockStyle.Fill;
        _message.ForeColor = Color.FromArgb(95, 104, 100);
        _message.Font = new Font("Segoe UI", 8.5f);
        _message.TextAlign = ContentAlignment.MiddleLeft;

        _tabs.Dock = DockStyle.Fill;
        _tabs.Appearance = TabAppearance.Normal;
        _tabs.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        // Group adds a bold caption above each grid; the monitoring tab builds its own nested tab
        // control instead.
        _tabs.Controls.Add(Tab("Empresas", Group("Empresas ativas e autorizacao One", _companies)));
        _tabs.Controls.Add(Tab("Servicos", Group("Servicos instalados", _services)));
        _tabs.Controls.Add(Tab("Monitoramento", BuildMonitoringPanel()));

        content.Controls.Add(_cards, 0, 0);
        content.Controls.Add(_tabs, 0, 1);
        content.Controls.Add(_message, 0, 2);
        // Content is added before the header on purpose: WinForms docks the last-added control
        // first, so the header claims its top band before the Fill table takes the rest. Swapping
        // these two lines would put the table under the header.
        Controls.Add(content);
        Controls.Add(header);
    }

    /// <summary>
    /// Shown while a read is in flight; clears the old message so it is not mistaken for the result
    /// of the new read.
    /// </summary>
    public void SetLoading()
    {
        _summary.Text = "Atualizando diagnostico...";
        _message.Text = string.Empty;
    }

    /// <summary>
    /// Rebuilds every snapshot-driven view in one pass. The order is: keep the snapshot, rewrite
    /// the summary, replace the cards, rebuild both grids with Tags, then colour the rows after the
    /// rows exist. It also refreshes the monitoring tabs, so one refresh updates every tab.
    /// </summary>
    public void SetSnapshot(DiagnosticSnapshot snapshot)
    {
        _snapshot = snapshot;
        // The token total is fixed at 2 (One and MixFiscal). Running and installed counts come
        // from the same Services list; for example, 3 installed with 2 running reads "2/3 servicos
        // ativos".
        _summary.Text = $"{snapshot.ConfiguredCount}/2 tokens configurados - {snapshot.Services.Count(s => s.IsRunning)}/{snapshot.Services.Count(s => s.Installed)} servicos ativos - {snapshot.CheckedAt:dd/MM/yyyy HH:mm}";

        // Controls.Clear only detaches controls, so each old card is disposed first; this also
        // fires the card's Disposed handler that releases its ToolTip. The list is copied with
        // ToArray because disposing removes the card from the collection being looped over.
        foreach (var oldCard in _cards.Controls.Cast<Control>().ToArray()) oldCard.Dispose();
        _cards.Controls.Clear();
        // Each card captures its own part of this snapshot in the click action, so a card opens
        // the data it was built from, even after a later refresh.
        _cards.Controls.Add(StatusCard("One", snapshot.OneToken.Status, snapshot.OneToken.Message, snapshot.OneToken.IsOk, () => ShowOneActivationTokenDialog(snapshot.OneToken)));
        _cards.Controls.Add(StatusCard("MixFiscal", snapshot.MixFiscalToken.Status, snapshot.MixFiscalToken.Message, snapshot.MixFiscalToken.IsOk, () => ShowMixFiscalTokenDialog(snapshot.MixFiscalToken)));
        _cards.Controls.Add(StatusCard("Empresas", snapshot.CompanySummary.Status, snapshot.CompanySummary.Message, snapshot.CompanySummary.IsOk, () => ShowCompanySummaryDetails(snapshot)));
        _cards.Controls.Add(StatusCard("Servicos", snapshot.ServiceSummary.Status, snapshot.ServiceSummary.Message, snapshot.ServiceSummary.IsOk, () => ShowServiceSummaryDetails(snapshot)));

        // Columns are dropped and recreated on each call, which is why FitCompanyColumns must run
        // after the rows are added, not in the constructor.
        _companies.Columns.Clear();
        _companies.Rows.Clear();
        _companies.Columns.Add("codFilial", "Filial");
        _companies.Columns.Add("fantasia", "Empresa");
        _companies.Columns.Add("cnpj", "CNPJ");
        _companies.Columns.Add("gestores", "Gestores");
        _companies.Columns.Add("one", "One");
        foreach (var company in snapshot.Companies)
        {
            var index = _companies.Rows.Add(
                company.BranchCode,
                company.DisplayName,
                FormatCnpj(company.Cnpj),
                company.IsActiveInGestores ? "Ativa" : "-",
                company.IsAuthorizedInOne ? "Autorizada" : "Nao autorizada");
            // The record in Tag is what ShowCompanyDetails and PaintCompanyRows use; the cell
            // texts are only for display.
            _companies.Rows[index].Tag = company;
        }
        FitCompanyColumns();

        _services.Columns.Clear();
        _services.Rows.Clear();
        _services.Columns.Add("name", "Servico");
        _services.Columns.Add("version", "Versao");
        _services.Columns.Add("status", "Status");
        _services.Columns.Add("path", "Executavel");
        foreach (var service in snapshot.Services)
        {
            // Uninstalled services show "Nao instalado" instead of their Status, which
            // PaintStatusRows later matches on "Nao" to tint the row.
            var index = _services.Rows.Add(service.DisplayName, service.Version, service.Installed ? service.Status : "Nao instalado", service.ExecutablePath);
            _services.Rows[index].Tag = service;
        }
        FitServiceColumns();

        _message.Text = snapshot.Message;
        // Company rows are coloured from their Tag flags; service rows are coloured from the text
        // in column 2 (Status).
        PaintCompanyRows(_companies);
        PaintStatusRows(_services, 2);
        RefreshMonitoringStatus();
    }

    /// <summary>
    /// Nests a second tab control so the service and program monitors each get their own page
    /// inside the "Monitoramento" tab.
    /// </summary>
    private Control BuildMonitoringPanel()
    {
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        tabs.Controls.Add(Tab("Servicos Windows", BuildServiceMonitoringPanel()));
        tabs.Controls.Add(Tab("Programas", BuildProgramMonitoringPanel()));
        return tabs;
    }

    /// <summary>
    /// Builds the service-monitor page: a caption, a help line, a Fill grid and a bottom action
    /// bar. It only reads ServiceMonitor and never touches the snapshot.
    /// </summary>
    private Control BuildServiceMonitoringPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 24, 0, 0)
        };
        var title = new Label
        {
            Text = "Servicos Windows monitorados",
            Dock = DockStyle.Top,
            Height = 22,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 61, 58)
        };
        var help = new Label
        {
            Text = "Monitoramento local a cada 15 segundos. Servicos automaticos parados recebem uma tentativa local de inicio; o One nao e consultado.",
            Dock = DockStyle.Top,
            Height = 34,
            ForeColor = Color.FromArgb(95, 104, 100)
        };
        var actions = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 38
        };
        var check = new Button
        {
            Text = "Verificar agora",
            Width = 112,
            Height = 28,
            Left = 0,
            Top = 4
        };
        // The button is disabled while the check runs, so repeated clicks cannot start overlapping
        // checks; finally re-enables it even when the check throws.
        check.Click += async (_, _) =>
        {
            check.Enabled = false;
            try
            {
                await ServiceMonitor.EnsureRunningAsync();
                // The grid is re-read from ServiceMonitor.List after the check, so it shows the
                // state the check just produced.
                RefreshServiceMonitoringGrid();
            }
            finally
            {
                check.Enabled = true;
            }
        };
        actions.Controls.Add(check);
        _monitoredServices.Dock = DockStyle.Fill;
        _monitoredServices.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _monitoredServices.MultiSelect = false;
        // Fill grid added first and captions added last, so WinForms docks title then help on top,
        // actions at the bottom, and gives the grid whatever is left.
        panel.Controls.Add(_monitoredServices);
        panel.Controls.Add(actions);
        panel.Controls.Add(help);
        panel.Controls.Add(title);
        return panel;
    }

    /// <summary>
    /// Builds the program-monitor page: caption, help line, a top editor bar (path, browse, enabled
    /// flag, add), a Fill grid, and a bottom bar with remove and check-now. Rows come from
    /// MonitorStore.
    /// </summary>
    private Control BuildProgramMonitoringPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 24, 0, 0)
        };
        var title = new Label
        {
            Text = "Programas monitorados",
            Dock = DockStyle.Top,
            Height = 22,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 61, 58)
        };
        var help = new Label
        {
            Text = "Escolha um executavel. Se ele parar, o One tentara inicia-lo novamente a cada 15 segundos.",
            Dock = DockStyle.Top,
            Height = 34,
            ForeColor = Color.FromArgb(95, 104, 100)
        };
        // Docked Top here, unlike the services page, so the editor sits directly above the grid.
        var actions = new Panel
        {
            Dock = DockStyle.Top,
            Height = 42
        };
        _programPath.Left = 0;
        _programPath.Top = 4;
        _programPath.Width = 430;
        _programPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _programPath.PlaceholderText = @"Ex.: C:\Gestor\Gestores\integracao.exe";
        var browse = new Button
        {
            Text = "Escolher...",
            Width = 92,
            Height = 28,
            Left = 438,
            Top = 2,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _monitorEnabled.Text = "Ativo";
        _monitorEnabled.Checked = true;
        _monitorEnabled.Left = 538;
        _monitorEnabled.Top = 5;
        _monitorEnabled.Width = 64;
        _monitorEnabled.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _addProgram.Text = "Adicionar";
        _addProgram.Width = 86;
        _addProgram.Height = 28;
        _addProgram.Left = 608;
        _addProgram.Top = 2;
        _addProgram.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _addProgram.BackColor = Color.FromArgb(245, 157, 34);
        _addProgram.FlatStyle = FlatStyle.Flat;
        _addProgram.FlatAppearance.BorderSize = 0;
        browse.Click += (_, _) => ChooseProgram();
        _addProgram.Click += (_, _) => AddProgram();
        // Lays the bar out from the right edge with 8 px gaps. Browse is 92 px, the checkbox 64
        // and Add 86, and the path box takes the rest. For a 700 px bar: Add.Left = 614,
        // checkbox.Left = 700 - 64 - 86 - 8 = 542, browse.Left = 700 - 92 - 64 - 86 - 16 = 442,
        // path width = 434. The path width is held at 180 or more, so on narrow bars it runs under
        // the browse button.
        actions.Resize += (_, _) =>
        {
            _programPath.Width = Math.Max(180, actions.Width - 92 - 64 - 86 - 16 - 8);
            browse.Left = actions.Width - 92 - 64 - 86 - 16;
            _monitorEnabled.Left = actions.Width - 64 - 86 - 8;
            _addProgram.Left = actions.Width - 86;
        };
        actions.Controls.AddRange([_programPath, browse, _monitorEnabled, _addProgram]);

        _monitoredPrograms.Dock = DockStyle.Fill;
        _monitoredPrograms.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _monitoredPrograms.MultiSelect = false;
        // Columns exist from construction on, so RefreshMonitoringGrid's empty-columns guard
        // passes once this panel has been built.
        _monitoredPrograms.Columns.Add("enabled", "Ativo");
        _monitoredPrograms.Columns.Add("path", "Executavel monitorado");
        _monitoredPrograms.Columns.Add("status", "Status");
        _monitoredPrograms.Columns.Add("lastStart", "Ultima tentativa");
        // Clicking a row loads its path and enabled flag into the editor, ready for another Add
        // call; header clicks (-1) and rows without a MonitoredProgram Tag are ignored.
        _monitoredPrograms.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var program = _monitoredPrograms.Rows[e.RowIndex].Tag as MonitoredProgram;
            if (program is null) return;
            _programPath.Text = program.Path;
            _monitorEnabled.Checked = program.Enabled;
        };

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 38
        };
        _removeProgram.Text = "Remover selecionado";
        _removeProgram.Width = 132;
        _removeProgram.Height = 28;
        _removeProgram.Left = 0;
        _removeProgram.Top = 4;
        _removeProgram.Click += (_, _) => RemoveSelectedProgram();
        _checkPrograms.Text = "Verificar agora";
        _checkPrograms.Width = 112;
        _checkPrograms.Height = 28;
        _checkPrograms.Left = 140;
        _checkPrograms.Top = 4;
        // Same disable-await-refresh-reenable pattern as the service check button, here running
        // MonitorStore's check and redrawing the program grid.
        _checkPrograms.Click += async (_, _) =>
        {
            _checkPrograms.Enabled = false;
            try
            {
                await MonitorStore.EnsureRunningAsync();
                RefreshMonitoringGrid();
            }
            finally
            {
                _checkPrograms.Enabled = true;
            }
        };
        footer.Controls.AddRange([_removeProgram, _checkPrograms]);

        // Same docking order as the other panels: Fill grid first, bottom footer, then the top
        // bars, with the caption added last so it ends up on top.
        panel.Controls.Add(_monitoredPrograms);
        panel.Controls.Add(footer);
        panel.Controls.Add(actions);
        panel.Controls.Add(help);
        panel.Controls.Add(title);
        return panel;
    }

    /// <summary>
    /// Only fills the path box; nothing is stored until the user presses Add. Cancelling the dialog
    /// leaves the current text unchanged.
    /// </summary>
    private void ChooseProgram()
    {
        // CheckFileExists makes the dialog refuse paths that do not exist before it returns OK.
        using var dialog = new OpenFileDialog
        {
            Title = "Escolha o programa para monitorar",
            Filter = "Executaveis (*.exe)|*.exe|Todos os arquivos (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _programPath.Text = dialog.FileName;
    }

    /// <summary>
    /// Stores the entry, redraws the grid, then starts a check in the background without awaiting
    /// it, so the new entry is tried at once rather than at the next timed pass.
    /// </summary>
    private void AddProgram()
    {
        try
        {
            var program = MonitorStore.Add(_programPath.Text, _monitorEnabled.Checked);
            // Writes back the Path of the object MonitorStore returned, so the box shows the
            // stored value rather than what was typed.
            _programPath.Text = program.Path;
            RefreshMonitoringGrid();
            _message.Text = "Programa adicionado ao monitoramento.";
            _ = MonitorStore.EnsureRunningAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Nao foi possivel adicionar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Works on the grid's current row; with no row selected, or a row without a MonitoredProgram
    /// Tag, nothing is removed. Removal is by path, through MonitorStore.
    /// </summary>
    private void RemoveSelectedProgram()
    {
        if (_monitoredPrograms.CurrentRow?.Tag is not MonitoredProgram program) return;
        MonitorStore.Remove(program.Path);
        RefreshMonitoringGrid();
        _message.Text = "Programa removido do monitoramento.";
    }

    /// <summary>
    /// Rebuilds the program grid from MonitorStore.List on each call, asking MonitorStore.GetStatus
    /// for each entry's status text.
    /// </summary>
    private void RefreshMonitoringGrid()
    {
        // Skips filling when the columns are missing, because Rows.Add needs them; they are
        // created in BuildProgramMonitoringPanel.
        if (_monitoredPrograms.Columns.Count == 0) return;
        _monitoredPrograms.Rows.Clear();
        foreach (var program in MonitorStore.List())
        {
            var status = MonitorStore.GetStatus(program);
            var index = _monitoredPrograms.Rows.Add(
                program.Enabled ? "Sim" : "Nao",
                program.Path,
                status,
                program.LastStartAttempt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "-");
            _monitoredPrograms.Rows[index].Tag = program;
        }
        // Fill mode is reapplied to every column after each rebuild so the four columns share the
        // grid width.
        foreach (DataGridViewColumn column in _monitoredPrograms.Columns)
        {
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
        // Status is column 2 here; text containing "Nao", "Parado" or "Stopped" gets the warning
        // tint.
        PaintStatusRows(_monitoredPrograms, 2);
    }

    /// <summary>
    /// Called at the end of SetSnapshot and public, so both monitoring grids can be redrawn without
    /// a full diagnostic read.
    /// </summary>
    public void RefreshMonitoringStatus()
    {
        RefreshServiceMonitoringGrid();
        RefreshMonitoringGrid();
    }

    private void RefreshServiceMonitoringGrid()
    {
        // Columns are created on the first call only, so later calls just replace rows.
        if (_monitoredServices.Columns.Count == 0)
        {
            _monitoredServices.Columns.Add("name", "Servico");
            _monitoredServices.Columns.Add("status", "Status");
            _monitoredServices.Columns.Add("detail", "Acao local");
            _monitoredServices.Columns.Add("checked", "Ultima verificacao");
        }
        _monitoredServices.Rows.Clear();
        foreach (var service in ServiceMonitor.List())
        {
            var index = _monitoredServices.Rows.Add(
                service.DisplayName,
                service.Status,
                service.Detail,
                service.CheckedAt == DateTimeOffset.MinValue ? "-" : service.CheckedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));
            _monitoredServices.Rows[index].Tag = service;
        }
        foreach (DataGridViewColumn column in _monitoredServices.Columns)
        {
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
        // Status is column 1 in this grid, unlike the other grids.
        PaintStatusRows(_monitoredServices, 1);
    }

    /// <summary>
    /// FillWeight values are relative. With weights summing to 554, the company name gets 190/554,
    /// about 34% of the width, and the branch code about 10%. The guard skips the step if fewer
    /// than five columns exist.
    /// </summary>
    private void FitCompanyColumns()
    {
        if (_companies.Columns.Count < 5) return;
        _companies.Columns[0].FillWeight = 54;
        _companies.Columns[1].FillWeight = 190;
        _companies.Columns[2].FillWeight = 128;
        _companies.Columns[3].FillWeight = 86;
        _companies.Columns[4].FillWeight = 96;
    }

    /// <summary>
    /// Weights sum to 538, so the executable path column gets 240/538, about 45%, and the version
    /// column about 13%.
    /// </summary>
    private void FitServiceColumns()
    {
        if (_services.Columns.Count < 4) return;
        _services.Columns[0].FillWeight = 150;
        _services.Columns[1].FillWeight = 72;
        _services.Columns[2].FillWeight = 76;
        _services.Columns[3].FillWeight = 240;
    }

    /// <summary>
    /// Wraps a control under a bold caption; the label is added after the child so it docks to the
    /// top first and the child fills the space below.
    /// </summary>
    private static Panel Group(string title, Control child)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 24, 0, 0),
            BackColor = Color.Transparent
        };
        var label = new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 61, 58),
            Dock = DockStyle.Top,
            Height = 22
        };
        child.Dock = DockStyle.Fill;
        panel.Controls.Add(child);
        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// Forces the child to Fill and puts it inside an 8 px padded page with the window background
    /// colour.
    /// </summary>
    private static TabPage Tab(string title, Control child)
    {
        var page = new TabPage(title)
        {
            BackColor = Color.FromArgb(248, 246, 241),
            Padding = new Padding(8)
        };
        child.Dock = DockStyle.Fill;
        page.Controls.Add(child);
        return page;
    }

    /// <summary>
    /// Shows the loading text first, so the user sees the read has started, then awaits a fresh
    /// snapshot and redraws everything with it.
    /// </summary>
    private async Task RefreshAsync()
    {
        SetLoading();
        SetSnapshot(await DiagnosticsReader.ReadAsync());
    }

    /// <summary>
    /// Builds one fixed-size card: a coloured dot plus title, status and detail labels. Green or
    /// red follows ok. When onClick is given, the card gets a hand cursor, a tooltip and click
    /// wiring.
    /// </summary>
    private static Panel StatusCard(string title, string status, string message, bool ok, Action? onClick = null)
    {
        var card = new Panel
        {
            Width = 202,
            Height = 78,
            Margin = new Padding(0, 0, 10, 0),
            BackColor = Color.White,
            Cursor = onClick is null ? Cursors.Default : Cursors.Hand
        };
        // The panel's own background is replaced by a white rounded shape with a light border;
        // anti-aliasing smooths the curved corners.
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width and Height minus 1 keep the right and bottom border lines inside the panel
            // instead of one pixel past its edge.
            using var path = RoundedRectangle(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 10);
            using var pen = new Pen(Color.FromArgb(226, 218, 207));
            e.Graphics.FillPath(Brushes.White, path);
            e.Graphics.DrawPath(pen, path);
        };
        var dot = new Panel
        {
            Width = 10,
            Height = 10,
            Left = 13,
            Top = 14,
            BackColor = ok ? Color.FromArgb(24, 133, 79) : Color.FromArgb(190, 74, 56)
        };
        var label = new Label
        {
            Text = title,
            Left = 31,
            Top = 8,
            Width = 158,
            Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 61, 58)
        };
        var state = new Label
        {
            Text = status,
            Left = 13,
            Top = 30,
            Width = 174,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = ok ? Color.FromArgb(24, 116, 72) : Color.FromArgb(150, 62, 48)
        };
        var details = new Label
        {
            Text = message,
            Left = 13,
            Top = 47,
            Width = 174,
            Height = 28,
            Font = new Font("Segoe UI", 7.8f),
            ForeColor = Color.FromArgb(95, 104, 100)
        };
        if (onClick is not null)
        {
            // One ToolTip per card, released through the card's Disposed event when SetSnapshot
            // disposes the old cards.
            var tooltip = new ToolTip();
            card.Disposed += (_, _) => tooltip.Dispose();
            tooltip.SetToolTip(card, "Clique para abrir");
            // Clicks on child controls do not reach the parent panel, so each child gets the same
            // handler; otherwise only the card's bare margins would respond.
            foreach (var child in new Control[] { dot, label, state, details })
            {
                child.Cursor = Cursors.Hand;
                child.Click += (_, _) => onClick();
                tooltip.SetToolTip(child, "Clique para abrir");
            }
            card.Click += (_, _) => onClick();
        }
        card.Controls.AddRange([dot, label, state, details]);
        return card;
    }

    /// <summary>
    /// Traces a closed rounded rectangle clockwise from the top-left corner, one 90° arc per
    /// corner, with CloseFigure drawing the straight edges between arcs. A radius of 10 gives 20 px
    /// corner squares, so bounds need to be at least 20 px each way. The caller owns the returned
    /// path and must dispose it.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        var diameter = radius * 2;
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Needs both a snapshot and a valid row with a CompanyStatusInfo Tag; otherwise the
    /// double-click does nothing. The icon is a warning when the Gestores and One flags disagree,
    /// and information when they match, whether both are true or both false.
    /// </summary>
    private void ShowCompanyDetails(int rowIndex)
    {
        if (_snapshot is null) return;
        if (rowIndex < 0 || rowIndex >= _companies.Rows.Count) return;
        if (_companies.Rows[rowIndex].Tag is not CompanyStatusInfo company) return;

        MessageBox.Show(
            this,
            BuildCompanyDetailText(_snapshot, company),
            "Detalhe da empresa",
            MessageBoxButtons.OK,
            company.IsActiveInGestores == company.IsAuthorizedInOne ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Shows the token's status, message and configured flag in a message box, with a warning icon
    /// unless IsOk.
    /// </summary>
    private static void ShowTokenDetails(string title, TokenStatus token)
    {
        MessageBox.Show(
            $"{title}\r\n\r\nStatus: {token.Status}\r\nMensagem: {token.Message}\r\nConfigurado: {(token.IsConfigured ? "Sim" : "Nao")}",
            $"Detalhe - {title}",
            MessageBoxButtons.OK,
            token.IsOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Modal dialog for entering a new One token. It stays open until a save succeeds or the user
    /// cancels. A save that needs a Gestores connection first opens the connection dialog and then
    /// returns to the token box.
    /// </summary>
    private void ShowOneActivationTokenDialog(TokenStatus token)
    {
        using var dialog = new Form
        {
            Text = "Configurar token One",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(480, 224),
            BackColor = Color.FromArgb(248, 246, 241),
            Font = new Font("Segoe UI", 9)
        };
        var title = new Label
        {
            Text = "Token de ativacao One",
            Left = 18,
            Top = 16,
            Width = 420,
            Height = 24,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 61, 58)
        };
        var current = new Label
        {
            Text = $"Status atual: {token.Status} - {token.Message}",
            Left = 18,
            Top = 46,
            Width = 430,
            Height = 36,
            ForeColor = Color.FromArgb(95, 104, 100)
        };
        // Masked by default; the "Mostrar token" checkbox toggles the masking.
        var tokenBox = new TextBox
        {
            Left = 18,
            Top = 104,
            Width = 430,
            Height = 24,
            UseSystemPasswordChar = true
        };
        var label = new Label { Text = "Cole o token novo gerado no Garrobex One", Left = 18, Top = 84, Width = 330, Height = 18, ForeColor = Color.FromArgb(54, 62, 60) };
        var show = new CheckBox { Text = "Mostrar token", Left = 18, Top = 136, Width = 160, Height = 24 };
        show.CheckedChanged += (_, _) => tokenBox.UseSystemPasswordChar = !show.Checked;

        var save = new Button { Text = "Salvar token", Left = 250, Top = 174, Width = 104, Height = 32, BackColor = Color.FromArgb(245, 157, 34), ForeColor = Color.FromArgb(30, 24, 14), FlatStyle = FlatStyle.Flat };
        var cancel = new Button { Text = "Cancelar", Left = 362, Top = 174, Width = 86, Height = 32, DialogResult = DialogResult.Cancel };
        save.FlatAppearance.BorderSize = 0;
        // Save has no DialogResult, so Enter runs the async click handler rather than closing the
        // form; only a successful save sets OK and closes it.
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        dialog.Controls.AddRange([title, current, label, tokenBox, show, save, cancel]);

        save.Click += async (_, _) =>
        {
            // Surrounding whitespace is trimmed before the empty check and before saving.
            var plainToken = tokenBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(plainToken))
            {
                MessageBox.Show(dialog, "Informe o token de ativacao One antes de salvar.", "Token obrigatorio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both buttons are disabled during the await, so the dialog cannot be cancelled or
            // saved twice mid-request.
            save.Enabled = false;
            cancel.Enabled = false;
            try
            {
                await DiagnosticsReader.SaveOneActivationTokenAsync(plainToken);
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (GestoresConnectionRequiredException ex)
            {
                save.Enabled = true;
                cancel.Enabled = true;
                MessageBox.Show(dialog, ex.Message, "Conexao Gestores necessaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (ShowGestoresConnectionDialog() == DialogResult.OK)
                {
                    tokenBox.Focus();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or HttpRequestException or TaskCanceledException or UriFormatException)
            {
                save.Enabled = true;
                cancel.Enabled = true;
                MessageBox.Show(dialog, $"Nao foi possivel salvar o token One.\r\n\r\n{ex.Message}", "Falha ao salvar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // The refresh runs only after the dialog has closed with OK, and is started without being
        // awaited.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _ = RefreshAfterOneTokenSaveAsync();
        }
    }

    /// <summary>
    /// Same flow as the One token dialog, but saves through SaveMixFiscalTokenAsync. It has no
    /// connection-required branch and a shorter list of caught failure types.
    /// </summary>
    private void ShowMixFiscalTokenDialog(TokenStatus token)
    {
        using var dialog = new Form
        {
            Text = "Configurar token MixFiscal",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(480, 224),
            BackColor = Color.FromArgb(248, 246, 241),
            Font = new Font("Segoe UI", 9)
        };
        var title = new Label
        {
            Text = "Token MixFiscal",
            Left = 18,
            Top = 16,
            Width = 420,
            Height = 24,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 61, 58)
        };
        var current = new Label
        {
            Text = $"Status atual: {token.Status} - {token.Message}",
            Left = 18,
            Top = 46,
            Width = 430,
            Height = 36,
            ForeColor = Color.FromArgb(95, 104, 100)
        };
        var tokenBox = new TextBox
        {
            Left = 18,
            Top = 104,
            Width = 430,
            Height = 24,
            UseSystemPasswordChar = true
        };
        var label = new Label { Text = "Cole o token recebido da MixFiscal", Left = 18, Top = 84, Width = 300, Height = 18, ForeColor = Color.FromArgb(54, 62, 60) };
        var show = new CheckBox { Text = "Mostrar token", Left = 18, Top = 136, Width = 160, Height = 24 };
        show.CheckedChanged += (_, _) => tokenBox.UseSystemPasswordChar = !show.Checked;

        var save = new Button { Text = "Salvar token", Left = 250, Top = 174, Width = 104, Height = 32, BackColor = Color.FromArgb(245, 157, 34), ForeColor = Color.FromArgb(30, 24, 14), FlatStyle = FlatStyle.Flat };
        var cancel = new Button { Text = "Cancelar", Left = 362, Top = 174, Width = 86, Height = 32, DialogResult = DialogResult.Cancel };
        save.FlatAppearance.BorderSize = 0;
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        dialog.Controls.AddRange([title, current, label, tokenBox, show, save, cancel]);

        save.Click += async (_, _) =>
        {
            var plainToken = tokenBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(plainToken))
            {
                MessageBox.Show(dialog, "Informe o token MixFiscal antes de salvar.", "Token obrigatorio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            save.Enabled = false;
            cancel.Enabled = false;
            try
            {
                await DiagnosticsReader.SaveMixFiscalTokenAsync(plainToken);
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                save.Enabled = true;
                cancel.Enabled = true;
                MessageBox.Show(dialog, $"Nao foi possivel salvar o token MixFiscal.\r\n\r\n{ex.Message}", "Falha ao salvar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _ = RefreshAfterMixFiscalTokenSaveAsync();
        }
    }

    /// <summary>
    /// Same sequence as RefreshAsync: loading text, then a fresh read passed to SetSnapshot.
    /// </summary>
    private async Task RefreshAfterOneTokenSaveAsync()
    {
        SetLoading();
        SetSnapshot(await DiagnosticsReader.ReadAsync());
    }

    private async Task RefreshAfterMixFiscalTokenSaveAsync()
    {
        SetLoading();
        SetSnapshot(await DiagnosticsReader.ReadAsync());
    }

    /// <summary>
    /// Shows the company summary as read-only scrollable text. The only path to an OK result is
    /// saving in the Gestores connection dialog, which then closes this one and starts a refresh.
    /// </summary>
    private void ShowCompanySummaryDetails(DiagnosticSnapshot snapshot)
    {
        using var dialog = new Form
        {
            Text = "Detalhe - Empresas",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(560, 360),
            BackColor = Color.FromArgb(248, 246, 241),
            Font = new Font("Segoe UI", 9)
        };
        var text = new TextBox
        {
            Left = 16,
            Top = 16,
            Width = 528,
            Height = 282,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(252, 250, 245),
            ScrollBars = ScrollBars.Vertical,
            Text = BuildCompanySummaryDetailText(snapshot)
        };
        var openGestoresConfig = new Button
        {
            Text = "Configurar Gestores",
            Left = 300,
            Top = 312,
            Width = 136,
            Height = 32,
            BackColor = Color.FromArgb(245, 157, 34),
            ForeColor = Color.FromArgb(30, 24, 14),
            FlatStyle = FlatStyle.Flat
        };
        openGestoresConfig.FlatAppearance.BorderSize = 0;
        var close = new Button { Text = "Fechar", Left = 448, Top = 312, Width = 96, Height = 32, DialogResult = DialogResult.Cancel };
        openGestoresConfig.Click += (_, _) =>
        {
            if (ShowGestoresConnectionDialog() == DialogResult.OK)
            {
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
        };
        dialog.Controls.AddRange([text, openGestoresConfig, close]);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _ = RefreshAfterGestoresConfigSaveAsync();
        }
    }

    /// <summary>
    /// Edits the local Gestores connection, prefilled from the current settings except the
    /// password, which is never shown. The dialog result is returned so callers can refresh or
    /// retry only after a real save.
    /// </summary>
    private DialogResult ShowGestoresConnectionDialog()
    {
        var current = DiagnosticsReader.GetGestoresConnectionSettings();
        using var dialog = new Form
        {
            Text = "Configurar Gestores",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(480, 312),
            BackColor = Color.FromArgb(248, 246, 241),
            Font = new Font("Segoe UI", 9)
        };

        var title = new Label
        {
            Text = "Conexao local do Gestores",
            Left = 18,
            Top = 16,
            Width = 360,
            Height = 24,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 61, 58)
        };
        // Field adds its own label and box to the dialog, which is why only title, show, save and
        // cancel are added later.
        var host = Field(dialog, "Host", current.Host, 18, 58, 230);
        var port = Field(dialog, "Porta", current.Port.ToString(), 270, 58, 80);
        var database = Field(dialog, "Banco", current.Database, 18, 112, 230);
        var username = Field(dialog, "Usuario", current.Username, 270, 112, 180);
        var password = Field(dialog, "Senha", string.Empty, 18, 166, 334);
        password.UseSystemPasswordChar = true;
        // The placeholder tells the user whether a password is already stored; leaving the box
        // empty then keeps it, as the settings built below show.
        password.PlaceholderText = current.HasPassword ? "Senha ja configurada; preencha para trocar" : "Informe a senha do Gestores";

        var show = new CheckBox { Text = "Mostrar senha", Left = 18, Top = 220, Width = 140, Height = 24 };
        show.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !show.Checked;

        var save = new Button { Text = "Salvar", Left = 270, Top = 260, Width = 86, Height = 32, BackColor = Color.FromArgb(245, 157, 34), ForeColor = Color.FromArgb(30, 24, 14), FlatStyle = FlatStyle.Flat };
        var cancel = new Button { Text = "Cancelar", Left = 364, Top = 260, Width = 86, Height = 32, DialogResult = DialogResult.Cancel };
        save.FlatAppearance.BorderSize = 0;
        save.Click += async (_, _) =>
        {
            // Port must parse as a positive integer: "abc", "0" and "-5" are rejected with a
            // warning and nothing is saved. No upper limit is checked here.
            if (!int.TryParse(port.Text.Trim(), out var parsedPort) || parsedPort <= 0)
            {
                MessageBox.Show(dialog, "Informe uma porta valida para o PostgreSQL do Gestores.", "Porta invalida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The last argument is true only when a password already exists and the box was left
            // empty, so saving other fields keeps the stored password. Host, database and user are
            // trimmed; the password is passed as typed.
            var settings = new GestoresConnectionSettings(
                host.Text.Trim(),
                parsedPort,
                database.Text.Trim(),
                username.Text.Trim(),
                password.Text,
                current.HasPassword,
                current.HasPassword && string.IsNullOrEmpty(password.Text));

            save.Enabled = false;
            cancel.Enabled = false;
            try
            {
                await DiagnosticsReader.SaveGestoresConnectionAsync(settings);
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                save.Enabled = true;
                cancel.Enabled = true;
                MessageBox.Show(dialog, $"Nao foi possivel salvar a conexao do Gestores.\r\n\r\n{ex.Message}", "Falha ao salvar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        dialog.Controls.AddRange([title, show, save, cancel]);
        // Blocks until the dialog closes; OK is only set after SaveGestoresConnectionAsync
        // succeeds.
        return dialog.ShowDialog(this);

        // Places a caption at top and its text box 20 px below, both at the same left and width,
        // and returns the box so its text can be read on save.
        TextBox Field(Control parent, string label, string value, int left, int top, int width)
        {
            parent.Controls.Add(new Label { Text = label, Left = left, Top = top, Width = width, Height = 18, ForeColor = Color.FromArgb(54, 62, 60) });
            var box = new TextBox { Left = left, Top = top + 20, Width = width, Height = 24, Text = value };
            parent.Controls.Add(box);
            return box;
        }
    }

    /// <summary>
    /// Same reload sequence as the other refresh methods, run after a connection save.
    /// </summary>
    private async Task RefreshAfterGestoresConfigSaveAsync()
    {
        SetLoading();
        SetSnapshot(await DiagnosticsReader.ReadAsync());
    }

    /// <summary>
    /// Lists each snapshot service with status, version and executable path. Uninstalled services
    /// show "Nao instalado" as in the grid, and TrimEnd drops the blank line left after the last
    /// entry.
    /// </summary>
    private static void ShowServiceSummaryDetails(DiagnosticSnapshot snapshot)
    {
        var detail = new System.Text.StringBuilder();
        detail.AppendLine($"Status: {snapshot.ServiceSummary.Status}");
        detail.AppendLine(snapshot.ServiceSummary.Message);
        detail.AppendLine();
        foreach (var service in snapshot.Services)
        {
            detail.AppendLine($"{service.DisplayName}: {(service.Installed ? service.Status : "Nao instalado")} - versao {service.Version}");
            detail.AppendLine(service.ExecutablePath);
            detail.AppendLine();
        }

        MessageBox.Show(
            detail.ToString().TrimEnd(),
            "Detalhe - Servicos",
            MessageBoxButtons.OK,
            snapshot.ServiceSummary.IsOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Joins the summary status, the read diagnostics and a list of divergent companies. The
    /// divergence section appears only when at least one company is active in one source but not
    /// the other.
    /// </summary>
    private static string BuildCompanySummaryDetailText(DiagnosticSnapshot snapshot)
    {
        var detail = new System.Text.StringBuilder();
        detail.AppendLine($"Status: {snapshot.CompanySummary.Status}");
        detail.AppendLine(snapshot.CompanySummary.Message);
        detail.AppendLine();
        detail.AppendLine(snapshot.CompanyRead.BuildDiagnosticText());

        var divergences = snapshot.Companies
            .Where(company => company.IsActiveInGestores != company.IsAuthorizedInOne)
            .ToArray();

        if (divergences.Length > 0)
        {
            detail.AppendLine();
            detail.AppendLine("Divergencias:");
            foreach (var company in divergences)
            {
                detail.AppendLine($"- {FormatCnpj(company.Cnpj)}: {BuildCompanyReason(snapshot, company)}");
            }
        }

        return detail.ToString().TrimEnd();
    }

    /// <summary>
    /// Text for one company's detail box: its fields, the reason from BuildCompanyReason, and the
    /// shared read diagnostics.
    /// </summary>
    private static string BuildCompanyDetailText(DiagnosticSnapshot snapshot, CompanyStatusInfo company)
    {
        var detail = new System.Text.StringBuilder();
        detail.AppendLine($"Filial: {company.BranchCode}");
        detail.AppendLine($"Empresa: {company.DisplayName}");
        detail.AppendLine($"CNPJ: {FormatCnpj(company.Cnpj)}");
        detail.AppendLine($"Gestores: {(company.IsActiveInGestores ? "Ativa" : "-")}");
        detail.AppendLine($"One: {(company.IsAuthorizedInOne ? "Autorizada" : "Nao autorizada")}");
        detail.AppendLine();
        detail.AppendLine("Motivo:");
        detail.AppendLine(BuildCompanyReason(snapshot, company));
        detail.AppendLine();
        detail.AppendLine(snapshot.CompanyRead.BuildDiagnosticText());
        return detail.ToString().TrimEnd();
    }

    /// <summary>
    /// Picks a reason from the two flags. The both-true and both-false cases are settled at once.
    /// For authorized-but-not-active companies, the checks run in order: a read error first, then a
    /// missing connection, then zero active companies read, then a plain not-found message. So a
    /// failed read is reported as such even when the counts are also zero.
    /// </summary>
    private static string BuildCompanyReason(DiagnosticSnapshot snapshot, CompanyStatusInfo company)
    {
        if (company.IsActiveInGestores && company.IsAuthorizedInOne)
        {
            return "Filial ativa no Gestores e autorizada no One.";
        }

        if (company.IsAuthorizedInOne && !company.IsActiveInGestores)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.CompanyRead.ErrorMessage))
            {
                return "O CNPJ esta autorizado no One, mas o monitor nao conseguiu ler as filiais ativas do Gestores local.";
            }

            if (!snapshot.CompanyRead.HasGestoresConnection)
            {
                return "O CNPJ esta autorizado no One, mas a conexao local com o Gestores esta incompleta.";
            }

            if (snapshot.CompanyRead.ActiveCompaniesRead == 0)
            {
                return "O CNPJ esta autorizado no One, mas a consulta em cad_filiais nao retornou nenhuma filial ativa.";
            }

            return "O CNPJ esta autorizado no One, mas nao apareceu na consulta de filiais ativas do Gestores: cad_filiais com sit diferente de I.";
        }

        if (company.IsActiveInGestores && !company.IsAuthorizedInOne)
        {
            return "A filial esta ativa no Gestores, mas este CNPJ nao esta na lista autorizada pelo One para esta ativacao.";
        }

        return "A empresa nao esta ativa no Gestores nem autorizada no One.";
    }

    /// <summary>
    /// Common look and behaviour for all four grids: read-only, no add/delete/resize of rows, no
    /// row headers, full-row selection and fill-width columns.
    /// </summary>
    private static void ConfigureGrid(DataGridView grid)
    {
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.ReadOnly = true;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.BackgroundColor = Color.FromArgb(252, 250, 245);
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Color.FromArgb(234, 226, 214);
        // Without turning off visual styles for headers, WinForms ignores the custom header
        // colours set below.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeight = 30;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(239, 234, 224);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(22, 61, 58);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        grid.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f);
        grid.DefaultCellStyle.BackColor = Color.FromArgb(252, 250, 245);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 244, 234);
        grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(22, 61, 58);
        grid.RowTemplate.Height = 28;
    }

    /// <summary>
    /// Tints rows by looking for words in the status cell text. Warning words are checked first, so
    /// "Nao autorizada" gets the warning tint even though it also contains "autorizada". Rows
    /// matching neither list keep their current colour, and a null cell counts as empty text.
    /// </summary>
    private static void PaintStatusRows(DataGridView grid, int statusColumn)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            var value = row.Cells[statusColumn].Value?.ToString() ?? string.Empty;
            if (value.Contains("Nao", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("Parado", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("Stopped", StringComparison.OrdinalIgnoreCase))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 244, 238);
            }
            else if (value.Contains("Ativa", StringComparison.OrdinalIgnoreCase) ||
                     value.Contains("Autorizada", StringComparison.OrdinalIgnoreCase) ||
                     value.Contains("Running", StringComparison.OrdinalIgnoreCase))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(245, 251, 247);
            }
        }
    }

    /// <summary>
    /// Colours company rows from their Tag flags rather than cell text: warning tint when the
    /// Gestores and One flags differ, green tint when they match. Rows without a CompanyStatusInfo
    /// Tag are skipped.
    /// </summary>
    private static void PaintCompanyRows(DataGridView grid)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.Tag is not CompanyStatusInfo company) continue;
            if (company.IsActiveInGestores != company.IsAuthorizedInOne)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 244, 238);
            }
            else
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(245, 251, 247);
            }
        }
    }

    /// <summary>
    /// Formats a 14-digit value as a masked CNPJ after stripping non-digits. For example,
    /// "12345678000190" becomes "12.345.678/0001-90". Any other digit count returns the input
    /// unchanged, not the stripped digits.
    /// </summary>
    private static string FormatCnpj(string cnpj)
    {
        var digits = OnlyDigits(cnpj);
        return digits.Length == 14
            ? $"{digits[..2]}.{digits.Substring(2, 3)}.{digits.Substring(5, 3)}/{digits.Substring(8, 4)}-{digits.Substring(12, 2)}"
            : cnpj;
    }

    /// <summary>
    /// Keeps only characters for which char.IsDigit is true; that test also accepts Unicode decimal
    /// digits beyond 0-9.
    /// </summary>
    private static string OnlyDigits(string value)
        => new(value.Where(char.IsDigit).ToArray());
}
