/*
 * Shows the web server's address, the ports it tried and its port, and restarts the server on a
 * port picked in the up-down box. The window title is the current fire system's display name. Each
 * restart stops the server, sets the new port, starts it through Program and then reads all three
 * values back into the form.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace MideDex.UniConfig.Forms
{
    /// <summary>
    /// The main window: the server's address and ports, a restart on another port and the browser.
    /// Closing it ends the program.
    /// </summary>
    class ServerConfigForm : Form
    {
        private Label urlLabel;
        private TextBox urlTextBox;
        private Label portsLabel;
        private Label attemptedPortsLabel;
        private Label portLabel;
        private NumericUpDown portUpDown;
        private Button restartButton;
        private Button browserButton;

        public ServerConfigForm()
        {
            InitializeComponent();
            Text = Program.FireSystem.DisplayName;
            UpdateServerInfo();
        }

        private void UpdateServerInfo()
        {
            urlTextBox.Text = Program.WebServer.Url;
            // Ports are sorted in ascending order and joined with commas, so tried ports {8081,
            // 8080} show as "8080, 8081".
            attemptedPortsLabel.Text = string.Join(", ", Program.WebServer.AttemptedPorts.OrderBy(p => p));
            // NumericUpDown throws if the value falls outside MinPort..MaxPort, the limits set in
            // InitializeComponent.
            portUpDown.Value = Program.WebServer.Port;
        }

        private void restartButton_Click(object sender, EventArgs e)
        {
            // The server is stopped before its port is changed, and only then started again.
            Program.WebServer.Stop();
            Program.WebServer.Port = (int)portUpDown.Value;
            Program.StartServer();
            // The form is refreshed so it shows the URL, the tried ports and the port as they
            // stand after the restart.
            UpdateServerInfo();
        }

        private void browserButton_Click(object sender, EventArgs e)
        {
            Program.WebServer.LaunchBrowser();
        }

        private void InitializeComponent()
        {
            this.urlLabel = new System.Windows.Forms.Label();
            this.urlTextBox = new System.Windows.Forms.TextBox();
            this.portsLabel = new System.Windows.Forms.Label();
            this.attemptedPortsLabel = new System.Windows.Forms.Label();
            this.portLabel = new System.Windows.Forms.Label();
            this.portUpDown = new System.Windows.Forms.NumericUpDown();
            this.restartButton = new System.Windows.Forms.Button();
            this.browserButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.portUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // urlLabel
            // 
            this.urlLabel.Location = new System.Drawing.Point(12, 15);
            this.urlLabel.Name = "urlLabel";
            this.urlLabel.Size = new System.Drawing.Size(100, 20);
            this.urlLabel.Text = "Server URL:";
            // 
            // urlTextBox
            // 
            this.urlTextBox.Location = new System.Drawing.Point(120, 12);
            this.urlTextBox.Name = "urlTextBox";
            this.urlTextBox.ReadOnly = true;
            this.urlTextBox.Size = new System.Drawing.Size(300, 20);
            this.urlTextBox.TabIndex = 0;
            // 
            // portsLabel
            // 
            this.portsLabel.Location = new System.Drawing.Point(12, 45);
            this.portsLabel.Name = "portsLabel";
            this.portsLabel.Size = new System.Drawing.Size(100, 20);
            this.portsLabel.Text = "Ports tried:";
            // 
            // attemptedPortsLabel
            // 
            this.attemptedPortsLabel.Location = new System.Drawing.Point(120, 45);
            this.attemptedPortsLabel.Name = "attemptedPortsLabel";
            this.attemptedPortsLabel.Size = new System.Drawing.Size(300, 20);
            // 
            // portLabel
            // 
            this.portLabel.Location = new System.Drawing.Point(12, 75);
            this.portLabel.Name = "portLabel";
            this.portLabel.Size = new System.Drawing.Size(100, 20);
            this.portLabel.Text = "Port:";
            // 
            // portUpDown
            // 
            this.portUpDown.Location = new System.Drawing.Point(120, 72);
            this.portUpDown.Maximum = HttpWebServer.MaxPort;
            this.portUpDown.Minimum = HttpWebServer.MinPort;
            this.portUpDown.Name = "portUpDown";
            this.portUpDown.Size = new System.Drawing.Size(80, 20);
            this.portUpDown.TabIndex = 1;
            this.portUpDown.Value = HttpWebServer.DefaultPort;
            // 
            // restartButton
            // 
            this.restartButton.Location = new System.Drawing.Point(210, 70);
            this.restartButton.Name = "restartButton";
            this.restartButton.Size = new System.Drawing.Size(100, 24);
            this.restartButton.TabIndex = 2;
            this.restartButton.Text = "Restart server";
            this.restartButton.Click += new System.EventHandler(this.restartButton_Click);
            // 
            // browserButton
            // 
            this.browserButton.Location = new System.Drawing.Point(320, 70);
            this.browserButton.Name = "browserButton";
            this.browserButton.Size = new System.Drawing.Size(100, 24);
            this.browserButton.TabIndex = 3;
            this.browserButton.Text = "Open browser";
            this.browserButton.Click += new System.EventHandler(this.browserButton_Click);
            // 
            // ServerConfigForm
            // 
            this.ClientSize = new System.Drawing.Size(440, 110);
            this.Controls.Add(this.urlLabel);
            this.Controls.Add(this.urlTextBox);
            this.Controls.Add(this.portsLabel);
            this.Controls.Add(this.attemptedPortsLabel);
            this.Controls.Add(this.portLabel);
            this.Controls.Add(this.portUpDown);
            this.Controls.Add(this.restartButton);
            this.Controls.Add(this.browserButton);
            this.Name = "ServerConfigForm";
            ((System.ComponentModel.ISupportInitialize)(this.portUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
