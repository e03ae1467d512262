using System;
using System.Windows.Forms;
using Microsoft.Win32;
namespace WindowsApplication1
{
    /// <summary>
    /// The program's start: the accepted-domains dialog first, then the test window as the main
    /// window. The registry helpers serve both forms, under the key that Form10 reads.
    /// </summary>
    static class Program
    {
        public static string sAppName = "RouteBySender";
        private static string sSubKey = @"SOFTWARE\GarnoVo\RouteBySender";
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (Form11 frm = new Form11())
            {
                frm.ShowDialog();
            }
            Application.Run(new Form10());
        }
        /// <summary>
        /// Reads a value under HKLM as a string. A multi-string value is joined with
        /// Environment.NewLine; a missing key or value reads as an empty string.
        /// </summary>
        public static string ReadReg(string KeyName)
        {
            string sValue = string.Empty;
            try
            {
                RegistryKey sk = Registry.LocalMachine.OpenSubKey(sSubKey);
                if (sk != null)
                {
                    object oValue = sk.GetValue(KeyName);
                    if (oValue is string[])
                    {
                        sValue = string.Join(Environment.NewLine, (string[])oValue);
                    }
                    else if (oValue != null)
                    {
                        sValue = oValue.ToString();
                    }
                    sk.Close();
                }
            }
            catch { }
            return sValue;
        }
        /// <summary>
        /// Writes a multi-string value under HKLM, creating the key when it is missing.
        /// </summary>
        public static void WriteReg(string KeyName, string[] sValues)
        {
            try
            {
                RegistryKey sk = Registry.LocalMachine.CreateSubKey(sSubKey);
                sk.SetValue(KeyName, sValues, RegistryValueKind.MultiString);
                sk.Close();
            }
            catch { }
        }
    }
}
