/*
 * Builds the window for finding duplicate files: pick a folder, scan it with one shared Finder,
 * list the duplicate groups, mark selected rows Keep or Delete, then apply. Scan runs the Finder's
 * two sequences to the end in order, loading files first and then checking duplicates, and updates
 * the status label on each yielded value. Each row carries its Item in Tag, so marking writes Save
 * straight onto the Finder's own items, and Apply calls ApplyChanges and rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DuplicateFinder
{
    public class MainForm : Form
    {
        Finder finder = new Finder();
        TextBox folderTextBox;
        ListView fileListView;
        Label statusLabel;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each control gets a Name so Controls.Find can reach it by name, as the tests do.
        /// </summary>
        void InitializeComponent()
        {
            folderTextBox = new TextBox();
            folderTextBox.Name = "folderTextBox";
            folderTextBox.Width = 300;
            fileListView = new ListView();
            fileListView.Name = "fileListView";
            fileListView.Dock = DockStyle.Fill;
            fileListView.View = View.Details;
            fileListView.FullRowSelect = true;
            fileListView.Columns.Add("Path", 400);
            fileListView.Columns.Add("Size");
            fileListView.Columns.Add("Group");
            fileListView.Columns.Add("Mark");
            statusLabel = new Label();
            statusLabel.Name = "statusLabel";
            statusLabel.Dock = DockStyle.Bottom;
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Top;
            panel.AutoSize = true;
            panel.Controls.Add(folderTextBox);
            AddButton(panel, "browseButton", "Browse...", browseButton_Click);
            AddButton(panel, "scanButton", "Scan", scanButton_Click);
            AddButton(panel, "keepButton", "Keep", delegate { Mark(true); });
            AddButton(panel, "deleteButton", "Delete", delegate { Mark(false); });
            AddButton(panel, "applyButton", "Apply", delegate { finder.ApplyChanges(); FillList(); });
            Controls.Add(fileListView);
            Controls.Add(panel);
            Controls.Add(statusLabel);
            Text = "DuplicateFinder";
            Width = 760;
            Height = 500;
        }

        void AddButton(Control parent, string name, string text, EventHandler click)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Click += click;
            parent.Controls.Add(button);
        }

        void browseButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                folderTextBox.Text = dialog.SelectedPath;
            }
        }

        void scanButton_Click(object sender, EventArgs e)
        {
            // The yielded value is unused; each step is only a chance to show the running folder
            // and file counts.
            foreach (int tick in finder.LoadFiles(folderTextBox.Text))
            {
                ShowStatus("Folders: " + finder.FolderCount + ", files: " + finder.FileCount);
            }
            foreach (int left in finder.CheckDuplicates())
            {
                ShowStatus("Size groups left to check: " + left);
            }
            FillList();
        }

        void ShowStatus(string text)
        {
            statusLabel.Text = text;
            // DoEvents pumps pending messages so the label repaints while the scan runs on the UI
            // thread.
            Application.DoEvents();
        }

        void FillList()
        {
            fileListView.Items.Clear();
            foreach (KeyValuePair<uint, List<Item>> group in finder.Duplicates)
            {
                foreach (Item item in group.Value)
                {
                    // The fourth cell stays blank until Mark writes into it at index 3.
                    ListViewItem row = new ListViewItem(new string[] { item.Path, item.Size.ToString(), group.Key.ToString(), "" });
                    row.Tag = item;
                    fileListView.Items.Add(row);
                }
            }
            statusLabel.Text = finder.Duplicates.Count + " groups, " + fileListView.Items.Count + " files";
        }

        /// <summary>
        /// True marks the selected rows Keep and false marks them Delete.
        /// </summary>
        void Mark(bool save)
        {
            foreach (ListViewItem row in fileListView.SelectedItems)
            {
                ((Item)row.Tag).Save = save;
                row.SubItems[3].Text = save ? "Keep" : "Delete";
            }
        }
    }
}
