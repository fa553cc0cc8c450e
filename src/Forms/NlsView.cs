/*
 * Shows a grid of localization sources, one row per source, where the user removes sources and
 * chooses which language each one supplies, and can save the merged result as JSON. The list
 * `sources` is the only state: the property setter, the remove buttons and the context menu items
 * each change it and then call `UpdateNlsList`, which throws away every child control and builds
 * the grid again. Radio buttons and remove buttons store their row number in `Tag`, and their
 * handlers use it to find the matching entry in `sources`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.ComponentModel;
using System.Collections;
using System.Drawing;

using System.IO;
using static MideDex.UniConfig.Nls;
using Newtonsoft.Json;

namespace MideDex.UniConfig.Forms
{
    class NlsView : TableLayoutPanel
    {
        private IContainer components;
        private ContextMenuStrip contextMenuStrip1;
        private SaveFileDialog saveFileDialog1;
        private ToolStripMenuItem saveAsMenuItem;
        private ToolStripSeparator toolStripSeparator1;

        /// <summary>
        /// The row number stored in each button's Tag is this list's index, so any change to the
        /// list must be followed by UpdateNlsList so that the tags are renumbered.
        /// </summary>
        private List<Source> sources = new List<Source>();


        public NlsView()
        {
            InitializeComponent();

            // Double buffering helps reduce flickering during resize
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        }

        /// <summary>
        /// Hidden keeps the designer from writing the source list into generated code.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IEnumerable<Source> Sources
        {
            get { return sources; }
            set
            {
                // ToList builds a new list, so later adds and removes here leave the caller's
                // sequence alone; null gives an empty grid.
                sources = value != null ? value.ToList() : new List<Source>();
                UpdateNlsList();
            }
        }

        private static string GetSourceLabel(Source source)
        {
            switch (source.type)
            {
                case SourceTypes.ActiveSchema:
                    return "Current Schema";
                case SourceTypes.Internal:
                    return "Internal";
                default:
                    // Any other type is treated as a file path; if sourceObject is not a string,
                    // the label text comes out null.
                    return Path.GetFileName(source.sourceObject as string);
            }
        }

        private void UpdateNlsList()
        {
            int nSources = sources.Count;
            string[] languages = null;
            Dictionary<int, List<RadioButton>> radios;
            Font smallerFont;
            int i;

            // gather all available languages

            HashSet<string> languageSet = new HashSet<string>();

            // Languages from all sources merge into one set, so a language offered by two sources
            // gets one column, not two.
            foreach(Source src in sources)
                foreach(var lang in src.availableLanguages)
                    languageSet.Add(lang);

            languages = languageSet.ToArray();

            // build dictionary of radio buttons sorted by languages

            radios = new Dictionary<int, List<RadioButton>>();

            for(i=0; i<languages.Length; i++)
                radios[i] = new List<RadioButton>();

            // source and language picking controls

            smallerFont = new Font(Font.FontFamily, Font.Size - 2);

            SuspendLayout();

            Controls.Clear();

            // Column 0 holds the remove button, column 1 the label, and column 2 onward one column
            // per language; three sources offering two distinct languages give 3 rows and 4
            // columns.
            RowCount = nSources;
            ColumnCount = 2 + languages.Length;

            CellBorderStyle = TableLayoutPanelCellBorderStyle.Inset;

            i = 0;

            foreach (Source source in sources)
            {
                var removeSourceButton = new Button {
                    Text = "X",
                    Font = smallerFont,
                    ForeColor = Color.DarkRed,
                    Size = new Size(17, 17),
                    TextAlign = ContentAlignment.TopCenter,
                    TabStop = true,
                    Tag = i
                };

                removeSourceButton.Click += new EventHandler(this.EraseButton_Click);
                
                Controls.Add(removeSourceButton, 0, i);

                Controls.Add(new Label() {
                    Text = GetSourceLabel(source),
                    TextAlign = ContentAlignment.MiddleLeft
                }, 1, i);

                int j = 0;

                foreach(string lang in languages)
                {
                    // selectedLanguages holds positions in this source's own availableLanguages,
                    // not names, so the index is looked up for each source.
                    int idx = source.availableLanguages.IndexOf(lang);

                    bool check = idx >= 0 &&
                                 source.selectedLanguages != null &&
                                 source.selectedLanguages.Contains(idx);

                    var radio = new RadioButton
                    {
                        Text = lang,
                        AutoSize = true,
                        Enabled = idx >= 0,
                        Checked = check,
                        Tag = i
                    };

                    // The handler is attached after Checked is set in the initializer, so building
                    // the grid does not call SelectLanguage.
                    radio.CheckedChanged += new EventHandler(this.Radio_CheckedChanged);
                    
                    radios[j].Add(radio); 

                    j++;
                }

                i++;
            }

            foreach(var entry in radios)
            {
                var panel = new FlowLayoutPanel()
                {
                    FlowDirection = FlowDirection.TopDown,
                    AutoSize = true
                };

                foreach(var radio in entry.Value)
                    panel.Controls.Add(radio);

                // Each language gets one top-down panel that spans every row. All of that
                // language's radio buttons share this panel, and WinForms lets only one of them be
                // checked, so one source at most supplies each language.
                Controls.Add(panel, entry.Key + 2, 0);
                SetRowSpan(panel, RowCount);
            }

            ResumeLayout();
        }

        /// <summary>
        /// Checking a radio also unchecks the other radio in the same panel, so this runs twice:
        /// once to select the language on the new source and once to deselect it on the old one.
        /// </summary>
        private void Radio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton radio = sender as RadioButton;

            if (radio != null)
            {
                object data = radio.Tag;

                if (data is int)
                {
                    int j = (int)data;

                    Source source = sources[j];

                    source.SelectLanguage(radio.Text, radio.Checked);
                    sources[j] = source;
                }
            }
        }

        private void EraseButton_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;

            if (button != null)
            {
                object data = button.Tag;

                if (data is int)
                {
                    int j = (int) data;

                    // Removing an entry shifts the indexes of later rows, which is why the grid is
                    // rebuilt at once.
                    sources.RemoveAt(j);

                    UpdateNlsList();
                }
            }
        }

        private void internalMenuItem_Click(object sender, EventArgs e)
        {
            // The context menu disables this item while an Internal source is already listed, so
            // this adds at most one.
            sources.Add(Source.GetInternal(Program.FireSystem.Id, false));
            UpdateNlsList();
        }

        private void schemaMenuItem_Click(object sender, EventArgs e)
        {
            sources.Add(Source.GetSchema(Program.FireSystem.SchemaContext.Schema, false));
            UpdateNlsList();
        }

        private void fileMenuItem_Click(object sender, EventArgs e)
        {
            // The dialog may return several files; each one becomes its own source row.
            var dlg = Program.OpenFile("Choose localization source", "nls", @"NLS Files (*.nls)|*.nls|JSON Files (*.json)|*.json|XML Schema Files (*.xsd)|*.xsd|All Files (*.*)|*.*", null);

            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            foreach (var fileName in dlg.FileNames)
                sources.Add(Source.GetExternal(fileName, false));

            UpdateNlsList();
        }

        private void saveAsMenuItem_Click(object sender, EventArgs e)
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                using (StreamWriter writer = File.CreateText(saveFileDialog1.FileName))
                {
                    JsonSerializer ser = new JsonSerializer();
                    // The merged output of Nls.Generate goes through Newtonsoft.Json with default
                    // settings; File.CreateText replaces any file that already exists.
                    ser.Serialize(writer, Nls.Generate(Sources));

                    writer.Close();
                }
            }
        }


        /// <summary>
        /// Items[0] and Items[1] are the Internal and Current Schema entries because of the order
        /// passed to AddRange in InitializeComponent, so reordering the menu must update these
        /// indexes.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            bool
                hasInternal = false,
                hasSchema = false;

            foreach(var source in Sources)
            {
                switch(source.type)
                {
                    case SourceTypes.ActiveSchema:
                        hasSchema = true;
                        break;

                    case SourceTypes.Internal:
                        hasInternal = true;
                        break;
                }
            }

            // enable/disable individual context menu items

            contextMenuStrip1.Items[0].Enabled = !hasInternal;
            contextMenuStrip1.Items[1].Enabled = !hasSchema;
        }


        /// <summary>
        /// components owns the context menu, so disposing it releases the menu along with this
        /// panel.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only the first two columns get explicit styles, a fixed 27-pixel column for the remove
        /// button and a default one for the label; the language columns that UpdateNlsList adds get
        /// no styles here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            System.Windows.Forms.ToolStripMenuItem internalMenuItem;
            System.Windows.Forms.ToolStripMenuItem schemaMenuItem;
            System.Windows.Forms.ToolStripMenuItem fileMenuItem;

            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();

            internalMenuItem = new ToolStripMenuItem();
            schemaMenuItem = new ToolStripMenuItem();
            fileMenuItem = new ToolStripMenuItem();

            // 
            // internalMenuItem
            // 
            
            internalMenuItem.Name = "internalMenuItem";
            internalMenuItem.Size = new System.Drawing.Size(159, 22);
            internalMenuItem.Text = "Internal";

            internalMenuItem.Click += new EventHandler(this.internalMenuItem_Click);

            // 
            // schemaMenuItem
            // 
            schemaMenuItem.Name = "schemaMenuItem";
            schemaMenuItem.Size = new System.Drawing.Size(159, 22);
            schemaMenuItem.Text = "Current Schema";

            schemaMenuItem.Click += new EventHandler(this.schemaMenuItem_Click);

            // 
            // fileMenuItem
            // 
            fileMenuItem.Name = "fileMenuItem";
            fileMenuItem.Size = new System.Drawing.Size(159, 22);
            fileMenuItem.Text = "File...";

            fileMenuItem.Click += new EventHandler(this.fileMenuItem_Click);

            // 
            // saveAsMenuItem
            // 
            this.saveAsMenuItem.Name = "saveAsMenuItem";
            this.saveAsMenuItem.Size = new System.Drawing.Size(159, 22);
            this.saveAsMenuItem.Text = "Save As...";

            this.saveAsMenuItem.Click += new EventHandler(this.saveAsMenuItem_Click);

            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(156, 6);

            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            internalMenuItem,
            schemaMenuItem,
            fileMenuItem,
            this.toolStripSeparator1,
            this.saveAsMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Opening += contextMenuStrip1_Opening;
            this.contextMenuStrip1.Size = new System.Drawing.Size(160, 98);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "nls";
            this.saveFileDialog1.Filter = "NLS files (*.nls)|*.nls|All Files (*.*)|*.*";
            this.saveFileDialog1.FilterIndex = 0;
            this.saveFileDialog1.Title = "Choose NLS file";
            // 
            // this
            //                 

            this.AllowDrop = true;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.MinimumSize = new System.Drawing.Size(100, 100);
            this.Padding = new System.Windows.Forms.Padding(0, 0, 25, 0);
            this.Size = new System.Drawing.Size(100, 100);
            this.TabStop = true;

            this.ColumnCount = 2;
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 27));
            ColumnStyles.Add(new ColumnStyle());

            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
