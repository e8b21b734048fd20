/*
 * Shows the agent's status and this machine's details as tiles on several tabs, and passes the
 * user's choices to callbacks supplied by the caller. The constructor builds every tab and wires
 * buttons and check boxes to the optional callbacks, disabling any control whose callback is null.
 * It also registers each tile's value label under its title. RefreshStatus reads an AgentStatus
 * through the getStatus delegate and writes it into tiles, check boxes and hidden grids.
 * RefreshLocal gathers network, device and security details on worker threads. When the form is
 * shown it refreshes status, starts a three-second timer that repeats the status and usage
 * refresh, and then loads local details.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The form owns its timer and tooltip component and disposes both when it closes.
/// </summary>
internal sealed class AgentStatusWindow : Form {
  private static readonly Color Navy = Color.FromArgb(20, 42, 59);
  private static readonly Color Teal = Color.FromArgb(0, 128, 128);
  private static readonly Color Canvas = Color.FromArgb(243, 247, 250);
  private static readonly Color Ink = Color.FromArgb(31, 55, 72);
  /// <summary>
  /// Called on every status refresh, from RefreshStatus and from RefreshLocal for the WAN row.
  /// </summary>
  private readonly Func<AgentStatus> getStatus;
  private readonly Action<bool> setAttended;
  private readonly Action<bool> setUnattended;
  private readonly CheckBox unattended;
  private readonly DataGridView network;
  private readonly DataGridView agent;
  private readonly DataGridView user;
  private readonly DataGridView remote;
  private readonly CheckBox attended;
  private readonly Button refresh;
  private readonly System.Windows.Forms.Timer timer;
  private readonly Button checkUpdates;
  /// <summary>
  /// Maps each tile title to its value label. Tiles uses Dictionary.Add, so a title may appear only
  /// once across all tile panels or the constructor throws ArgumentException.
  /// </summary>
  private readonly Dictionary<string, Label> tileValues;
  private readonly Label connectionBadge;
  /// <summary>
  /// Set while check box states are written from code, so the CheckedChanged handlers return early
  /// instead of saving those values back through the callbacks.
  /// </summary>
  private bool binding;
  /// <summary>
  /// The timer keeps ticking while an async tick awaits the security read, so this flag stops a
  /// second read from starting before the first finishes.
  /// </summary>
  private bool securityBusy;
  private DateTime nextSecurity = DateTime.UtcNow.AddSeconds(30);
  private readonly ToolTip tooltips;

  /// <summary>
  /// configureElevated and configureFiles receive false to install or configure and true to remove
  /// or revoke.
  /// </summary>
  internal AgentStatusWindow(Icon icon, Func<AgentStatus> getStatus, Action<bool> setAttended, Action<bool> setUnattended = null, Action checkForUpdates = null, Action<bool> configureElevated = null, Action<bool> configureFiles = null, Action configureAdmin = null) {
    this.getStatus = getStatus;
    this.setAttended = setAttended;
    this.setUnattended = setUnattended;
    unattended = new CheckBox { Text = "Allow pre-authorised access to this signed-in desktop", AutoSize = true };
    // Only the initial state; RefreshStatus recomputes it from the support policy and whether the
    // callback exists.
    unattended.Enabled = setUnattended != null;
    network = CreateGrid();
    agent = CreateGrid();
    user = CreateGrid();
    remote = CreateGrid();
    attended = new CheckBox { Text = "Allow remote support requests", AutoSize = true };
    refresh = new Button { Text = "Refresh local details", AutoSize = true };
    timer = new System.Windows.Forms.Timer { Interval = 3000 };
    checkUpdates = new Button { Text = "Check for and install updates", AutoSize = true };
    tileValues = new Dictionary<string, Label>();
    connectionBadge = new Label { AutoSize = true, ForeColor = Color.White, BackColor = Teal, Padding = new Padding(12, 8, 12, 8) };
    tooltips = new ToolTip();
    Text = "MireVio Agent";
    Icon = icon;
    Width = 960;
    Height = 700;
    MinimumSize = new Size(720, 540);
    AutoScaleMode = AutoScaleMode.Dpi;
    Font = new Font("Segoe UI", 10F);
    BackColor = Canvas;
    ForeColor = Ink;
    StartPosition = FormStartPosition.CenterScreen;
    var tabs = new TabControl { Dock = DockStyle.Fill };
    var networkPage = Page("Network", network);
    network.TabStop = false;
    // BeginInvoke defers the scroll reset until the current message finishes, so it applies after
    // the tab's layout. It needs a created handle, and the IsDisposed check covers a form closed
    // before the queued call runs.
    networkPage.VisibleChanged += delegate {
      if (networkPage.Visible && IsHandleCreated) BeginInvoke(new Action(() => { if (!IsDisposed) networkPage.AutoScrollPosition = Point.Empty; }));
    };
    var networkTiles = Tiles("IPv6", "IPv4", "WAN ADDRESS", "DEFAULT GATEWAY");
    // The page scrolls as a whole because both the grid and the tile panel have fixed heights.
    networkPage.AutoScroll = true;
    network.Dock = DockStyle.Top;
    network.Height = 340;
    networkTiles.Dock = DockStyle.Top;
    networkTiles.AutoScroll = false;
    networkTiles.Height = 380;
    // Grows the panel to fit its lowest card so the page scrolls instead of the panel. For
    // example, a card bottom of 290 with margin 10 and padding 8 gives 308.
    networkTiles.Layout += delegate {
      int required = networkTiles.Padding.Vertical;
      foreach (Control card in networkTiles.Controls) required = Math.Max(required, card.Bottom + card.Margin.Bottom + networkTiles.Padding.Bottom);
      if (networkTiles.Height != required) networkTiles.Height = required;
    };
    networkPage.Controls.Add(networkTiles);
    var agentPage = Page("Agent", agent);
    // The grid stays hidden while the tiles show the data, but UpdateRows still fills it.
    agent.Visible = false;
    agentPage.Controls.Add(Tiles("AGENT VERSION", "LICENSING", "LAST UPDATE CHECK", "UPDATE STATUS", "ELEVATED DIAGNOSTICS", "RUNTIME"));
    var updateBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
    updateBar.Controls.Add(checkUpdates);
    var installElevated = new Button { Text = "Install / update elevated diagnostics...", AutoSize = true, Enabled = configureElevated != null };
    var removeElevated = new Button { Text = "Remove elevated diagnostics...", AutoSize = true, Enabled = configureElevated != null };
    installElevated.Click += delegate { if (configureElevated != null) configureElevated(false); };
    removeElevated.Click += delegate { if (configureElevated != null) configureElevated(true); };
    updateBar.Controls.Add(installElevated);
    updateBar.Controls.Add(removeElevated);
    var updateHint = new Label { Text = "Automatic checks: every 6 hours. Installation waits until support and diagnostics finish.", AutoSize = true, MaximumSize = new Size(620, 0), Padding = new Padding(4, 6, 0, 4) };
    updateBar.Controls.Add(updateHint);
    // Keeps the hint wrapping inside the bar: bar width minus padding minus 12, never below 120.
    updateBar.Resize += delegate { updateHint.MaximumSize = new Size(Math.Max(120, updateBar.ClientSize.Width - updateBar.Padding.Horizontal - 12), 0); };
    agentPage.Controls.Add(updateBar);
    checkUpdates.Enabled = checkForUpdates != null;
    // Any exception from the callback is shown as one generic message, and status is refreshed
    // whether or not the request succeeded.
    checkUpdates.Click += delegate {
      try { if (checkForUpdates != null) checkForUpdates(); } catch { MessageBox.Show(this, "Could not request an update check. Make sure the agent is running.", Text); }
      RefreshStatus();
    };
    var userPage = Page("User & Device", user);
    user.Visible = false;
    userPage.Controls.Add(Tiles("PC NAME", "SIGNED-IN USER", "DEVICE MAKE / MODEL", "SYSTEM DISK", "CPU", "RAM", "CPU USAGE", "RAM USAGE", "OPERATING SYSTEM", "ANTIVIRUS / FIREWALL", "OFFICE"));
    var remotePage = Page("Control Settings", remote);
    remote.Visible = false;
    remotePage.Controls.Add(Tiles("CONNECTION", "CONNECTED TECHNICIAN", "SUPPORT COMPANY", "CONTROL SERVER", "SUPPORT POLICY", "ATTENDED ACCESS", "PRE-AUTHORISED ACCESS", "UNATTENDED FILE WORKSPACE", "LAST SUPPORT ISSUE", "INSTALLER EXPORTED BY"));
    var options = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6), WrapContents = true };
    options.Controls.AddRange(new Control[] { attended, unattended });
    var configureFilesButton = new Button { Text = "Configure unattended file access...", AutoSize = true, Enabled = configureFiles != null };
    var revokeFilesButton = new Button { Text = "Revoke file approval", AutoSize = true, Enabled = configureFiles != null };
    configureFilesButton.Click += delegate { if (configureFiles != null) configureFiles(false); RefreshStatus(); };
    revokeFilesButton.Click += delegate { if (configureFiles != null) configureFiles(true); RefreshStatus(); };
    options.Controls.Add(configureFilesButton);
    options.Controls.Add(revokeFilesButton);
    var adminButton = new Button { Text = "Administrator support settings...", AutoSize = true, Enabled = configureAdmin != null };
    adminButton.Click += delegate { try { if (configureAdmin != null) configureAdmin(); } catch (Exception error) { MessageBox.Show(this, error.Message, Text); } RefreshStatus(); };
    options.Controls.Add(adminButton);
    // Caps every option's width so auto-sized check boxes and buttons wrap their text within the
    // panel.
    options.Resize += delegate {
      foreach (Control option in options.Controls) option.MaximumSize = new Size(Math.Max(120, options.ClientSize.Width - options.Padding.Horizontal - 12), 0);
    };
    remotePage.Controls.Add(options);
    var techPage = new AgentConnectivityPage();
    tabs.TabPages.AddRange(new TabPage[] { userPage, networkPage, agentPage, remotePage, techPage });
    var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Navy, Padding = new Padding(16) };
    var title = new Label { Text = "MIREVIO", ForeColor = Color.White, Font = new Font("Segoe UI", 19F, FontStyle.Bold), AutoSize = true, Location = new Point(22, 14) };
    var machine = new Label { Text = "Remote Support Agent  |  " + Environment.MachineName, ForeColor = Color.FromArgb(129, 215, 218), AutoSize = true, Location = new Point(24, 52) };
    connectionBadge.Location = new Point(500, 20);
    // Right-aligns the badge 24 pixels from the header edge but never left of x = 420, so it stays
    // clear of the title. It is recomputed both when the header resizes and when new badge text
    // changes its size.
    header.Resize += delegate { connectionBadge.Left = Math.Max(420, header.ClientSize.Width - connectionBadge.Width - 24); };
    connectionBadge.SizeChanged += delegate { connectionBadge.Left = Math.Max(420, header.ClientSize.Width - connectionBadge.Width - 24); };
    header.Controls.AddRange(new Control[] { title, machine, connectionBadge });
    var commands = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 8, 10, 8), BackColor = Canvas };
    commands.Controls.Add(refresh);
    Controls.Add(tabs);
    Controls.Add(header);
    Controls.Add(commands);
    // Runs once after the whole control tree is built and recurses into every child, including the
    // connectivity page. Buttons created later are not styled.
    StyleButtons(this);
    refresh.Click += async delegate { await RefreshLocal(); };
    // Only IO and access errors are caught here. RefreshStatus then resets the check box to
    // whatever getStatus reports, so a failed save shows the stored state again.
    attended.CheckedChanged += delegate { if (binding) return; try { setAttended(attended.Checked); } catch (IOException) { MessageBox.Show(this, "Could not save the attended support preference.", Text); } catch (UnauthorizedAccessException) { MessageBox.Show(this, "Could not save the attended support preference.", Text); } RefreshStatus(); };
    unattended.CheckedChanged += delegate {
      // The new state is captured before the prompt. Changes made under binding, or with no
      // callback, return before any prompt.
      bool wanted = unattended.Checked; if (binding || setUnattended == null) return;
      // Only enabling asks for confirmation, with No as the default button. Declining unticks the
      // box under binding, so this handler does not save the refused value.
      if (unattended.Checked && MessageBox.Show(this, "Allow authorised support administrators to connect without a per-session approval prompt while this Windows desktop is signed in? Sessions remain visible, last up to 15 minutes, and stop at lock or sign-out. This does not grant local input blocking, access to UAC, or the Windows sign-in screen. You can disable this setting at any time.", "MireVio - Pre-authorised Access", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
        binding = true; unattended.Checked = false; binding = false; return;
      }
      // Any exception from the callback is reported generically, and RefreshStatus then re-reads
      // the saved state.
      try { setUnattended(wanted); } catch { MessageBox.Show(this, "Could not save the pre-authorised access preference.", Text); }
      RefreshStatus();
    };
    // Each tick refreshes status and usage tiles, and the security tile at most every 30 seconds.
    timer.Tick += async delegate {
      RefreshStatus();
      foreach (var live in AgentLiveInfo.Usage()) Tile(live.Key, live.Value);
      if (!securityBusy && DateTime.UtcNow >= nextSecurity) {
        securityBusy = true;
        // Set before the await, so the next read is due 30 seconds after this one starts, not
        // after it ends.
        nextSecurity = DateTime.UtcNow.AddSeconds(30);
        try {
          string security = await Task.Run(() => AgentLiveInfo.Security());
          // The form may have closed during the background read.
          if (!IsDisposed) Tile("ANTIVIRUS / FIREWALL", security);
        } finally { securityBusy = false; }
      }
    };
    Shown += async delegate {
      RefreshStatus();
      timer.Start();
      await RefreshLocal();
    };
    // Stops ticks before disposal so no tick handler runs against a closed form.
    FormClosed += delegate { timer.Stop(); timer.Dispose(); tooltips.Dispose(); };
  }

  /// <summary>
  /// Wraps the content control in a padded page using the window's colours.
  /// </summary>
  private static TabPage Page(string title, Control content) {
    var page = new TabPage(title) { Padding = new Padding(12), BackColor = Canvas, ForeColor = Ink };
    page.Controls.Add(content);
    return page;
  }

  /// <summary>
  /// Builds one card per name: a teal strip, an auto-sized title label and a fixed-size value label
  /// that starts as "Not available". Only the value label is registered. SizeCard and ReflowTiles
  /// tell the two labels apart by AutoSize.
  /// </summary>
  private FlowLayoutPanel Tiles(params string[] names) {
    var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, WrapContents = true, Padding = new Padding(0, 8, 0, 8), BackColor = Canvas };
    foreach (var name in names) {
      var card = new Panel { Tag = name, Width = 278, Height = 90, BackColor = Color.White, Margin = new Padding(0, 0, 10, 10) };
      card.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Teal });
      card.Controls.Add(new Label { Text = name, Location = new Point(14, 16), AutoSize = true, ForeColor = Color.FromArgb(88, 109, 124), Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
      var value = new Label { Text = "Not available", Location = new Point(14, 40), Size = new Size(250, 72), AutoEllipsis = false, ForeColor = Ink, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
      // New text can need a taller card, and for address or wide tiles a wider one, so both the
      // card and the whole panel are laid out again.
      value.TextChanged += delegate { SizeCard(card, value); ReflowTiles(panel); };
      card.SizeChanged += delegate { SizeCard(card, value); };
      card.Controls.Add(value);
      tileValues.Add(name, value);
      panel.Controls.Add(card);
    }
    // Set after the cards are added; the Network tab turns it back off so its page scrolls
    // instead.
    panel.AutoScroll = true;
    panel.Resize += delegate { ReflowTiles(panel); };
    return panel;
  }

  /// <summary>
  /// Sets card widths only; the FlowLayoutPanel places them. Spacing scales with DPI from 10 at 96
  /// DPI, so 144 DPI gives 15. The available width excludes padding and a vertical scroll bar, with
  /// a floor of 200.
  /// </summary>
  private static void ReflowTiles(FlowLayoutPanel panel) {
    int spacing = Math.Max(10, (int)(10 * SupportTheme.Dpi(panel) / 96F));
    int available = Math.Max(200, panel.ClientSize.Width - panel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
    // Only the Network panel matches: exactly four cards, the first tagged IPv6.
    bool addressTiles = panel.Controls.Count == 4 && Convert.ToString(panel.Controls[0].Tag) == "IPv6";
    if (addressTiles) {
      // Address cards widen to fit their longest line plus a margin. At 96 DPI the base is 280,
      // and a 300-pixel row raises it to 328.
      int ipCardWidth = Math.Max(260, (int)(280 * SupportTheme.Dpi(panel) / 96F));
      foreach (Control card in panel.Controls) foreach (Control child in card.Controls) {
        Label label = child as Label;
        if (label != null && !label.AutoSize) foreach (string row in label.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
          ipCardWidth = Math.Max(ipCardWidth, TextRenderer.MeasureText(row, label.Font).Width + Math.Max(24, (int)(28 * SupportTheme.Dpi(panel) / 96F)));
      }
      // Two columns only when both cards plus spacing fit. With 700 available and width 328, 676
      // fits, so cards are min(328, 350 - 10) = 328 wide. A flow break after every second card, or
      // after every card in one column, keeps rows aligned.
      int columns = available >= 2 * (ipCardWidth + spacing) ? 2 : 1;
      int count = 0;
      foreach (Control card in panel.Controls) { card.Width = Math.Max(180, Math.Min(ipCardWidth, available / columns - spacing)); panel.SetFlowBreak(card, (++count) % columns == 0); }
      return;
    }
    // Other panels fit as many 260-pixel columns as possible. For example, 900 available gives 3
    // columns of 300 - 10 = 290.
    int preferred = Math.Max(260, (int)(260 * SupportTheme.Dpi(panel) / 96F));
    int many = Math.Max(1, available / preferred);
    foreach (Control card in panel.Controls) {
      string id = Convert.ToString(card.Tag);
      bool wide = false;
      // A multi-line Office or antivirus value makes its card span the full row.
      if (id == "OFFICE" || id == "ANTIVIRUS / FIREWALL") foreach (Control child in card.Controls) if (child is Label && !child.AutoSize && child.Text.Contains("\n")) wide = true;
      card.Width = Math.Max(180, (wide ? available : available / many) - spacing);
    }
  }

  /// <summary>
  /// Places the title at the padding, puts the value 8 pixels below it, sizes the value to its
  /// word-wrapped height plus 6, and makes the card at least 84 tall. Padding is 60% of the font
  /// height, minimum 10.
  /// </summary>
  private static void SizeCard(Control card, Label value) {
    int pad = Math.Max(10, (int)(value.Font.Height * 0.6));
    int width = Math.Max(80, card.Width - pad * 2);
    // Fallback value position, used only if the card has no auto-sized title label.
    int y = pad + value.Font.Height + 10;
    foreach (Control child in card.Controls) {
      if (child is Label && child.AutoSize) {
        child.Location = new Point(pad, pad);
        child.MaximumSize = new Size(width, 0);
        y = child.Bottom + 8;
      }
    }
    value.Location = new Point(pad, y);
    value.Size = new Size(width, Math.Max(value.Font.Height, TextRenderer.MeasureText(value.Text, value.Font, new Size(width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 6));
    card.Height = Math.Max(84, value.Bottom + pad);
  }

  /// <summary>
  /// Unknown keys are ignored. Blank values show "Not available", and the tooltip carries the full
  /// text.
  /// </summary>
  private void Tile(string key, string value) { Label label; if (tileValues.TryGetValue(key, out label)) { string text = Present(value); label.Text = text; tooltips.SetToolTip(label, text); } }

  /// <summary>
  /// Recursive, so buttons nested in panels and tab pages get the flat teal style too.
  /// </summary>
  internal static void StyleButtons(Control parent) {
    foreach (Control child in parent.Controls) {
      Button button = child as Button;
      if (button != null) {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Teal;
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderSize = 0;
        button.Padding = new Padding(10, 6, 10, 6);
        button.UseVisualStyleBackColor = false;
      }
      StyleButtons(child);
    }
  }

  /// <summary>
  /// Read-only two-column grid of Detail and Value with wrapped, auto-height rows. Callers add rows
  /// as detail/value pairs.
  /// </summary>
  private static DataGridView CreateGrid() {
    var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells };
    grid.EnableHeadersVisualStyles = false;
    grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
    grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 8, 6, 8);
    grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
    grid.ColumnHeadersDefaultCellStyle.BackColor = Navy;
    grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
    grid.DefaultCellStyle.ForeColor = Ink;
    grid.DefaultCellStyle.SelectionBackColor = Teal;
    grid.DefaultCellStyle.SelectionForeColor = Color.White;
    grid.AlternatingRowsDefaultCellStyle.BackColor = Canvas;
    grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
    grid.DefaultCellStyle.Padding = new Padding(4, 2, 4, 2);
    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Detail", Width = 190, SortMode = DataGridViewColumnSortMode.NotSortable });
    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Value", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
    return grid;
  }

  /// <summary>
  /// Blank or whitespace-only text becomes "Not available".
  /// </summary>
  private static string Present(string value) { return string.IsNullOrWhiteSpace(value) ? "Not available" : value; }
  /// <summary>
  /// Removes duplicates and joins with commas; an empty sequence gives "Not available".
  /// </summary>
  private static string Join(IEnumerable<string> values) { return Present(string.Join(", ", values.Distinct().ToArray())); }

  /// <summary>
  /// The refresh button is disabled for the whole run. The four reads run one after another on pool
  /// threads, and the controls are updated only after all of them return.
  /// </summary>
  private async Task RefreshLocal() {
    refresh.Enabled = false;
    try {
      List<KeyValuePair<string, string>> rows = await Task.Run(() => NetworkRows());
      Dictionary<string, string> device = await Task.Run(() => AgentDeviceInfo.Read());
      string model = await Task.Run(() => AgentLiveInfo.Model());
      string security = await Task.Run(() => AgentLiveInfo.Security());
      // The form may have closed during the reads; the finally block checks again before touching
      // the button.
      if (IsDisposed) return;
      network.Rows.Clear();
      // RefreshStatus relies on the WAN address being row 0 and rewrites that cell on every tick.
      network.Rows.Add("WAN IP observed by server", Present(getStatus().WanIp));
      network.Rows.Add("WAN address source", "The server may see a VPN or proxy address.");
      foreach (var row in rows) network.Rows.Add(row.Key, row.Value);
      // The DEFAULT GATEWAY tile reads the rows keyed "Default gateway"; the address tiles use
      // keys matching their own names.
      foreach (string name in new[] { "IPv6", "IPv4", "DEFAULT GATEWAY" }) Tile(name, AddressRows(rows, name == "DEFAULT GATEWAY" ? "Default gateway" : name));
      Tile("PC NAME", Environment.MachineName);
      string signedIn; using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) signedIn = identity.Name;
      Tile("SIGNED-IN USER", signedIn);
      Tile("SYSTEM DISK", SystemDisk());
      // Each device key is written as a tile title, so keys with no matching tile are dropped by
      // Tile.
      foreach (var setting in device) Tile(setting.Key, setting.Value);
      Tile("DEVICE MAKE / MODEL", model);
      Tile("ANTIVIRUS / FIREWALL", security);
      foreach (var live in AgentLiveInfo.Usage()) Tile(live.Key, live.Value);
      user.Rows.Clear();
      user.Rows.Add("PC name", Environment.MachineName);
      user.Rows.Add("Signed-in user", signedIn);
      user.Rows.Add("System disk free space", SystemDisk());
    } finally { if (!IsDisposed) refresh.Enabled = true; }
  }

  /// <summary>
  /// Adds one group of rows per adapter that is up and not loopback, each group starting with an
  /// "Adapter" row. If reading details fails part way, the rows already added stay and an error row
  /// follows. After the loop, a combined address row is inserted first.
  /// </summary>
  private static List<KeyValuePair<string, string>> NetworkRows() {
    var rows = new List<KeyValuePair<string, string>>();
    var addresses = new List<string>();
    try {
      foreach (var c in NetworkInterface.GetAllNetworkInterfaces()) {
        if (c.OperationalStatus != OperationalStatus.Up || c.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
        rows.Add(new KeyValuePair<string, string>("Adapter", c.Name));
        try {
          var p = c.GetIPProperties();
          var v4 = p.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToArray();
          var v6 = p.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).Select(a => a.Address.ToString()).ToArray();
          rows.Add(new KeyValuePair<string, string>("Default gateway", string.Join(Environment.NewLine, p.GatewayAddresses.Select(a => a.Address.ToString()).Where(a => a != "0.0.0.0" && a != "::").Distinct().ToArray())));
          addresses.AddRange(v4); addresses.AddRange(v6);
          rows.Add(new KeyValuePair<string, string>("IPv4", string.Join(Environment.NewLine, v4)));
          rows.Add(new KeyValuePair<string, string>("IPv6", string.Join(Environment.NewLine, v6)));
          // Formats the MAC as colon-separated hex pairs; an adapter with no physical address
          // bytes shows "Not available".
          rows.Add(new KeyValuePair<string, string>("MAC address", Present(string.Join(":", c.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")).ToArray()))));
          rows.Add(new KeyValuePair<string, string>("DNS servers", Join(p.DnsAddresses.Select(a => a.ToString()))));
          rows.Add(new KeyValuePair<string, string>("DNS suffix", Present(p.DnsSuffix)));
          var ip4 = p.GetIPv4Properties();
          rows.Add(new KeyValuePair<string, string>("IPv4 DHCP", ip4 == null ? "Not available" : ip4.IsDhcpEnabled ? "Enabled" : "Disabled"));
          rows.Add(new KeyValuePair<string, string>("DHCP servers", Join(p.DhcpServerAddresses.Select(a => a.ToString()))));
        } catch (NetworkInformationException) { rows.Add(new KeyValuePair<string, string>("Adapter details", "Windows could not read this adapter.")); }
      }
    } catch (NetworkInformationException) { rows.Add(new KeyValuePair<string, string>("Adapters", "Windows could not read the network adapters.")); }
    rows.Insert(0, new KeyValuePair<string, string>("Local IP addresses", Join(addresses)));
    return rows;
  }

  /// <summary>
  /// Collects every row with the given key across all adapters, splits multi-line values, drops
  /// empty and "Not available" entries, and removes duplicates. Two adapters with one IPv4 address
  /// each give a two-line value; an address shared by both appears once.
  /// </summary>
  internal static string AddressRows(IEnumerable<KeyValuePair<string, string>> rows, string key) { return Present(string.Join(Environment.NewLine, rows.Where(r => r.Key == key).SelectMany(r => r.Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Where(v => v != "Not available").Distinct().ToArray())); }

  /// <summary>
  /// Reads the drive holding the Windows system directory. Sizes are divided by 2^30 and shown with
  /// one decimal place.
  /// </summary>
  private static string SystemDisk() {
    try {
      var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
      return string.Format("{0}  {1:N1} GB free of {2:N1} GB", drive.Name, drive.AvailableFreeSpace / 1073741824.0, drive.TotalSize / 1073741824.0);
    } catch (IOException) { return "Not available"; } catch (UnauthorizedAccessException) { return "Not available"; }
  }

  /// <summary>
  /// Values alternate detail and value, so ten values mean five rows. If the row count differs, the
  /// grid is rebuilt. Otherwise only changed Value cells are written, leaving unchanged rows as
  /// they are on each timer tick.
  /// </summary>
  private static void UpdateRows(DataGridView grid, params string[] values) {
    if (grid.Rows.Count != values.Length / 2) { grid.Rows.Clear(); for (int i = 0; i < values.Length; i += 2) grid.Rows.Add(values[i], values[i + 1]); return; }
    for (int i = 0; i < values.Length; i += 2) if (!Equals(grid.Rows[i / 2].Cells[1].Value, values[i + 1])) grid.Rows[i / 2].Cells[1].Value = values[i + 1];
  }

  /// <summary>
  /// Calls getStatus once per refresh. A managed support policy disables both access check boxes.
  /// </summary>
  private void RefreshStatus() {
    AgentStatus status = getStatus();
    Tile("SUPPORT POLICY", status.SupportManaged ? "Managed by Windows administrator" : "Local user preferences");
    attended.Enabled = !status.SupportManaged;
    unattended.Enabled = !status.SupportManaged && setUnattended != null;
    tooltips.SetToolTip(attended, status.SupportManaged ? "Managed by a Windows administrator" : "Allow or pause support requests");
    tooltips.SetToolTip(unattended, status.SupportManaged ? "Managed by a Windows administrator" : "Local pre-authorised access preference");
    connectionBadge.Text = Present(status.Connection);
    Tile("WAN ADDRESS", status.WanIp);
    Tile("AGENT VERSION", status.Version);
    Tile("RUNTIME", status.RuntimeVersion);
    Tile("LICENSING", status.LicensingStatus);
    Tile("LAST UPDATE CHECK", status.LastUpdateCheck);
    Tile("UPDATE STATUS", status.UpdateStatus);
    Tile("ELEVATED DIAGNOSTICS", status.ElevatedDiagnostics);
    Tile("CONNECTION", status.Connection);
    Tile("CONNECTED TECHNICIAN", string.IsNullOrEmpty(status.Technician) ? "No active session" : status.Technician);
    Tile("SUPPORT COMPANY", status.Company);
    Tile("CONTROL SERVER", status.Server);
    Tile("INSTALLER EXPORTED BY", status.ExportedBy);
    Tile("ATTENDED ACCESS", status.Attended ? "Your approval is required" : "Paused by this Windows user");
    // Pre-authorised access with requests allowed reads as enabled; with requests paused, as
    // configured; without it, as disabled.
    Tile("PRE-AUTHORISED ACCESS", status.Unattended ? status.Attended ? "Enabled while signed in" : "Configured; requests paused" : "Disabled");
    Tile("LAST SUPPORT ISSUE", status.SupportIssue);
    Tile("UNATTENDED FILE WORKSPACE", status.FileWorkspace);
    // Guards the programmatic writes so the CheckedChanged handlers do not call the save
    // callbacks.
    binding = true;
    try { attended.Checked = status.Attended; unattended.Checked = status.Unattended; } finally { binding = false; }
    UpdateRows(agent, "Agent version", Present(status.Version), "Node.js runtime", Present(status.RuntimeVersion), "Last update check", Present(status.LastUpdateCheck), "Update status", Present(status.UpdateStatus), "Elevated diagnostics", Present(status.ElevatedDiagnostics));
    UpdateRows(remote, "Control server", Present(status.Server), "Connection", Present(status.Connection), "Support company", Present(status.Company), "Installer exported by", Present(status.ExportedBy), "Connected technician", string.IsNullOrEmpty(status.Technician) ? "No active session" : status.Technician, "Attended access", status.Attended ? "Each session requires your approval" : "Paused by this Windows user", "Pre-authorised access", status.Unattended ? status.Attended ? "Enabled for administrators while this desktop is signed in" : "Configured, but remote support requests are paused" : "Disabled by default", "Last support issue", Present(status.SupportIssue));
    // The grid is empty until the first local refresh, so the WAN cell is only updated once
    // RefreshLocal has added row 0.
    if (network.Rows.Count > 0) network.Rows[0].Cells[1].Value = Present(status.WanIp);
  }
}
