using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points Mono's registry and the stand-ins' files at a temporary folder, and runs the Windows
    /// Forms program's start with each form that opens handed to the test once.
    /// </summary>
    internal static class Setup
    {
        private static readonly string sDir = Path.Combine(Path.GetTempPath(), "routebysender-tests-" + Guid.NewGuid().ToString("N"));

        static Setup()
        {
            Directory.CreateDirectory(sDir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(sDir, "registry"));
        }

        /// <summary>
        /// Replaces the configuration: string arrays are multi-string values, anything else a string.
        /// </summary>
        public static void Registry(params object[] namesAndValues)
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GarnoVo\RouteBySender", false);
            using (RegistryKey sk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GarnoVo\RouteBySender"))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    sk.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        public static object ReadRegistry(string sName)
        {
            using (RegistryKey sk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GarnoVo\RouteBySender"))
            {
                return (sk == null) ? null : sk.GetValue(sName);
            }
        }

        public static string Write(string sName, params string[] sLines)
        {
            string sPath = Path.Combine(sDir, sName);
            System.IO.File.WriteAllLines(sPath, sLines);
            return sPath;
        }

        /// <summary>
        /// Writes the file that a stand-in's setting names, or unsets the setting for null lines.
        /// </summary>
        public static void File(string sSetting, params string[] sLines)
        {
            Environment.SetEnvironmentVariable(sSetting, (sLines == null) ? null : Write(sSetting, sLines));
        }

        /// <summary>
        /// A user in a static group, a user that a dynamic group's filter takes, a group inside a
        /// group, a user in no group, and the groups.
        /// </summary>
        public static readonly string[] Ldif = {
            "dn: CN=Alice,OU=Users,DC=corp,DC=example", "objectClass: top", "objectClass: user",
            "proxyAddresses: SMTP:alice@corp.example", "proxyAddresses: smtp:a.smith@corp.example",
            "memberOf: CN=Static,OU=Groups,DC=corp,DC=example", "",
            "dn: CN=Bob,OU=Users,DC=corp,DC=example", "objectClass: user", "department: Sales",
            "proxyAddresses: SMTP:bob@corp.example", "",
            "dn: CN=Team,OU=Groups,DC=corp,DC=example", "objectClass: group",
            "proxyAddresses: SMTP:team@corp.example", "memberOf: CN=Parent,OU=Groups,DC=corp,DC=example", "",
            "dn: CN=Carol,OU=Users,DC=corp,DC=example", "objectClass: user", "proxyAddresses: SMTP:carol@corp.example", "",
            "dn: CN=Static,OU=Groups,DC=corp,DC=example", "objectClass: group", "",
            "dn: CN=Dynamic,OU=Groups,DC=corp,DC=example", "objectClass: group", "",
            "dn: CN=Parent,OU=Groups,DC=corp,DC=example", "objectClass: group" };

        public static readonly string[] GroupsDN = {
            "CN=Static,OU=Groups,DC=corp,DC=example", "CN=Dynamic,OU=Groups,DC=corp,DC=example", "CN=Parent,OU=Groups,DC=corp,DC=example" };

        /// <summary>
        /// Starts the program and hands each form to onForm once, when it is first on top: from the
        /// form's own message loop, so that a modal box it opens gets its turn too.
        /// </summary>
        public static void RunProgram(Action<Form> onForm)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                var seen = new System.Collections.Generic.List<Form>();
                int nTicks = 0;
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    Form form = (Application.OpenForms.Count > 0) ? Application.OpenForms[Application.OpenForms.Count - 1] : null;
                    if ((form != null) && !seen.Contains(form) && form.Visible)
                    {
                        seen.Add(form);
                        form.BeginInvoke(new Action(() =>
                        {
                            try { onForm(form); }
                            catch (Exception ex) { error = error ?? ex; nTicks = 1000; }
                        }));
                    }
                    if (++nTicks > 300)
                    {
                        error = error ?? new TimeoutException("the program did not end");
                        foreach (Form open in new System.Collections.ArrayList(Application.OpenForms)) open.Close();
                    }
                };
                timer.Start();
                try { typeof(WindowsApplication1.Form10).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception ex) { error = error ?? ex; }
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw new Exception("in the program", error);
        }

        public static T Find<T>(Form form, string sName) where T : Control
        {
            return (T)form.Controls.Find(sName, true)[0];
        }
    }
}
