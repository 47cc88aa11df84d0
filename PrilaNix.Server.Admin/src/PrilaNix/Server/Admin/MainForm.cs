/*
 * A Windows Forms admin window with two tabs. The first tab checks a backup server's health and
 * lists its machines. The second tab edits a JSON settings file on disk. Each refresh builds a new
 * HttpClient from the URL and key text boxes, binds the returned machine summaries to the grid,
 * and reports the result through the status label and the operational log. On the second tab, Load
 * reads the file into the editor, Save writes it back only after the text parses as JSON, and
 * Browse loads the chosen file straight away. Every action catches its own exceptions, logs them
 * and shows them in a message box.
 */
using PrilaNix.Contracts;

namespace PrilaNix.Server.Admin;

public partial class MainForm : Form
{
    private readonly TextBox _serverUrl = new() { Text = "http://localhost:5088/", Dock = DockStyle.Fill };
    private readonly TextBox _adminKey = new() { Text = "CHANGE-THIS-ADMIN-KEY", UseSystemPasswordChar = true, Dock = DockStyle.Fill };
    private readonly Label _status = new() { Text = "Sin verificar", AutoSize = true, Padding = new Padding(8) };
    private readonly DataGridView _machines = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false, AllowUserToAddRows = false };
    private readonly TextBox _configPath = new() { Dock = DockStyle.Fill };
    private readonly RichTextBox _configEditor = new() { Dock = DockStyle.Fill, Font = new Font("Consolas", 10) };
    private readonly PrilaNix.Core.OperationalLog _log = new("ServerAdmin");

    public MainForm()
    {
        // This has to run first, because it creates the components container and sets default
        // properties that the following lines overwrite, such as the title.
        InitializeComponent();
        Text = "FENRATRA Backup Server - Administración";
        MinimumSize = new Size(900, 600);
        BuildInterface();
        // This points at appsettings.json beside the executable, but nothing is read until Load or
        // Browse is used.
        _configPath.Text = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
    }

    private void BuildInterface()
    {
        // AutoGenerateColumns is off, so only these five columns appear, each bound by its
        // DataPropertyName.
        _machines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Serie", DataPropertyName = nameof(MachineSummary.SerialNumber), Width = 140 });
        _machines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Equipo", DataPropertyName = nameof(MachineSummary.MachineName), Width = 180 });
        _machines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Último contacto", DataPropertyName = nameof(MachineSummary.LastSeenUtc), Width = 165 });
        // "Status" is a literal rather than nameof, so renaming the bound property will not update
        // this binding.
        _machines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estado", DataPropertyName = "Status", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _machines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Configuración activa", DataPropertyName = nameof(MachineSummary.ActiveConfigurationId), Width = 245 });

        // The labels get fixed 80 px columns, and the remaining width is split 60/40 between the
        // URL box and the key box; row 1 holds the action strip spanning columns 1 to 3.
        var connectionPanel = new TableLayoutPanel { Dock = DockStyle.Top, Height = 96, ColumnCount = 4, Padding = new Padding(8) };
        connectionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        connectionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        connectionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        connectionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        connectionPanel.Controls.Add(new Label { Text = "Servidor", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        connectionPanel.Controls.Add(_serverUrl, 1, 0);
        connectionPanel.Controls.Add(new Label { Text = "Clave", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 0);
        connectionPanel.Controls.Add(_adminKey, 3, 0);
        var refresh = new Button { Text = "Actualizar", AutoSize = true };
        // RefreshAsync catches its own exceptions, so awaiting it inside this async void handler
        // cannot crash the message loop.
        refresh.Click += async (_, _) => await RefreshAsync();
        var openLogs = new Button { Text = "Abrir logs", AutoSize = true };
        openLogs.Click += (_, _) => OpenDirectory(_log.DirectoryPath);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        actions.Controls.Add(refresh);
        actions.Controls.Add(openLogs);
        actions.Controls.Add(_status);
        connectionPanel.Controls.Add(actions, 1, 1);
        connectionPanel.SetColumnSpan(actions, 3);

        var machinesPage = new TabPage("Estado");
        machinesPage.Controls.Add(_machines);
        // The Top-docked panel is added after the Fill grid, so it docks first and the grid fills
        // only the space below it; reversing the order would put the grid under the panel.
        machinesPage.Controls.Add(connectionPanel);

        // The columns are a 90 px label, the path box taking all remaining width, and a 200 px
        // column for the browse button.
        var configPanel = new TableLayoutPanel { Dock = DockStyle.Top, Height = 76, ColumnCount = 3, Padding = new Padding(8) };
        configPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        configPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        configPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        configPanel.Controls.Add(new Label { Text = "appsettings", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        configPanel.Controls.Add(_configPath, 1, 0);
        var browse = new Button { Text = "Examinar", AutoSize = true };
        browse.Click += (_, _) => BrowseConfig();
        configPanel.Controls.Add(browse, 2, 0);
        var configActions = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var load = new Button { Text = "Cargar", AutoSize = true };
        load.Click += (_, _) => LoadConfig();
        var save = new Button { Text = "Guardar", AutoSize = true };
        save.Click += (_, _) => SaveConfig();
        configActions.Controls.Add(load);
        configActions.Controls.Add(save);
        configPanel.Controls.Add(configActions, 1, 1);
        configPanel.SetColumnSpan(configActions, 2);

        var configPage = new TabPage("Configuración");
        configPage.Controls.Add(_configEditor);
        configPage.Controls.Add(configPanel);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(machinesPage);
        tabs.TabPages.Add(configPage);
        Controls.Add(tabs);
    }

    private async Task RefreshAsync()
    {
        try
        {
            SetBusy(true, "Consultando...");
            using var http = new HttpClient { BaseAddress = new Uri(_serverUrl.Text.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
            var client = new PrilaNix.Core.PrilaNixApiClient(http, _adminKey.Text, true);
            // Health is checked first; if it throws, the machine list is not requested and the
            // grid keeps its previous rows.
            await client.HealthAsync();
            // The result is copied into a List before it is assigned as the grid's DataSource.
            _machines.DataSource = (await client.GetMachinesAsync()).ToList();
            _status.Text = $"Conectado · {DateTime.Now:T}";
            _status.ForeColor = Color.DarkGreen;
            _log.Information("Server diagnostics completed successfully.");
        }
        catch (Exception ex)
        {
            _status.Text = "Sin conexión";
            _status.ForeColor = Color.Firebrick;
            _log.Error("Server diagnostics failed.", ex);
            MessageBox.Show(this, ex.Message, "Diagnóstico", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The current label text is passed back so the success or failure message set above
            // stays; in effect this only clears the wait cursor.
            SetBusy(false, _status.Text);
        }
    }

    private void LoadConfig()
    {
        try
        {
            // This replaces the whole editor content. An empty or missing path throws and is
            // reported below.
            _configEditor.Text = File.ReadAllText(_configPath.Text);
            _log.Information("Loaded server configuration from " + _configPath.Text + ".");
        }
        catch (Exception ex)
        {
            _log.Error("Could not load server configuration.", ex);
            MessageBox.Show(this, ex.Message, "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SaveConfig()
    {
        try
        {
            // The parse is only a check and its result is disposed at once; malformed JSON throws
            // before the write, so the file on disk keeps its previous content.
            using var _ = System.Text.Json.JsonDocument.Parse(_configEditor.Text);
            File.WriteAllText(_configPath.Text, _configEditor.Text);
            _log.Information("Saved server configuration to " + _configPath.Text + ".");
            MessageBox.Show(this, "Configuración guardada. Reinicie el servicio para aplicarla.", "Configuración");
        }
        catch (Exception ex)
        {
            _log.Error("Could not save server configuration.", ex);
            MessageBox.Show(this, ex.Message, "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BrowseConfig()
    {
        // The dialog is pre-filled with the current path so it opens on that file.
        using var dialog = new OpenFileDialog { Filter = "JSON (*.json)|*.json", FileName = _configPath.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _configPath.Text = dialog.FileName;
            // Loading right after the pick replaces any unsaved text in the editor.
            LoadConfig();
        }
    }

    private void SetBusy(bool busy, string text)
    {
        UseWaitCursor = busy;
        _status.Text = text;
    }

    private static void OpenDirectory(string path)
    {
        // This creates the log folder if it is absent, so Explorer is never asked to open a
        // missing path; if the folder exists, it does nothing.
        Directory.CreateDirectory(path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
    }
}
