/*
 * Lists chosen FSA files with their sample names and an editable sample type, then writes renamed
 * copies into a chosen folder. AddFiles keeps each parsed FSAFile in its row's Tag, and Anonymise
 * reads it back from there. Each copy's SMPL text and file name become its type plus its 1-based
 * row number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MLPA_Sample_Anonymiser_Support_Tool.File;

namespace MLPA_Sample_Anonymiser_Support_Tool.UI
{
    public class MainForm : Form
    {
        /// <summary>
        /// User-added rows are off, so each row is one loaded file with a Tag, which Anonymise
        /// casts and writes without checking.
        /// </summary>
        DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

        public MainForm()
        {
            Text = "MLPA Sample Anonymiser Support Tool";

            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "File", ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sample name", ReadOnly = true });
            // Anonymise reads this column, index 2, as the name prefix; its items are every
            // SampleType value.
            DataGridViewComboBoxColumn type = new DataGridViewComboBoxColumn { HeaderText = "Sample type", ValueType = typeof(SampleType) };
            type.Items.AddRange(Enum.GetValues(typeof(SampleType)).Cast<object>().ToArray());
            grid.Columns.Add(type);

            Button add = new Button { Text = "Add files...", Dock = DockStyle.Top };
            add.Click += (sender, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = "FSA files (*.fsa)|*.fsa|All files (*.*)|*.*" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        AddFiles(dialog.FileNames);
            };

            Button anonymise = new Button { Text = "Anonymise...", Dock = DockStyle.Bottom };
            anonymise.Click += (sender, e) =>
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        Anonymise(dialog.SelectedPath);
                        MessageBox.Show(this, grid.Rows.Count + " files written to " + dialog.SelectedPath);
                    }
            };

            // The grid is added first so the docked buttons take their edges before it fills the rest.
            Controls.Add(grid);
            Controls.Add(add);
            Controls.Add(anonymise);
        }

        public void AddFiles(IEnumerable<string> paths)
        {
            foreach (string path in paths)
            {
                // A file that fails to load is reported and skipped; later paths in the list are
                // still loaded.
                try
                {
                    FSAFile file = new FSAFile(new FileInfo(path));
                    // Values follow column order; a file with no SMPL entry shows an empty name,
                    // and every file starts as Sample.
                    int row = grid.Rows.Add(file.SourceFile.Name, SampleName(file)?.Text ?? "", SampleType.Sample);
                    grid.Rows[row].Tag = file;
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, e.Message);
                }
            }
        }

        public void Anonymise(string folder)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                // For example, the first row set to Reference gives Reference_1; the row number
                // keeps names distinct within one run.
                string name = row.Cells[2].Value + "_" + (row.Index + 1);
                FSAFile file = (FSAFile)row.Tag;
                // The rename changes the FSAFile kept in the Tag, and a file without SMPL is still
                // written under the new name.
                SampleName(file)?.UpdateString(name);
                file.WriteFile(new FileInfo(Path.Combine(folder, name + ".fsa")));
            }
        }

        static FSAFile.FSADirectoryEntry SampleName(FSAFile file)
            => file.Entries.FirstOrDefault(x => x.Name == "SMPL");
    }
}
