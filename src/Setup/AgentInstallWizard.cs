using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class AgentInstallWizard : Form
{
    private readonly Dictionary<string, object> config;
    private readonly Func<Action<int, string>, bool, string> install;
    private readonly Panel scopePage = new Panel { Dock = DockStyle.Fill };
    private readonly Panel identityPage = new Panel { Dock = DockStyle.Fill };
    private readonly Panel accessPage = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly CheckBox configureAccess = new CheckBox
    {
        Text = "Set optional pre-authorised access permissions",
        AutoSize = true
    };
    private readonly CheckBox allowUnattended = new CheckBox
    {
        Text = "Allow support without a per-session prompt",
        AutoSize = true,
        Enabled = false
    };
    private readonly CheckBox allowFiles = new CheckBox
    {
        Text = "Pre-approve file access in the selected folder",
        AutoSize = true,
        Enabled = false
    };
    private readonly TextBox fileFolder = new TextBox
    {
        ReadOnly = true,
        Dock = DockStyle.Top
    };
    private readonly RadioButton currentUser = new RadioButton
    {
        Text = "Current User",
        Checked = true,
        AutoSize = true
    };
    private readonly RadioButton allUsers = new RadioButton
    {
        Text = "All Users (shared program files, administrator approval)",
        AutoSize = true
    };
    private readonly TextBox userName = new TextBox { MaxLength = 128 };
    private readonly TextBox companyName = new TextBox { MaxLength = 128 };
    private readonly TextBox companyCode = new TextBox { MaxLength = 64 };
    private readonly ComboBox deviceType = Choice("Personal", "Corporate");
    private readonly ComboBox clientType = Choice("Residential", "Business");
    private readonly RadioButton newClient = new RadioButton { Text = "New client", AutoSize = true };
    private readonly RadioButton existingClient = new RadioButton { Text = "Existing client", AutoSize = true };
    private readonly CheckBox consent = new CheckBox
    {
        Text = "Install monitoring for this Windows user with the optional permissions selected above.",
        AutoSize = true,
        MaximumSize = new Size(550, 0)
    };
    private readonly Button next = new Button { Text = "Next", AutoSize = true };
    private readonly Button back = new Button { Text = "Back", AutoSize = true, Enabled = false };
    private readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(550, 0) };
    private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 16 };
    private int page;
    private bool busy;
    private bool SelfService
    {
        get { return config.ContainsKey("selfService") && Convert.ToBoolean(config["selfService"]); }
    }

    private string Value(string key)
    {
        return config.ContainsKey(key) ? Convert.ToString(config[key]) : "";
    }

    private static ComboBox Choice(params string[] items)
    {
        ComboBox choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 };
        choice.Items.AddRange(items);
        choice.SelectedIndex = 0;
        return choice;
    }

    private static void Row(TableLayoutPanel panel, string text, Control input)
    {
        int y = panel.RowCount++;
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(0, 8, 12, 8) }, 0, y);
        input.Dock = DockStyle.Top;
        input.Margin = new Padding(0, 5, 0, 5);
        panel.Controls.Add(input, 1, y);
    }

    internal AgentInstallWizard(
        Dictionary<string, object> settings,
        Func<Action<int, string>, bool, string> action,
        Action<bool, bool, string> saveAccess = null)
    {
        config = settings;
        install = action;
        Text = "MireVio Agent Setup";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Width = 740;
        Height = 700;
        MinimumSize = new Size(650, 600);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10f);
        var pages = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

        var scope = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(8)
        };
        scope.Controls.Add(new Label
        {
            Text = "Choose installation scope",
            Font = new Font(Font, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 15)
        });
        scope.Controls.Add(currentUser);
        scope.Controls.Add(allUsers);
        scope.Controls.Add(new Label
        {
            Text = "Support provider: " + Value("supportCompany") + "\r\nTechnician: " + Value("supportTechnician") +
                "\r\nServer: " + Value("endpoint"),
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Margin = new Padding(0, 18, 0, 0)
        });
        scope.Controls.Add(new Label
        {
            Text = "Each Windows user enrolls separately and chooses their support permissions.",
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Margin = new Padding(0, 18, 0, 0)
        });
        scopePage.Controls.Add(scope);

        var identity = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(6) };
        identity.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        userName.Text = Environment.UserName;
        Row(identity, "User's Name", userName);
        Row(identity, "Device Type", deviceType);
        Row(identity, "Client Type", clientType);
        var clientChoice = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        clientChoice.Controls.AddRange(new Control[] { newClient, existingClient });
        Row(identity, "Client registration", clientChoice);
        Row(identity, "Company name (new)", companyName);
        Row(identity, "Client / company code (existing)", companyCode);
        var assigned = new Label
        {
            Text = Value("clientName").Length > 0 ? "Assigned client: " + Value("clientName") : "",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(6)
        };
        identityPage.AutoScroll = true;
        identityPage.Controls.Add(identity);
        identityPage.Controls.Add(assigned);
        if (Value("clientId").Length > 0 || !SelfService)
        {
            existingClient.Checked = true;
            newClient.Enabled = false;
            clientType.SelectedIndex = Value("clientType") == "business" ? 1 : 0;
            clientType.Enabled = !SelfService || Value("clientType").Length == 0;
        }
        else
        {
            newClient.Checked = true;
        }
        RefreshFields();
        newClient.CheckedChanged += delegate { RefreshFields(); };
        clientType.SelectedIndexChanged += delegate { RefreshFields(); };

        var access = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(8)
        };
        access.Controls.Add(new Label
        {
            Text = "Optional permissions for this Windows user",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold)
        });
        access.Controls.Add(new Label
        {
            Text = "Off for new installs. Leave this unchecked to retain existing settings on reinstall. "
                + "All Users shares program files only; permissions apply to the Windows account performing this setup.",
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Margin = new Padding(3, 10, 3, 12)
        });
        access.Controls.Add(configureAccess);
        access.Controls.Add(allowUnattended);
        access.Controls.Add(allowFiles);
        access.Controls.Add(new Label
        {
            Text = "Authorised administrators may support this signed-in desktop and manage files inside the approved folder without asking again. "
                + "File actions include upload, list, copy, move and recoverable delete.",
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Margin = new Padding(3, 8, 3, 8)
        });
        Button chooseFolder = new Button { Text = "Choose approved file folder...", AutoSize = true, Enabled = false };
        access.Controls.Add(chooseFolder);
        fileFolder.Width = 510;
        fileFolder.Text = "No folder selected";
        access.Controls.Add(fileFolder);
        access.Controls.Add(new Label
        {
            Text = "Sessions remain visible, last up to 15 minutes and stop at lock/sign-out. This does not grant Windows sign-in-screen or UAC access. "
                + "File access stays within your chosen folder, uses your account permissions, never overwrites existing files, and can be revoked "
                + "in the agent's Control Settings tab. Consent applies to your currently enrolled device and server only.",
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Margin = new Padding(3, 12, 3, 8)
        });
        accessPage.Controls.Add(access);
        configureAccess.CheckedChanged += delegate
        {
            allowUnattended.Enabled = configureAccess.Checked;
            allowFiles.Enabled = configureAccess.Checked && allowUnattended.Checked;
            chooseFolder.Enabled = configureAccess.Checked && allowFiles.Checked;
        };
        allowUnattended.CheckedChanged += delegate
        {
            if (!allowUnattended.Checked)
                allowFiles.Checked = false;
            allowFiles.Enabled = configureAccess.Checked && allowUnattended.Checked;
        };
        allowFiles.CheckedChanged += delegate
        {
            chooseFolder.Enabled = configureAccess.Checked && allowFiles.Checked;
        };
        chooseFolder.Click += delegate
        {
            using (FolderBrowserDialog folderChooser = new FolderBrowserDialog
            {
                Description = "Choose the local folder approved for unattended file operations"
            })
                if (folderChooser.ShowDialog(this) == DialogResult.OK)
                    try
                    {
                        fileFolder.Text = FileAccessPolicy.ValidateRoot(folderChooser.SelectedPath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, Text);
                    }
        };
        access.Resize += delegate
        {
            int width = Math.Max(200, accessPage.ClientSize.Width - 40);
            foreach (Control child in access.Controls)
                child.MaximumSize = new Size(width, 0);
        };
        pages.Controls.Add(accessPage);
        pages.Controls.Add(identityPage);
        pages.Controls.Add(scopePage);
        scopePage.BringToFront();

        Action<int> showPage = delegate(int number)
        {
            page = number;
            scopePage.Visible = number == 0;
            identityPage.Visible = number == 1;
            accessPage.Visible = number == 2;
            if (number == 0)
                scopePage.BringToFront();
            else if (number == 1)
                identityPage.BringToFront();
            else
                accessPage.BringToFront();
        };
        showPage(0);
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20)
        };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { back, next });
        bottom.Controls.Add(consent);
        bottom.Controls.Add(status);
        bottom.Controls.Add(buttons);
        Controls.Add(pages);
        Controls.Add(bottom);
        Controls.Add(progress);
        bottom.Resize += delegate
        {
            int width = Math.Max(200, bottom.ClientSize.Width - 48);
            consent.MaximumSize = status.MaximumSize = new Size(width, 0);
        };

        back.Click += delegate
        {
            if (page == 2)
            {
                showPage(1);
                back.Enabled = true;
                next.Text = "Next";
            }
            else
            {
                showPage(0);
                back.Enabled = false;
                next.Text = "Next";
            }
        };
        next.Click += async delegate
        {
            bool shared = false;
            bool applyAccess = false;
            bool unattendedAllowed = false;
            bool filesAllowed = false;
            string approvedFolder = "";
            Progress<Tuple<int, string>> updates =
                new Progress<Tuple<int, string>>(delegate(Tuple<int, string> update)
                {
                    progress.Value = Math.Max(0, Math.Min(100, update.Item1));
                    status.Text = update.Item2;
                });
            if (page == 0)
            {
                showPage(1);
                back.Enabled = true;
                next.Text = "Next";
                return;
            }
            if (string.IsNullOrWhiteSpace(userName.Text))
            {
                status.Text = "Enter the user's name.";
                return;
            }
            if (deviceType.SelectedIndex == 1 && clientType.SelectedIndex != 1)
            {
                status.Text = "Select Business for a corporate device.";
                return;
            }
            if (SelfService && newClient.Checked && clientType.SelectedIndex == 1 && string.IsNullOrWhiteSpace(companyName.Text))
            {
                status.Text = "Enter the company name.";
                return;
            }
            if (SelfService && !newClient.Checked && Value("clientId").Length == 0 && string.IsNullOrWhiteSpace(companyCode.Text))
            {
                status.Text = "Enter the client code supplied by your technician.";
                return;
            }
            if (page == 1)
            {
                showPage(2);
                next.Text = "Install";
                return;
            }
            if (configureAccess.Checked && (allowFiles.Checked))
                try
                {
                    FileAccessPolicy.ValidateRoot(fileFolder.Text);
                }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                    return;
                }
            if (!consent.Checked)
            {
                status.Text = "Confirm monitoring installation first.";
                return;
            }
            if (SelfService)
                config["registration"] = new
                {
                    userName = userName.Text.Trim(),
                    deviceType = deviceType.SelectedIndex == 1 ? "corporate" : "personal",
                    clientType = clientType.SelectedIndex == 1 ? "business" : "residential",
                    newClient = newClient.Checked,
                    companyName = companyName.Text.Trim(),
                    companyCode = companyCode.Text.Trim()
                };
            config["deviceUser"] = Environment.UserName;
            busy = true;
            next.Enabled = false;
            back.Enabled = false;
            pages.Enabled = false;
            consent.Enabled = false;
            shared = allUsers.Checked;
            applyAccess = configureAccess.Checked;
            unattendedAllowed = allowUnattended.Checked;
            filesAllowed = allowFiles.Checked;
            approvedFolder = fileFolder.Text;
            try
            {
                TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
                Thread installThread = new Thread(delegate()
                {
                    try
                    {
                        string result = install(delegate(int number, string message)
                        {
                            ((IProgress<Tuple<int, string>>)updates).Report(Tuple.Create(number, message));
                        }, shared);
                        if (applyAccess && saveAccess != null)
                            saveAccess(unattendedAllowed, filesAllowed, approvedFolder);
                        completion.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        completion.SetException(ex);
                    }
                });
                installThread.SetApartmentState(ApartmentState.STA);
                installThread.Start();
                await completion.Task;
                busy = false;
                MessageBox.Show(
                    this,
                    "MireVio Agent is installed. Open it from Start or the notification area. If this setup ran elevated, sign in again or start the agent as your normal Windows user.",
                    Text);
                Close();
            }
            catch (Exception ex)
            {
                busy = false;
                pages.Enabled = true;
                next.Enabled = true;
                back.Enabled = true;
                consent.Enabled = true;
                status.Text = "Installation did not complete.";
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    private void RefreshFields()
    {
        bool business = clientType.SelectedIndex == 1;
        companyName.Enabled = SelfService && newClient.Checked && business;
        companyCode.Enabled = SelfService && existingClient.Checked && Value("clientId").Length == 0;
    }
}
