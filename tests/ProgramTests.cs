/*
 * Drives the Windows Forms program through Setup.RunProgram, whose callback receives each form
 * that opens, message boxes included, and closes it or sets its DialogResult. Every test starts
 * from an accepted-domains file with two domains and the directory file. It then checks Form11's
 * comparison of server and saved domain lists, its Update button, the startup order and Form10's
 * group lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Windows Forms program from its start: Form11 as a dialog, then Form10 as the main window.
    /// </summary>
    public class ProgramTests
    {
        public ProgramTests()
        {
            Setup.File("STUB_ACCEPTED_DOMAINS", "example.org InternalRelay", "example.com Authoritative");
            Setup.File("STUB_DIRECTORY_LDIF", Setup.Ldif);
            Setup.Registry();
        }

        private static string[] Rows(Form form, string sListView)
        {
            // Each row is its text and first subitem joined by a space, e.g. "example.com
            // Authoritative"; a row without a type ends in a space.
            return Setup.Find<ListView>(form, sListView).Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();
        }

        private static void AssertUpToDate(Form form, bool bUpToDate)
        {
            // Up to date shows labelUpToDate and disables Update; outdated shows labelOutdated and
            // enables it.
            Assert.Equal(bUpToDate, Setup.Find<Label>(form, "labelUpToDate").Visible);
            Assert.Equal(!bUpToDate, Setup.Find<Label>(form, "labelOutdated").Visible);
            Assert.Equal(!bUpToDate, Setup.Find<Button>(form, "btnUpdate").Enabled);
        }

        /// <summary>
        /// Only both server domains saved with matching types count as up to date, in any order. A
        /// missing domain, a foreign one, another type or an entry without a type makes the list
        /// outdated.
        /// </summary>
        [Theory]
        [InlineData(true, "example.com (Authoritative)", "example.org (InternalRelay)")]
        [InlineData(false, "example.com (Authoritative)")]
        [InlineData(false, "example.com (Authoritative)", "example.net (InternalRelay)")]
        [InlineData(false, "example.com (Authoritative)", "example.org (ExternalRelay)")]
        [InlineData(false, "example.com (Authoritative)", "example.org")]
        public void Form11ComparesTheServersDomainsWithTheSavedList(bool bUpToDate, params string[] sSaved)
        {
            Setup.Registry("DomainTypes", sSaved);
            Setup.RunProgram(form =>
            {
                if (form is Form11)
                {
                    Assert.Equal(new[] { "example.com Authoritative", "example.org InternalRelay" }, Rows(form, "listViewDomainsInExchange"));
                    // The saved list shows in stored order with the parentheses removed; an entry
                    // without a space gets an empty type column, hence the added space.
                    Assert.Equal(sSaved.Select(s => s.Replace("(", "").Replace(")", "").Trim() + (s.Contains(" ") ? "" : " ")), Rows(form, "listViewDomainsInRBS"));
                    AssertUpToDate(form, bUpToDate);
                }
                form.Close();
            });
        }

        [Fact]
        public void UpdateSavesTheServersListAfterYesOnly()
        {
            // The first confirmation is answered No and the second Yes; Assert.Empty at the end
            // proves both answers were used.
            var answers = new Queue<DialogResult>(new[] { DialogResult.No, DialogResult.Yes });
            Setup.RunProgram(form =>
            {
                if (form is Form11)
                {
                    Setup.Find<Button>(form, "btnUpdate").PerformClick();
                    Assert.Null(Setup.ReadRegistry("DomainTypes"));
                    AssertUpToDate(form, false);
                    Setup.Find<Button>(form, "btnUpdate").PerformClick();
                    // After Yes, the server's list is saved in the file's order, org before com,
                    // each entry as "name (type)".
                    Assert.Equal(new[] { "example.org (InternalRelay)", "example.com (Authoritative)" }, Setup.ReadRegistry("DomainTypes"));
                    AssertUpToDate(form, true);
                    form.Close();
                }
                else if (form is Form10) form.Close();
                else form.DialogResult = answers.Dequeue();
            });
            Assert.Empty(answers);
        }

        [Fact]
        public void SnapInThatCannotBeLoadedShowsTheErrorAnEmptyServerListAndAnUpdateThatSavesNothing()
        {
            Setup.File("STUB_ACCEPTED_DOMAINS", null);
            Setup.Registry("DomainTypes", new[] { "example.com (Authoritative)" });
            var forms = new List<string>();
            Setup.RunProgram(form =>
            {
                forms.Add(form.GetType().Name);
                if (form is Form11)
                {
                    Assert.Empty(Rows(form, "listViewDomainsInExchange"));
                    Setup.Find<Button>(form, "btnUpdate").PerformClick();
                    Assert.Equal(new[] { "example.com (Authoritative)" }, Setup.ReadRegistry("DomainTypes"));
                    AssertUpToDate(form, false);
                }
                if ((form is Form11) || (form is Form10)) form.Close();
                else form.DialogResult = DialogResult.Yes;
            });
            // The snap-in error box comes before Form11, and Update with an empty server list
            // raises two boxes, yet the saved value stays as it was.
            Assert.Equal(new[] { "MessageBoxForm", "Form11", "MessageBoxForm", "MessageBoxForm", "Form10" }, forms);
        }

        [Fact]
        public void OkClosesTheDialogAndForm10OpensAsTheMainWindow()
        {
            Form dialog = null;
            Setup.RunProgram(form =>
            {
                if (form is Form11)
                {
                    dialog = form;
                    Setup.Find<Button>(form, "btnOK").PerformClick();
                }
                else
                {
                    Assert.IsType<Form10>(form);
                    Assert.True(dialog.IsDisposed);
                    // By the time Form10 shows, the using block has disposed the dialog and Form10
                    // is the only open form.
                    Assert.Equal(new[] { form }, Application.OpenForms.Cast<Form>());
                    form.Close();
                }
            });
            Assert.NotNull(dialog);
        }

        /// <summary>
        /// Types each address into Form10 and clicks Check; returns what the result box shows.
        /// </summary>
        private static string Check(Form form, string sAddress)
        {
            Setup.Find<TextBox>(form, "textBox1").Text = sAddress;
            Setup.Find<Button>(form, "button1").PerformClick();
            return Setup.Find<TextBox>(form, "textBox2").Text;
        }

        [Fact]
        public void Form10ShowsTheFirstConfiguredGroupOfAnAddress()
        {
            // The dynamic group's filter takes users whose department starts with Sal or is
            // Marketing and who have no proxy address starting smtp:carol@.
            Setup.Registry("GroupsDN", Setup.GroupsDN,
                "GroupsType", new[] { "Distribution Group", "Dynamic Distribution Group", "Security Group" },
                "GroupsFilter", new[] { "", "(&(objectClass=user)(|(department=Sal*)(department=Marketing))(!(proxyAddresses=smtp:carol@*)))", "" },
                "SendConnectorsForGroupsAddressSpace", new[] { "SMTP:a.example.net;1", "SMTP:b.example.net;1", "SMTP:c.example.net;1" });
            Setup.RunProgram(form =>
            {
                if (form is Form10)
                {
                    // The results are group indexes, -1 meaning none; the lookup is expected to
                    // ignore case (BOB) and to match nothing for an empty or "*" address.
                    Assert.Equal("0", Check(form, "alice@corp.example"));
                    Assert.Equal("1", Check(form, "BOB@corp.example"));
                    Assert.Equal("2", Check(form, "team@corp.example"));
                    Assert.Equal("-1", Check(form, "carol@corp.example"));
                    Assert.Equal("-1", Check(form, ""));
                    Assert.Equal("-1", Check(form, "*"));

                    Assert.Equal("0", Check(form, "alice@corp.example"));
                    // Rewriting GroupsDN between checks moves carol from -1 to 0, so Form10 reads
                    // its settings anew at each Check.
                    Setup.Registry("GroupsDN", Setup.GroupsDN);
                    Assert.Equal("0", Check(form, "carol@corp.example"));
                    // button2 is expected to clear the result box.
                    Setup.Find<Button>(form, "button2").PerformClick();
                    Assert.Equal("", Setup.Find<TextBox>(form, "textBox2").Text);
                }
                form.Close();
            });
        }
    }
}
