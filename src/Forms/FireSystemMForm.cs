/*
 * Adds developer tools to the server settings window: a button loads a schema from a chosen .xsd
 * file, and a view shows and edits the NLS sources of the current schema context. The view is
 * filled at construction and again after each load. Edits reach the schema context only when Apply
 * is pressed.
 */
using System;
using System.Windows.Forms;

namespace MideDex.UniConfig.Forms
{
    /// <summary>
    /// The main window in developer mode: the server settings, a schema loaded from a file and the
    /// NLS sources of the current schema.
    /// </summary>
    class FireSystemMForm : ServerConfigForm
    {
        private Button loadSchemaButton;
        private NlsView nlsView;
        private Button applyNlsButton;

        public FireSystemMForm()
        {
            InitializeComponent();
            nlsView.Sources = Program.FireSystem.SchemaContext.Nls.Sources;
        }

        private void loadSchemaButton_Click(object sender, EventArgs e)
        {
            var dialog = Program.OpenFile("Choose the schema", "xsd", "XML Schema Files (*.xsd)|*.xsd|All Files (*.*)|*.*");
            // Cancelling the dialog leaves the current schema and the view as they are.
            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            Program.FireSystem.LoadSchema(dialog.FileName);
            nlsView.Sources = Program.FireSystem.SchemaContext.Nls.Sources;
        }

        private void applyNlsButton_Click(object sender, EventArgs e)
        {
            Program.FireSystem.SchemaContext.Nls.Sources = nlsView.Sources;
        }

        private void InitializeComponent()
        {
            this.loadSchemaButton = new System.Windows.Forms.Button();
            this.nlsView = new MideDex.UniConfig.Forms.NlsView();
            this.applyNlsButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // loadSchemaButton
            // 
            this.loadSchemaButton.Location = new System.Drawing.Point(12, 110);
            this.loadSchemaButton.Name = "loadSchemaButton";
            this.loadSchemaButton.Size = new System.Drawing.Size(120, 24);
            this.loadSchemaButton.TabIndex = 4;
            this.loadSchemaButton.Text = "Load schema...";
            this.loadSchemaButton.Click += new System.EventHandler(this.loadSchemaButton_Click);
            // 
            // nlsView
            // 
            this.nlsView.Location = new System.Drawing.Point(12, 145);
            this.nlsView.Name = "nlsView";
            this.nlsView.Size = new System.Drawing.Size(408, 120);
            this.nlsView.TabIndex = 5;
            // 
            // applyNlsButton
            // 
            this.applyNlsButton.Location = new System.Drawing.Point(320, 275);
            this.applyNlsButton.Name = "applyNlsButton";
            this.applyNlsButton.Size = new System.Drawing.Size(100, 24);
            this.applyNlsButton.TabIndex = 6;
            this.applyNlsButton.Text = "Apply";
            this.applyNlsButton.Click += new System.EventHandler(this.applyNlsButton_Click);
            // 
            // FireSystemMForm
            // 
            this.ClientSize = new System.Drawing.Size(440, 310);
            this.Controls.Add(this.loadSchemaButton);
            this.Controls.Add(this.nlsView);
            this.Controls.Add(this.applyNlsButton);
            this.Name = "FireSystemMForm";
            this.ResumeLayout(false);
        }
    }
}
