/*
 * Shows the installer window: a heading, a description, a log box and Install, Uninstall and Close
 * buttons, all labelled with text resolved for the current UI culture. Install and Uninstall call
 * Installation, print every returned line into the log box and report the outcome in a message
 * box. After each run the Uninstall button is shown or hidden according to
 * InstallerInstallState.IsInstalled.
 */
namespace Setup;
using LockBox.Installer.Core;

internal sealed class MainForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Resolved once and passed to every Installation call, so the log lines share the window's
    /// language.
    /// </summary>
    private readonly InstallerUiText text;
    private readonly System.Windows.Forms.Button uninstallButton;
    private readonly System.Windows.Forms.TextBox logTextBox = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
        Dock = System.Windows.Forms.DockStyle.Fill,
    };

    public MainForm(bool runUninstallOnLoad)
    {
        this.text = InstallerUiLocalization.Resolve(System.Globalization.CultureInfo.CurrentUICulture.Name);
        this.Text = this.text.WindowTitle;
        this.Width = 720;
        this.Height = 420;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

        var headingLabel = new System.Windows.Forms.Label
        {
            Text = this.text.Heading,
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 36,
            Font = new System.Drawing.Font(
                this.Font.FontFamily,
                14,
                System.Drawing.FontStyle.Bold),
        };

        var descriptionLabel = new System.Windows.Forms.Label
        {
            Text = this.text.Description,
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 54,
        };

        var buttonPanel = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Height = 52,
            Padding = new System.Windows.Forms.Padding(8),
        };

        var closeButton = new System.Windows.Forms.Button
        {
            Text = this.text.CloseButton,
            Width = 110,
            Height = 32,
        };
        closeButton.Click += (_, _) => this.Close();

        this.uninstallButton = new System.Windows.Forms.Button
        {
            Text = this.text.UninstallButton,
            Width = 180,
            Height = 32,
        };
        this.uninstallButton.Click += (_, _) => this.Uninstall();
        // This must come after the assignment above because it reads the field. When nothing is
        // installed, the button starts hidden and disabled.
        this.UpdateUninstallButton();

        var installButton = new System.Windows.Forms.Button
        {
            Text = this.text.InstallButton,
            Width = 110,
            Height = 32,
        };
        installButton.Click += (_, _) => this.Install();

        // With RightToLeft flow the first control added sits rightmost, so the row reads Install,
        // Uninstall, Close from left to right.
        buttonPanel.Controls.Add(closeButton);
        buttonPanel.Controls.Add(this.uninstallButton);
        buttonPanel.Controls.Add(installButton);

        // Docking runs from the last control added to the first. The heading takes the top, the
        // description sits below it, the button panel takes the bottom, and the log box fills the
        // space that remains.
        this.Controls.Add(this.logTextBox);
        this.Controls.Add(buttonPanel);
        this.Controls.Add(descriptionLabel);
        this.Controls.Add(headingLabel);

        if (runUninstallOnLoad)
        {
            // Shown fires once the window is first displayed, so the log and the message box
            // appear over a visible window.
            this.Shown += (_, _) => this.Uninstall();
        }
    }

    private void Install()
    {
        this.logTextBox.Clear();
        // AppContext.BaseDirectory is the folder this installer runs from, which is where the
        // files to copy are taken from.
        var result = Installation.Install(
            System.AppContext.BaseDirectory,
            System.Globalization.CultureInfo.CurrentUICulture.Name,
            this.text);
        this.AppendMessages(result);
        this.UpdateUninstallButton();

        if (result.Success)
        {
            System.Windows.Forms.MessageBox.Show(this, this.text.InstallSuccess, this.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        else
        {
            System.Windows.Forms.MessageBox.Show(this, this.text.InstallFailure, this.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    private void Uninstall()
    {
        this.logTextBox.Clear();
        var result = Installation.Uninstall(this.text);
        this.AppendMessages(result);
        this.UpdateUninstallButton();

        // On failure the whole log becomes the message box text, whereas Install shows only its
        // fixed failure sentence.
        var message = result.Success
            ? this.text.UninstallSuccess
            : string.Join(
                System.Environment.NewLine,
                result.Messages);

        System.Windows.Forms.MessageBox.Show(
            this,
            message,
            this.Text,
            System.Windows.Forms.MessageBoxButtons.OK,
            result.Success ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
    }

    private void AppendMessages(InstallerResult result)
    {
        foreach (var message in result.Messages)
        {
            this.logTextBox.AppendText(message + System.Environment.NewLine);
        }
    }

    private void UpdateUninstallButton()
    {
        var installed = InstallerInstallState.IsInstalled();
        this.uninstallButton.Enabled = installed;
        this.uninstallButton.Visible = installed;
    }
}
