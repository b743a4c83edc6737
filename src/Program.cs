/*
 * Entry point: sets up Windows Forms rendering and code-page encodings, then runs MainForm.
 */
using System;
using System.Windows.Forms;

namespace ThiepGenerator
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Makes legacy code-page encodings available through Encoding.GetEncoding.
            System.Text.Encoding.RegisterProvider(
                System.Text.CodePagesEncodingProvider.Instance);

            Application.Run(new MainForm());
        }
    }
}
