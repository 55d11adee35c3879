/*
 * Lists the shell context-menu entries found by a registry scan, lets the user filter and inspect
 * them, and carries out toggles, snapshot restores and the Windows 11 compact-menu switch through
 * injected services. Each scan replaces _items as a whole. ApplyFilters then turns _items into
 * GridItem rows bound to the grid, and selecting a row fills the detail panel through
 * ShowSelectedItem. Every change to the registry is confirmed in a dialog, runs under the form's
 * lifetime token and is followed by a rescan, so the grid always shows what is stored. SetBusy
 * locks the buttons that start new work while a scan or restore is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ContextMenuManager.Models;
using ContextMenuManager.Services;
using Microsoft.Win32;

namespace ContextMenuManager.UI;

/// <summary>
/// All controls are readonly fields created when the form is built. BuildInterface only configures
/// and places these instances, and event handlers and helpers reach them directly without searching
/// the control tree.
/// </summary>
public sealed class MainForm : Form
{
    private readonly RegistryMenuScanner _scanner;
    private readonly RegistryMutationService _mutationService;
    private readonly Windows11ContextMenuService _windows11ContextMenuService;
    private readonly AppPaths _appPaths;
    /// <summary>
    /// Replaced by every RefreshItemsAsync call. It is linked to _lifetimeCancellation, so closing
    /// the form also cancels a scan that is still running.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Shared by scans, toggles, restores and the Windows 11 switch. It is cancelled and disposed
    /// only in OnFormClosed.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Holds the latest full scan result and is never changed by filtering. It starts empty, so
    /// ApplyFilters before the first scan shows the "nothing found" empty-state text.
    /// </summary>
    private IReadOnlyList<ContextMenuItem> _items = [];

    private readonly TextBox _searchBox = new();
    private readonly ComboBox _kindFilter = new();
    private readonly ComboBox _objectTypeFilter = new();
    private readonly ComboBox _scopeFilter = new();
    private readonly ComboBox _stateFilter = new();
    private readonly Button _refreshButton = new();
    private readonly Button _clearFiltersButton = new();
    private readonly Button _toggleButton = new();
    private readonly Button _copyPathButton = new();
    private readonly Button _openBackupButton = new();
    private readonly Button _restoreBackupButton = new();
    private readonly CheckBox _windows11CompactMenuCheck = new();
    private readonly Label _windows11CompactMenuStatus = new();
    private readonly PictureBox _logoBox = new();
    private readonly BufferedDataGridView _grid = new();
    private readonly Label _summaryLabel = new();
    private readonly ToolStripStatusLabel _statusLabel = new();

    private readonly Label _detailTitle = new();
    private readonly Label _detailStatus = new();
    private readonly Label _detailScope = new();
    private readonly Label _detailKind = new();
    private readonly Label _detailLocation = new();
    private readonly TextBox _detailCommand = new();
    private readonly TextBox _detailRegistryPath = new();
    private readonly TextBox _detailTechnical = new();
    private readonly Label _detailDiagnostic = new();
    private readonly Label _detailActionHint = new();
    private readonly ProgressBar _progress = new();
    private readonly Label _emptyStateLabel = new();
    private readonly ToolTip _toolTip = new();

    /// <summary>
    /// The interface is built before WireEvents runs. ConfigureFilter sets each SelectedIndex to 0
    /// before any handler is attached, so no ApplyFilters runs during construction.
    /// RefreshWindows11ContextMenuStatus may set Checked here without starting a toggle, because
    /// the toggle is wired to Click and not to CheckedChanged.
    /// </summary>
    public MainForm(
        RegistryMenuScanner scanner,
        RegistryMutationService mutationService,
        Windows11ContextMenuService windows11ContextMenuService,
        AppPaths appPaths)
    {
        _scanner = scanner;
        _mutationService = mutationService;
        _windows11ContextMenuService = windows11ContextMenuService;
        _appPaths = appPaths;

        Text = "右键管家";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(980, 640);
        Size = new Size(1240, 800);
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Color.FromArgb(247, 248, 250);
        // Scales layout by DPI, so the pixel sizes used below are design-time values that grow on
        // high-DPI screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        // Uses the icon stored in the running executable as the window icon.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        _toolTip.AutoPopDelay = 7000;
        _toolTip.InitialDelay = 350;
        _toolTip.ReshowDelay = 100;
        _toolTip.ShowAlways = true;

        BuildInterface();
        WireEvents();
        RefreshWindows11ContextMenuStatus();
    }

    /// <summary>
    /// The first scan starts only after the window is visible, so the progress bar and status text
    /// can be seen. RefreshItemsAsync catches its own exceptions, so none escape this async void
    /// override.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await RefreshItemsAsync();
    }

    /// <summary>
    /// Both sources are cancelled before either is disposed. Cancelling the lifetime source also
    /// reaches any linked scan token. The logo is disposed here because LoadLogo returns a new
    /// Bitmap that the form owns.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _scanCancellation?.Cancel();
        _lifetimeCancellation.Cancel();
        _scanCancellation?.Dispose();
        _lifetimeCancellation.Dispose();
        _logoBox.Image?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Builds three areas: a white header with logo, summary, search box and refresh button; a
    /// split container holding the list and the details; and a status strip. The BringToFront calls
    /// set the z-order that WinForms docking uses to decide which docked control claims space
    /// first.
    /// </summary>
    private void BuildInterface()
    {
        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 82,
            BackColor = Color.White,
            Padding = new Padding(20, 12, 20, 10)
        };
        Controls.Add(header);

        _logoBox.Image = LoadLogo();
        _logoBox.Size = new Size(48, 48);
        _logoBox.Location = new Point(20, 17);
        _logoBox.SizeMode = PictureBoxSizeMode.Zoom;
        _logoBox.BackColor = Color.Transparent;
        header.Controls.Add(_logoBox);

        Label title = new()
        {
            AutoSize = true,
            Text = "右键管家",
            Font = new Font(Font.FontFamily, 17F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 35, 45),
            Location = new Point(78, 14)
        };
        header.Controls.Add(title);

        _summaryLabel.AutoSize = true;
        _summaryLabel.Text = "准备扫描 Windows 右键菜单";
        _summaryLabel.ForeColor = Color.FromArgb(95, 101, 115);
        _summaryLabel.Location = new Point(80, 50);
        header.Controls.Add(_summaryLabel);

        _searchBox.Width = 350;
        _searchBox.Height = 31;
        _searchBox.Font = new Font(Font.FontFamily, 9.5F);
        _searchBox.AccessibleName = "搜索右键菜单";
        Native.ShellNativeMethods.SetCueBanner(_searchBox, "搜索名称、命令、组件或 CLSID");
        _searchBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The search box is anchored to the right edge and placed 470 pixels in from it, which
        // puts it left of the refresh button at width minus 104.
        _searchBox.Location = new Point(header.ClientSize.Width - 470, 25);
        header.Controls.Add(_searchBox);

        _refreshButton.Text = "刷新";
        _refreshButton.Size = new Size(84, 31);
        _refreshButton.FlatStyle = FlatStyle.Flat;
        _refreshButton.FlatAppearance.BorderColor = Color.FromArgb(190, 198, 210);
        _refreshButton.BackColor = Color.White;
        _refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _refreshButton.Location = new Point(header.ClientSize.Width - 104, 24);
        header.Controls.Add(_refreshButton);

        header.Resize += (_, _) =>
        {
            // Math.Max stops the search box from sliding over the logo and title when the header
            // is narrow. For example, a header width of 800 gives 330, which is raised to 360.
            _searchBox.Location = new Point(Math.Max(360, header.ClientSize.Width - 470), 25);
            _refreshButton.Location = new Point(header.ClientSize.Width - 104, 24);
        };

        _toolTip.SetToolTip(_searchBox, "搜索名称、命令、组件路径、CLSID 或注册表路径（Ctrl+F）");
        _toolTip.SetToolTip(_refreshButton, "重新扫描右键菜单（F5）");

        SplitContainer content = new()
        {
            Dock = DockStyle.Fill,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel2,
            BackColor = Color.FromArgb(226, 229, 235)
        };
        Controls.Add(content);
        content.BringToFront();

        // Deferred with BeginInvoke until the container has a real client width. The list keeps at
        // least 500 pixels and the details get about 360. For example, a width of 1200 gives a
        // splitter distance of 840. Widths of 760 or less keep the default. Because Panel2 is
        // fixed, later resizes leave the detail width alone.
        content.HandleCreated += (_, _) => BeginInvoke(() =>
        {
            if (!content.IsDisposed && content.ClientSize.Width > 760)
            {
                content.SplitterDistance = Math.Max(500, content.ClientSize.Width - 360);
            }
        });

        BuildListPanel(content.Panel1);
        BuildDetailPanel(content.Panel2);

        StatusStrip status = new()
        {
            SizingGrip = false,
            BackColor = Color.White
        };
        _statusLabel.Text = "就绪";
        _statusLabel.Spring = true;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _progress.Width = 130;
        // The marquee only animates. SetBusy shows or hides it, and no progress value is ever set.
        _progress.Style = ProgressBarStyle.Marquee;
        _progress.MarqueeAnimationSpeed = 25;
        _progress.Visible = false;
        status.Items.Add(_statusLabel);
        status.Items.Add(new ToolStripControlHost(_progress));
        Controls.Add(status);
        status.BringToFront();
    }

    private void BuildListPanel(Control parent)
    {
        Panel panel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(16, 14, 12, 12)
        };
        parent.Controls.Add(panel);

        FlowLayoutPanel filters = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(0, 0, 0, 6),
            BackColor = Color.White
        };
        panel.Controls.Add(filters);

        // The order of these strings is the contract for MatchesKind, MatchesScope and
        // MatchesState, which switch on SelectedIndex. Inserting or reordering an entry changes
        // which items pass. The object-type filter is matched by its text instead, so its strings
        // must match what ContextMenuFilter.MatchesObjectType expects.
        ConfigureFilter(_kindFilter, 135, "全部类型", "静态菜单", "级联菜单", "经典扩展", "其他");
        ConfigureFilter(_objectTypeFilter, 155, "全部对象", "所有文件", "全部文件系统对象", "文件夹", "文件夹空白处", "桌面空白处", "文件夹对象", "驱动器");
        ConfigureFilter(_scopeFilter, 125, "全部范围", "当前用户", "所有用户");
        ConfigureFilter(_stateFilter, 145, "全部状态", "已启用", "本工具停用", "外部停用", "需关注", "只读");
        _clearFiltersButton.Text = "清除筛选";
        _clearFiltersButton.AutoSize = true;
        _clearFiltersButton.MinimumSize = new Size(88, 29);
        _clearFiltersButton.Margin = new Padding(0, 0, 0, 6);
        _clearFiltersButton.FlatStyle = FlatStyle.Flat;
        _clearFiltersButton.FlatAppearance.BorderColor = Color.FromArgb(205, 211, 220);
        _clearFiltersButton.BackColor = Color.White;
        _clearFiltersButton.ForeColor = Color.FromArgb(70, 79, 94);
        // Starts disabled. ApplyFilters and SetBusy recompute it from HasActiveFilters.
        _clearFiltersButton.Enabled = false;
        filters.Controls.Add(_kindFilter);
        filters.Controls.Add(_objectTypeFilter);
        filters.Controls.Add(_scopeFilter);
        filters.Controls.Add(_stateFilter);
        filters.Controls.Add(_clearFiltersButton);

        _grid.Dock = DockStyle.Fill;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        // Only the five columns below are shown, each bound by DataPropertyName to a GridItem
        // property. The wrapped Item property never becomes a column.
        _grid.AutoGenerateColumns = false;
        _grid.MultiSelect = false;
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Rows keep the fixed 36-pixel template height and are not measured against their content.
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        _grid.RowTemplate.Height = 36;
        _grid.ColumnHeadersHeight = 38;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 248, 250);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(60, 65, 75);
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(247, 248, 250);
        _grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(252, 253, 255);
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(211, 229, 250);
        _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(24, 38, 58);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, 9F, FontStyle.Bold);

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "显示文字 / 扩展",
            DataPropertyName = nameof(GridItem.Name),
            MinimumWidth = 180,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 175
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "类型", DataPropertyName = nameof(GridItem.Kind), Width = 100 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "作用对象", DataPropertyName = nameof(GridItem.ObjectType), Width = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "范围", DataPropertyName = nameof(GridItem.Scope), Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "状态", DataPropertyName = nameof(GridItem.State), Width = 130 });

        panel.Controls.Add(_grid);
        _grid.BringToFront();

        _emptyStateLabel.Dock = DockStyle.Fill;
        _emptyStateLabel.BackColor = Color.White;
        _emptyStateLabel.ForeColor = Color.FromArgb(95, 101, 115);
        _emptyStateLabel.TextAlign = ContentAlignment.MiddleCenter;
        _emptyStateLabel.Font = new Font(Font.FontFamily, 10F);
        _emptyStateLabel.Padding = new Padding(24);
        _emptyStateLabel.Visible = false;
        // Added after the grid and brought to front, so when it is visible it covers the grid in
        // the same fill area. The filter bar stays docked above both.
        panel.Controls.Add(_emptyStateLabel);
        _emptyStateLabel.BringToFront();
    }

    /// <summary>
    /// The detail side is a top-down flow of fixed-width pieces: quick actions, the action hint,
    /// backup buttons, the Windows 11 panel, the detail rows and the read-only text boxes. The
    /// 340-pixel widths are only starting values. ResizeDetailChildren replaces them to fit the
    /// panel.
    /// </summary>
    private void BuildDetailPanel(Control parent)
    {
        Panel panel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            AutoScroll = true,
            Padding = new Padding(22, 18, 22, 18)
        };
        parent.Controls.Add(panel);

        FlowLayoutPanel flow = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = Padding.Empty
        };
        panel.Controls.Add(flow);

        AddSectionCaption(flow, "快速操作");

        // RightToLeft flow places the first added control, the toggle button, at the right edge,
        // with the copy button to its left. backupActions uses the same layout for restore and
        // open.
        FlowLayoutPanel actions = new()
        {
            AutoSize = false,
            Width = 340,
            Height = 38,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 6)
        };
        // The text, colours and Enabled state are all rewritten by ShowSelectedItem and
        // ClearDetails. These values only apply until the first selection.
        _toggleButton.Text = "停用";
        _toggleButton.AutoSize = true;
        _toggleButton.MinimumSize = new Size(92, 34);
        _toggleButton.BackColor = Color.FromArgb(0, 103, 192);
        _toggleButton.ForeColor = Color.White;
        _toggleButton.FlatStyle = FlatStyle.Flat;
        _toggleButton.FlatAppearance.BorderSize = 0;
        _toggleButton.Enabled = false;
        _copyPathButton.Text = "复制路径";
        _copyPathButton.AutoSize = true;
        _copyPathButton.MinimumSize = new Size(92, 34);
        _copyPathButton.Enabled = false;
        actions.Controls.Add(_toggleButton);
        actions.Controls.Add(_copyPathButton);
        flow.Controls.Add(actions);

        // Shown only while the toggle button is disabled, to say why the selected item cannot be
        // switched.
        _detailActionHint.AutoSize = false;
        _detailActionHint.Width = 340;
        _detailActionHint.Height = 38;
        _detailActionHint.ForeColor = Color.FromArgb(105, 75, 10);
        _detailActionHint.TextAlign = ContentAlignment.TopRight;
        _detailActionHint.Margin = new Padding(0, 0, 0, 8);
        _detailActionHint.Visible = false;
        flow.Controls.Add(_detailActionHint);

        FlowLayoutPanel backupActions = new()
        {
            AutoSize = false,
            Width = 340,
            Height = 38,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 10)
        };
        _restoreBackupButton.Text = "恢复最近操作";
        _restoreBackupButton.AutoSize = true;
        _restoreBackupButton.MinimumSize = new Size(110, 34);
        _openBackupButton.Text = "打开备份目录";
        _openBackupButton.AutoSize = true;
        _openBackupButton.MinimumSize = new Size(110, 34);
        backupActions.Controls.Add(_restoreBackupButton);
        backupActions.Controls.Add(_openBackupButton);
        flow.Controls.Add(backupActions);

        Panel windows11Panel = new()
        {
            Width = 340,
            Height = 108,
            BackColor = Color.FromArgb(242, 247, 255),
            Margin = new Padding(0, 0, 0, 14),
            Padding = new Padding(12, 10, 12, 8)
        };
        _windows11CompactMenuCheck.Text = "启用 Windows 11 折叠式右键菜单";
        _windows11CompactMenuCheck.AutoSize = true;
        _windows11CompactMenuCheck.Font = new Font(Font, FontStyle.Bold);
        _windows11CompactMenuCheck.Location = new Point(12, 10);
        windows11Panel.Controls.Add(_windows11CompactMenuCheck);
        _windows11CompactMenuStatus.AutoSize = false;
        _windows11CompactMenuStatus.Width = 312;
        _windows11CompactMenuStatus.Height = 56;
        _windows11CompactMenuStatus.Location = new Point(12, 39);
        _windows11CompactMenuStatus.ForeColor = Color.FromArgb(70, 79, 94);
        windows11Panel.Controls.Add(_windows11CompactMenuStatus);
        flow.Controls.Add(windows11Panel);

        AddSectionCaption(flow, "项目详情");
        _detailTitle.Text = "选择一个项目";
        _detailTitle.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
        _detailTitle.ForeColor = Color.FromArgb(30, 35, 45);
        _detailTitle.AutoSize = false;
        _detailTitle.Height = 34;
        flow.Controls.Add(_detailTitle);

        ConfigureDetailValue(_detailStatus);
        ConfigureDetailValue(_detailKind);
        ConfigureDetailValue(_detailScope);
        ConfigureDetailValue(_detailLocation);
        flow.Controls.Add(CreateDetailRow("状态", _detailStatus));
        flow.Controls.Add(CreateDetailRow("注册机制", _detailKind));
        flow.Controls.Add(CreateDetailRow("影响范围", _detailScope));
        flow.Controls.Add(CreateDetailRow("呈现位置", _detailLocation));

        _detailDiagnostic.AutoSize = false;
        _detailDiagnostic.Height = 54;
        _detailDiagnostic.Padding = new Padding(10);
        _detailDiagnostic.BackColor = Color.FromArgb(255, 248, 225);
        _detailDiagnostic.ForeColor = Color.FromArgb(105, 75, 10);
        _detailDiagnostic.Visible = false;
        flow.Controls.Add(_detailDiagnostic);

        AddTextSection(flow, "命令或组件路径", _detailCommand, 66);
        AddTextSection(flow, "注册表位置", _detailRegistryPath, 66);
        AddTextSection(flow, "技术信息", _detailTechnical, 104);

        // Sizing runs both on resize and once the flow's handle exists, so the children fit the
        // panel before the user resizes anything.
        panel.Resize += (_, _) => ResizeDetailChildren(panel, flow, actions, backupActions, windows11Panel);
        flow.HandleCreated += (_, _) => ResizeDetailChildren(panel, flow, actions, backupActions, windows11Panel);

        _toolTip.SetToolTip(_toggleButton, "停用或启用当前选中的静态菜单");
        _toolTip.SetToolTip(_copyPathButton, "复制当前项目的完整注册表路径");
        _toolTip.SetToolTip(_restoreBackupButton, "恢复最近一次启停操作前的状态");
        _toolTip.SetToolTip(_openBackupButton, "打开本地快照备份目录");
    }

    /// <summary>
    /// Every filter control feeds the same ApplyFilters, so any change rebuilds the whole row list
    /// from _items. The checkbox handler reads the live status from the service instead of Checked,
    /// because Click fires after the checkbox has already flipped its own Checked state.
    /// </summary>
    private void WireEvents()
    {
        _searchBox.TextChanged += (_, _) => ApplyFilters();
        _kindFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        _objectTypeFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        _scopeFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        _stateFilter.SelectedIndexChanged += (_, _) => ApplyFilters();
        _clearFiltersButton.Click += (_, _) => ClearFilters();
        _refreshButton.Click += async (_, _) => await RefreshItemsAsync();
        _grid.SelectionChanged += (_, _) => ShowSelectedItem();
        _grid.CellDoubleClick += (_, _) => ShowSelectedItem();
        _toggleButton.Click += async (_, _) => await ToggleSelectedItemAsync();
        _copyPathButton.Click += (_, _) => CopySelectedRegistryPath();
        _restoreBackupButton.Click += async (_, _) => await RestoreLatestBackupAsync();
        _windows11CompactMenuCheck.Click += async (_, _) => await ToggleWindows11ContextMenuAsync();
        _openBackupButton.Click += (_, _) => OpenBackupDirectory();
        KeyDown += MainFormKeyDown;
    }

    /// <summary>
    /// Cancels and disposes any earlier scan source before creating a new linked one, so only the
    /// newest scan can finish and update the grid. The status text set in try or catch is handed
    /// back through SetBusy in finally and stays on screen; a scan that a newer one replaced leaves
    /// the status and busy state to that newer scan. An OperationCanceledException that did not
    /// come from this scan's token falls through to the general error dialog.
    /// </summary>
    private async Task RefreshItemsAsync()
    {
        _scanCancellation?.Cancel();
        _scanCancellation?.Dispose();
        CancellationTokenSource scanCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token);
        _scanCancellation = scanCancellation;
        CancellationToken cancellationToken = scanCancellation.Token;

        SetBusy(true, "正在扫描静态菜单和经典扩展…");
        try
        {
            // A scan that is replaced or cancelled while awaiting never reaches ApplyFilters, so
            // _items keeps the previous result.
            _items = await _scanner.ScanAsync(cancellationToken);
            ApplyFilters();
            // These three states are the same "needs attention" group used for sorting in
            // ApplyFilters and by the state filter at index 4.
            int warnings = _items.Count(item => item.State is MenuState.MissingTarget or MenuState.Unreadable or MenuState.Conflict);
            _summaryLabel.Text = $"发现 {_items.Count} 项；{warnings} 项需要关注";
            // Overwrites the row count that ApplyFilters has just written.
            _statusLabel.Text = $"扫描完成 · {_items.Count} 项";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (_scanCancellation == scanCancellation)
            {
                _statusLabel.Text = "扫描已取消";
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "扫描失败";
            MessageBox.Show(
                "无法完成扫描。没有修改注册表。\n\n" + ex.Message,
                "扫描失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            if (_scanCancellation == scanCancellation)
            {
                SetBusy(false, _statusLabel.Text ?? "就绪");
            }
        }
    }

    /// <summary>
    /// The search text is trimmed, and an item must pass all five predicates. Attention states sort
    /// first, then names in case-insensitive culture order. For example, "b" (Enabled), "A"
    /// (Conflict) and "a2" (Enabled) are shown as A, a2, b. Assigning a new list as DataSource
    /// resets the grid. Selecting row 0 afterwards makes SelectionChanged fill the details for the
    /// top item.
    /// </summary>
    private void ApplyFilters()
    {
        string search = _searchBox.Text.Trim();
        List<GridItem> rows = [.. _items
            .Where(item => MatchesSearch(item, search) && MatchesKind(item) && MatchesObjectType(item) && MatchesScope(item) && MatchesState(item))
            .OrderBy(item => item.State is MenuState.MissingTarget or MenuState.Unreadable or MenuState.Conflict ? 0 : 1)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => new GridItem(item))];

        _grid.DataSource = rows;
        _emptyStateLabel.Visible = rows.Count == 0;
        // Tells "the scan found nothing" apart from "the filters hid everything", so the user
        // knows whether to refresh or clear filters.
        _emptyStateLabel.Text = _items.Count == 0
            ? "未发现可识别的右键菜单项目\n\n请点击“刷新”重新扫描。"
            : "没有符合当前搜索和筛选条件的项目\n\n请尝试清除筛选或修改搜索关键词。";
        _clearFiltersButton.Enabled = HasActiveFilters();
        // Shows, for example, "筛选结果 3 / 120 项" when 3 of 120 items pass.
        _statusLabel.Text = rows.Count == _items.Count
            ? $"显示全部 {_items.Count} 项"
            : $"筛选结果 {rows.Count} / {_items.Count} 项";

        // With no rows there is no selection left to raise SelectionChanged, so the detail panel
        // is cleared here directly.
        if (rows.Count == 0)
        {
            ClearDetails("没有符合当前搜索和筛选条件的项目");
            return;
        }

        if (_grid.Rows.Count > 0)
        {
            _grid.Rows[0].Selected = true;
        }
    }

    /// <summary>
    /// Fills every detail field from the current row's item, or resets the panel when no row is
    /// current. It also sets the toggle button from item.CanToggleNow, because
    /// ToggleSelectedItemAsync relies on that Enabled state as its second guard.
    /// </summary>
    private void ShowSelectedItem()
    {
        ContextMenuItem? item = GetSelectedItem();
        if (item is null)
        {
            ClearDetails("选择一个项目");
            return;
        }

        _detailTitle.Text = item.Name;
        _detailStatus.Text = item.StateLabel;
        _detailStatus.ForeColor = GetStateColor(item.State);
        _detailKind.Text = item.KindLabel;
        // Registry64 shows as the 64-bit view. Every other RegistryView value shows as the 32-bit
        // view.
        _detailScope.Text = item.ScopeLabel + " · " + (item.RegistryView == RegistryView.Registry64 ? "64 位视图" : "32 位视图");
        _detailLocation.Text = item.ObjectType + " · " + item.PresentationLocation;
        // Falls back from Command to ComponentPath and then to a placeholder, so the box is never
        // left blank for a selected item.
        _detailCommand.Text = item.Command ?? item.ComponentPath ?? "未发现可显示的命令或组件路径";
        // Shows the short hive prefix chosen by scope. CopySelectedRegistryPath copies the full
        // hive name instead.
        _detailRegistryPath.Text = (item.Scope == MenuScope.CurrentUser ? @"HKCU\" : @"HKLM\") + item.RegistryPath;
        _detailTechnical.Text = BuildTechnicalText(item);
        _detailDiagnostic.Text = item.Diagnostic ?? string.Empty;
        _detailDiagnostic.Visible = !string.IsNullOrWhiteSpace(item.Diagnostic);
        _copyPathButton.Enabled = true;
        _toggleButton.Enabled = item.CanToggleNow;
        // Only DisabledByThisApp offers "enable". Every other toggleable state offers "disable".
        string action = item.State == MenuState.DisabledByThisApp ? "启用" : "停用";
        if (_toggleButton.Enabled)
        {
            // AllUsers items get an administrator suffix. Blue marks disable and green marks
            // enable.
            _toggleButton.Text = item.Scope == MenuScope.AllUsers ? action + "（管理员）" : action;
            _toggleButton.BackColor = action == "停用"
                ? Color.FromArgb(0, 103, 192)
                : Color.FromArgb(36, 122, 72);
            _toggleButton.ForeColor = Color.White;
        }
        else
        {
            // A disabled button reads "read-only" for classic COM handlers and "not operable" for
            // anything else.
            _toggleButton.Text = item.Kind == MenuRegistrationKind.ClassicComHandler ? "只读" : "不可操作";
            _toggleButton.BackColor = SystemColors.Control;
            _toggleButton.ForeColor = SystemColors.GrayText;
        }
        _detailActionHint.Text = GetActionHint(item);
        _detailActionHint.Visible = !_toggleButton.Enabled;
    }

    /// <summary>
    /// Does nothing unless a row is selected and the button is enabled. The confirmation defaults
    /// to Cancel. On success the rescan reselects the first row, which recomputes the button; once
    /// confirmed, every exit also recomputes it from the selected row in finally, so a failed
    /// toggle can be retried. The rescan also handles busy state, since this method never calls
    /// SetBusy itself.
    /// </summary>
    private async Task ToggleSelectedItemAsync()
    {
        ContextMenuItem? item = GetSelectedItem();
        if (item is null || !_toggleButton.Enabled)
        {
            return;
        }

        string action = item.State == MenuState.DisabledByThisApp ? "启用" : "停用";
        DialogResult confirmation = MessageBox.Show(
            $"确定要{action}“{item.Name}”吗？\n\n" +
            $"作用对象：{item.ObjectType}\n" +
            $"范围：{item.ScopeLabel}\n\n" +
            "操作前会保存完整注册表快照。",
            $"确认{action}",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (confirmation != DialogResult.OK)
        {
            return;
        }

        _toggleButton.Enabled = false;
        _statusLabel.Text = $"正在{action} {item.Name}…";
        try
        {
            // Runs under the lifetime token and not the scan token, so a refresh started during
            // the toggle does not cancel it.
            MutationResult result = await _mutationService.ToggleStaticVerbAsync(item, _lifetimeCancellation.Token);
            if (!result.Success)
            {
                MessageBox.Show(result.Message, "操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _statusLabel.Text = result.Message;
                return;
            }

            _statusLabel.Text = result.Message;
            await RefreshItemsAsync();
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "操作已取消";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "操作失败";
            MessageBox.Show("操作没有完成。\n\n" + ex.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            ShowSelectedItem();
        }
    }

    /// <summary>
    /// Looks up the newest backup and shows its snapshot details before asking. SetBusy(true) runs
    /// only after the user confirms. The finally block still calls SetBusy(false) on the early
    /// returns. The grid is rescanned whether or not result.Success is true.
    /// </summary>
    private async Task RestoreLatestBackupAsync()
    {
        try
        {
            BackupEntry? entry = await _mutationService.GetLatestBackupAsync(_lifetimeCancellation.Token);
            if (entry is null)
            {
                MessageBox.Show("还没有可恢复的操作快照。", "恢复最近操作", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            RegistryOperationSnapshot snapshot = entry.Snapshot;
            DialogResult confirmation = MessageBox.Show(
                $"将“{snapshot.DisplayName}”恢复到以下操作之前的状态：\n\n" +
                $"操作：{snapshot.Action}\n" +
                $"时间：{snapshot.CreatedAt.LocalDateTime:G}\n" +
                $"范围：{(snapshot.Scope == MenuScope.CurrentUser ? "当前用户" : "所有用户")}\n\n" +
                "恢复前仍会创建一份新快照。是否继续？",
                "恢复最近操作",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (confirmation != DialogResult.OK)
            {
                return;
            }

            SetBusy(true, "正在恢复最近操作…");
            MutationResult result = await _mutationService.RestoreSnapshotAsync(snapshot, _lifetimeCancellation.Token);
            _statusLabel.Text = result.Message;
            MessageBox.Show(
                result.Message,
                result.Success ? "恢复完成" : "恢复未完成",
                MessageBoxButtons.OK,
                result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            await RefreshItemsAsync();
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "恢复已取消";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "恢复失败";
            MessageBox.Show("无法恢复快照。\n\n" + ex.Message, "恢复失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, _statusLabel.Text ?? "就绪");
        }
    }

    /// <summary>
    /// The checkbox is ticked only for Compact mode and enabled only when the status allows
    /// changes. The compatibility note is added only for the two forced modes, and Conflict is
    /// shown in a warning colour.
    /// </summary>
    private void RefreshWindows11ContextMenuStatus()
    {
        Windows11ContextMenuStatus status = _windows11ContextMenuService.GetStatus();
        _windows11CompactMenuCheck.Checked = status.Mode == Windows11ContextMenuMode.Compact;
        _windows11CompactMenuCheck.Enabled = status.CanChange;
        _windows11CompactMenuStatus.Text = status.Message + (status.Mode is Windows11ContextMenuMode.ClassicForced or Windows11ContextMenuMode.CustomForced
            ? "\n此为兼容性设置，系统更新后可能需要重新验证。"
            : string.Empty);
        _windows11CompactMenuStatus.ForeColor = status.Mode == Windows11ContextMenuMode.Conflict
            ? Color.FromArgb(160, 65, 30)
            : Color.FromArgb(70, 79, 94);
    }

    /// <summary>
    /// enable is true whenever the current mode is anything but Compact. For example, ClassicForced
    /// leads to turning compact mode on. Every exit path, including cancelling the dialog and
    /// errors, ends in RefreshWindows11ContextMenuStatus. That resets Checked to the stored setting
    /// and restores Enabled from CanChange.
    /// </summary>
    private async Task ToggleWindows11ContextMenuAsync()
    {
        Windows11ContextMenuStatus status = _windows11ContextMenuService.GetStatus();
        if (!status.CanChange)
        {
            RefreshWindows11ContextMenuStatus();
            return;
        }

        bool enable = status.Mode != Windows11ContextMenuMode.Compact;
        string message = enable
            ? "恢复 Windows 11 默认的精简菜单；旧扩展将折叠在“显示更多选项”中。"
            : "使用兼容性注册项，尝试直接显示经典完整菜单。";
        DialogResult confirmation = MessageBox.Show(
            message + "\n\n" +
            "此设置不是微软公开支持的系统开关，部分 Windows 11 更新可能忽略它。\n" +
            "操作前会保存注册表快照，生效通常需要重启资源管理器或重新登录。\n\n" +
            "是否继续？",
            enable ? "开启折叠菜单" : "关闭折叠菜单",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirmation != DialogResult.OK)
        {
            RefreshWindows11ContextMenuStatus();
            return;
        }

        // Blocks a second click while the change is awaited. The finally block enables it again
        // through the status refresh.
        _windows11CompactMenuCheck.Enabled = false;
        try
        {
            MutationResult result = await _windows11ContextMenuService.SetCompactModeAsync(enable, _lifetimeCancellation.Token);
            _statusLabel.Text = result.Message;
            MessageBox.Show(
                result.Message,
                result.Success ? "设置已更新" : "设置未更新",
                MessageBoxButtons.OK,
                result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "Windows 11 菜单设置已取消";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Windows 11 菜单设置失败";
            MessageBox.Show("无法更新 Windows 11 菜单设置。\n\n" + ex.Message, "设置失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            RefreshWindows11ContextMenuStatus();
        }
    }

    private void CopySelectedRegistryPath()
    {
        ContextMenuItem? item = GetSelectedItem();
        if (item is null)
        {
            return;
        }
        // Uses full hive names, unlike the shortened prefix shown in the detail panel.
        string hive = item.Scope == MenuScope.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
        Clipboard.SetText(hive + "\\" + item.RegistryPath);
        _statusLabel.Text = "注册表路径已复制";
    }

    private void OpenBackupDirectory()
    {
        // Makes sure the folder exists so the shell has something to open even before any backup
        // has been written. It does nothing if the folder is already there.
        Directory.CreateDirectory(_appPaths.Backups);
        Process.Start(new ProcessStartInfo(_appPaths.Backups) { UseShellExecute = true });
    }

    /// <summary>
    /// Every bound row is a GridItem because DataSource is always a List&lt;GridItem&gt;. Returns
    /// null when the grid has no current row.
    /// </summary>
    private ContextMenuItem? GetSelectedItem()
    {
        return _grid.CurrentRow?.DataBoundItem is GridItem row ? row.Item : null;
    }

    /// <summary>
    /// Besides blanking the fields, disables both action buttons so a toggle or copy cannot act on
    /// a row that is no longer shown.
    /// </summary>
    private void ClearDetails(string title)
    {
        _detailTitle.Text = title;
        _detailStatus.Text = "—";
        _detailStatus.ForeColor = Color.FromArgb(48, 54, 65);
        _detailKind.Text = "—";
        _detailScope.Text = "—";
        _detailLocation.Text = "—";
        _detailCommand.Text = string.Empty;
        _detailRegistryPath.Text = string.Empty;
        _detailTechnical.Text = string.Empty;
        _detailDiagnostic.Visible = false;
        _detailActionHint.Visible = false;
        _toggleButton.Enabled = false;
        _copyPathButton.Enabled = false;
    }

    /// <summary>
    /// The clear-filters button is enabled only when not busy and a filter is active. The checkbox
    /// asks the service for fresh status each time. The toggle and copy buttons are left alone,
    /// because ShowSelectedItem and ClearDetails control them.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        _refreshButton.Enabled = !busy;
        _restoreBackupButton.Enabled = !busy;
        _openBackupButton.Enabled = !busy;
        _clearFiltersButton.Enabled = !busy && HasActiveFilters();
        _windows11CompactMenuCheck.Enabled = !busy && _windows11ContextMenuService.GetStatus().CanChange;
        _progress.Visible = busy;
        _statusLabel.Text = status;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Works form-wide because KeyPreview is set in the constructor. Ctrl+F focuses the search box
    /// and selects its text. F5 checks the refresh button's Enabled state, so no scan starts while
    /// busy. The returned task is discarded because this handler is synchronous, and
    /// RefreshItemsAsync handles its own errors.
    /// </summary>
    private void MainFormKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.F)
        {
            _searchBox.Focus();
            _searchBox.SelectAll();
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.F5)
        {
            if (_refreshButton.Enabled)
            {
                _ = RefreshItemsAsync();
            }
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Index 4, "other", covers both ModernMenu and SystemManaged. Index 0, or any index
    /// not listed, matches every item.
    /// </summary>
    private bool MatchesKind(ContextMenuItem item)
    {
        return _kindFilter.SelectedIndex switch
        {
            1 => item.Kind == MenuRegistrationKind.StaticVerb,
            2 => item.Kind == MenuRegistrationKind.Cascade,
            3 => item.Kind == MenuRegistrationKind.ClassicComHandler,
            4 => item.Kind is MenuRegistrationKind.ModernMenu or MenuRegistrationKind.SystemManaged,
            _ => true
        };
    }

    private bool MatchesScope(ContextMenuItem item)
    {
        return _scopeFilter.SelectedIndex switch
        {
            1 => item.Scope == MenuScope.CurrentUser,
            2 => item.Scope == MenuScope.AllUsers,
            _ => true
        };
    }

    private bool MatchesObjectType(ContextMenuItem item)
    {
        // Passes the selected text, or null when nothing is selected, and leaves the matching to
        // ContextMenuFilter.
        return ContextMenuFilter.MatchesObjectType(item, _objectTypeFilter.SelectedItem as string);
    }

    /// <summary>
    /// Index 4 groups the three attention states, the same group that sorts first in ApplyFilters.
    /// </summary>
    private bool MatchesState(ContextMenuItem item)
    {
        return _stateFilter.SelectedIndex switch
        {
            1 => item.State == MenuState.Enabled,
            2 => item.State == MenuState.DisabledByThisApp,
            3 => item.State == MenuState.DisabledExternally,
            4 => item.State is MenuState.MissingTarget or MenuState.Unreadable or MenuState.Conflict,
            5 => item.State == MenuState.ReadOnly,
            _ => true
        };
    }

    /// <summary>
    /// An empty search matches everything. Otherwise an item matches when any of six fields
    /// contains the text, ignoring case under the current culture. A null field gives a null
    /// comparison that is not &gt;= 0, so it never matches. For example, "zip" matches a Command
    /// containing "ZIP".
    /// </summary>
    private static bool MatchesSearch(ContextMenuItem item, string search)
    {
        if (search.Length == 0)
        {
            return true;
        }
        return new[] { item.Name, item.Command, item.ComponentPath, item.Clsid, item.RegistryPath, item.ObjectType }
            .Any(value => value?.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Uses the raw text length, so a search box holding only spaces counts as active here, even
    /// though ApplyFilters trims it to no search.
    /// </summary>
    private bool HasActiveFilters()
    {
        return _searchBox.TextLength > 0
            || _kindFilter.SelectedIndex > 0
            || _objectTypeFilter.SelectedIndex > 0
            || _scopeFilter.SelectedIndex > 0
            || _stateFilter.SelectedIndex > 0;
    }

    /// <summary>
    /// Each assignment can raise its change handler, so ApplyFilters may run several times. The
    /// last run sees every filter at "all". Focus goes back to the search box for the next query.
    /// </summary>
    private void ClearFilters()
    {
        _searchBox.Clear();
        _kindFilter.SelectedIndex = 0;
        _objectTypeFilter.SelectedIndex = 0;
        _scopeFilter.SelectedIndex = 0;
        _stateFilter.SelectedIndex = 0;
        _searchBox.Focus();
    }

    /// <summary>
    /// The three attention states share one warning colour. Any state not listed gets the default
    /// text colour that ClearDetails also uses.
    /// </summary>
    private static Color GetStateColor(MenuState state)
    {
        return state switch
        {
            MenuState.Enabled => Color.FromArgb(28, 110, 62),
            MenuState.DisabledByThisApp => Color.FromArgb(0, 94, 168),
            MenuState.DisabledExternally => Color.FromArgb(130, 86, 20),
            MenuState.MissingTarget or MenuState.Unreadable or MenuState.Conflict => Color.FromArgb(170, 62, 36),
            MenuState.ReadOnly => Color.FromArgb(88, 95, 108),
            _ => Color.FromArgb(48, 54, 65)
        };
    }

    /// <summary>
    /// The capability line uses CanToggle, the item kind's general ability. The button uses
    /// CanToggleNow, which may also be false for a toggleable item. Lines are joined with
    /// Environment.NewLine for the multiline text box.
    /// </summary>
    private static string BuildTechnicalText(ContextMenuItem item)
    {
        List<string> lines =
        [
            "标识：" + item.Id,
            $"注册表视图：{item.RegistryView}"
        ];
        if (!string.IsNullOrWhiteSpace(item.Clsid))
        {
            lines.Add("CLSID：" + item.Clsid);
        }

        string capability = item.CanToggle
            ? item.Scope == MenuScope.AllUsers ? "可启停（操作时请求管理员权限）" : "可安全启停"
            : item.Kind == MenuRegistrationKind.ClassicComHandler
                ? "经典扩展只读；隔离功能尚未实现"
                : "当前版本只读";
        lines.Add("能力：" + capability);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks run in a fixed order. Classic COM handlers come first, then external disabling, then
    /// kinds that can never be toggled. Reaching the last line means CanToggle is true while the
    /// button was disabled, so the hint suggests refreshing and trying again.
    /// </summary>
    private static string GetActionHint(ContextMenuItem item)
    {
        if (item.Kind == MenuRegistrationKind.ClassicComHandler)
        {
            return "该项目属于经典 COM 扩展，当前版本只读展示，不能使用静态菜单开关。";
        }
        if (item.State == MenuState.DisabledExternally)
        {
            return "该项目由 Windows、软件自身或其他工具停用，本工具不会覆盖外部设置。";
        }
        if (!item.CanToggle)
        {
            return "当前版本不支持修改此类项目。";
        }
        return "请刷新项目状态后重试。";
    }

    /// <summary>
    /// Returns null when the embedded resource is missing, which leaves the picture box empty. The
    /// image is copied into a new Bitmap because an image from Image.FromStream needs its stream to
    /// stay open. The copy lets both the stream and the original be disposed here.
    /// </summary>
    private static Image? LoadLogo()
    {
        using Stream? stream = typeof(MainForm).Assembly.GetManifestResourceStream("ContextMenuManager.Assets.ContextMenuManagerLogo.png");
        if (stream is null)
        {
            return null;
        }
        using Image original = Image.FromStream(stream);
        return new Bitmap(original);
    }

    /// <summary>
    /// DropDownList stops typed entries, so SelectedItem is always one of the given values.
    /// SelectedIndex 0 starts each filter at its "all" entry.
    /// </summary>
    private static void ConfigureFilter(ComboBox box, int width, params string[] values)
    {
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.Width = width;
        box.Height = 29;
        box.FlatStyle = FlatStyle.Flat;
        box.BackColor = Color.White;
        box.ForeColor = Color.FromArgb(45, 52, 63);
        box.IntegralHeight = false;
        box.Margin = new Padding(0, 0, 10, 0);
        box.Items.AddRange(values);
        box.SelectedIndex = 0;
    }

    private static void ConfigureDetailValue(Label label)
    {
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.ForeColor = Color.FromArgb(48, 54, 65);
    }

    /// <summary>
    /// A two-column row with an 82-pixel caption column and a value column that takes the rest.
    /// ResizeDetailChildren finds these rows by their TableLayoutPanel type to widen them.
    /// </summary>
    private static Control CreateDetailRow(string caption, Label value)
    {
        TableLayoutPanel row = new()
        {
            AutoSize = false,
            Height = 34,
            Width = 340,
            ColumnCount = 2,
            Margin = Padding.Empty,
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Absolute, 82F),
                new ColumnStyle(SizeType.Percent, 100F)
            }
        };
        row.Controls.Add(new Label
        {
            Text = caption,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(110, 116, 128)
        }, 0, 0);
        value.Dock = DockStyle.Fill;
        row.Controls.Add(value, 1, 0);
        return row;
    }

    /// <summary>
    /// Adds a caption above a read-only multiline box. Word wrap is off and both scroll bars are
    /// on, so long commands and registry paths scroll instead of breaking across lines.
    /// </summary>
    private static void AddTextSection(FlowLayoutPanel flow, string caption, TextBox box, int height)
    {
        flow.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            ForeColor = Color.FromArgb(90, 96, 108),
            Margin = new Padding(0, 13, 0, 5)
        });
        box.ReadOnly = true;
        box.Multiline = true;
        box.ScrollBars = ScrollBars.Both;
        box.WordWrap = false;
        box.Height = height;
        box.Width = 340;
        box.BackColor = Color.FromArgb(249, 250, 252);
        box.Font = new Font("Cascadia Mono", 8.5F);
        box.Margin = Padding.Empty;
        flow.Controls.Add(box);
    }

    private static void AddSectionCaption(FlowLayoutPanel flow, string text)
    {
        flow.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(75, 83, 98),
            Margin = new Padding(0, 0, 0, 5)
        });
    }

    /// <summary>
    /// width is the panel's client width minus its padding (22 plus 22), the vertical scroll bar
    /// width and 2, with a floor of 240. For example, a client width of 400 with a 17-pixel scroll
    /// bar gives 400 − 44 − 17 − 2 = 337. The status label is kept 24 pixels narrower for the
    /// Windows 11 panel's own padding of 12 on each side.
    /// </summary>
    private void ResizeDetailChildren(
        Panel panel,
        FlowLayoutPanel flow,
        FlowLayoutPanel actions,
        FlowLayoutPanel backupActions,
        Panel windows11Panel)
    {
        int width = Math.Max(240, panel.ClientSize.Width - panel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
        flow.Width = width;
        actions.Width = width;
        backupActions.Width = width;
        _detailActionHint.Width = width;
        windows11Panel.Width = width;
        _windows11CompactMenuStatus.Width = Math.Max(180, width - 24);
        _detailTitle.Width = width;
        _detailDiagnostic.Width = width;
        _detailCommand.Width = width;
        _detailRegistryPath.Width = width;
        _detailTechnical.Width = width;
        foreach (TableLayoutPanel row in flow.Controls.OfType<TableLayoutPanel>())
        {
            row.Width = width;
        }
    }

    /// <summary>
    /// Binding wrapper whose property names are the DataPropertyName values of the grid columns.
    /// Renaming a property breaks its column binding. Item keeps the original ContextMenuItem so
    /// GetSelectedItem can return it.
    /// </summary>
    private sealed record GridItem(ContextMenuItem Item)
    {
        public string Name => Item.Name;
        public string Kind => Item.KindLabel;
        public string ObjectType => Item.ObjectType;
        public string Scope => Item.ScopeLabel;
        public string State => Item.StateLabel;
    }
}
