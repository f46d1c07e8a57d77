/*
 * Enables visual styles and runs the main form on an STA thread until the form closes.
 */
using System;
using System.Windows.Forms;
using MLPA_Sample_Anonymiser_Support_Tool.UI;

namespace MLPA_Sample_Anonymiser_Support_Tool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
