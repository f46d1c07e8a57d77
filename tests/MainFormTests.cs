/*
 * Drives MainForm without showing it: adds two generated files, marks the first as Reference,
 * anonymises into a new temp folder, then checks each copy's file name and SMPL text and that both
 * sources are byte-for-byte unchanged.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MLPA_Sample_Anonymiser_Support_Tool.File;
using MLPA_Sample_Anonymiser_Support_Tool.UI;
using Xunit;

namespace MLPA_Sample_Anonymiser_Support_Tool.Tests
{
    public class MainFormTests
    {
        static string SampleName(string path) => FSAFileTests.Find(new FSAFile(new FileInfo(path)), "SMPL").Text;

        [Fact]
        public void AnonymiseWritesCopiesNamedByType()
        {
            string first = FSAFileTests.WriteAbif("Patient A"), second = FSAFileTests.WriteAbif("Patient B");
            byte[] firstBytes = System.IO.File.ReadAllBytes(first), secondBytes = System.IO.File.ReadAllBytes(second);
            // A fresh random folder keeps copies from earlier runs from being read here.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

            using (MainForm form = new MainForm())
            {
                form.AddFiles(new[] { first, second });
                // The grid is the form's only DataGridView, and column 2 holds the type.
                form.Controls.OfType<DataGridView>().Single().Rows[0].Cells[2].Value = SampleType.Reference;
                form.Anonymise(folder);
            }

            Assert.Equal("Reference_1", SampleName(Path.Combine(folder, "Reference_1.fsa")));
            Assert.Equal("Sample_2", SampleName(Path.Combine(folder, "Sample_2.fsa")));
            Assert.Equal(firstBytes, System.IO.File.ReadAllBytes(first));
            Assert.Equal(secondBytes, System.IO.File.ReadAllBytes(second));
        }
    }
}
