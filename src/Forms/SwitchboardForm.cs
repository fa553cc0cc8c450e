/*
 * Lets the user pick one of the two fire systems. A button click stores the choice in
 * CurrentSystem and closes the window. The caller reads CurrentSystem once the window is closed,
 * and null there means the window was closed without a choice.
 */
using System;
using System.Windows.Forms;

namespace MideDex.UniConfig.Forms
{
    /// <summary>
    /// The first window: one button per fire system. Closed without a choice, it leaves
    /// CurrentSystem null.
    /// </summary>
    class SwitchboardForm : Form
    {
        private Button system7000MButton;
        private Button system70001MCButton;

        public SwitchboardForm()
        {
            InitializeComponent();
        }

        public FireSystemTypes? CurrentSystem { get; private set; }

        private void Choose(FireSystemTypes system)
        {
            // The choice is set before Close, so it is already in place when the dialog returns.
            CurrentSystem = system;
            Close();
        }

        private void system7000MButton_Click(object sender, EventArgs e)
        {
            Choose(FireSystemTypes.S7000M);
        }

        private void system70001MCButton_Click(object sender, EventArgs e)
        {
            Choose(FireSystemTypes.S70001MC);
        }

        private void InitializeComponent()
        {
            this.system7000MButton = new System.Windows.Forms.Button();
            this.system70001MCButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // system7000MButton
            // 
            this.system7000MButton.Location = new System.Drawing.Point(20, 20);
            this.system7000MButton.Name = "system7000MButton";
            this.system7000MButton.Size = new System.Drawing.Size(160, 60);
            this.system7000MButton.TabIndex = 0;
            this.system7000MButton.Text = "System 7000M";
            this.system7000MButton.Click += new System.EventHandler(this.system7000MButton_Click);
            // 
            // system70001MCButton
            // 
            this.system70001MCButton.Location = new System.Drawing.Point(200, 20);
            this.system70001MCButton.Name = "system70001MCButton";
            this.system70001MCButton.Size = new System.Drawing.Size(160, 60);
            this.system70001MCButton.TabIndex = 1;
            this.system70001MCButton.Text = "System 7000-1MC";
            this.system70001MCButton.Click += new System.EventHandler(this.system70001MCButton_Click);
            // 
            // SwitchboardForm
            // 
            this.ClientSize = new System.Drawing.Size(380, 100);
            this.Controls.Add(this.system7000MButton);
            this.Controls.Add(this.system70001MCButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "SwitchboardForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Choose the fire system";
            this.ResumeLayout(false);
        }
    }
}
