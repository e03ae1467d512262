/*
 * Shows the accepted domains of the Exchange organization next to the copy saved in the registry
 * under "DomainTypes", and lets the administrator overwrite that copy. RefreshAll fills the left
 * list by running Get-AcceptedDomain in a PowerShell runspace with an Exchange management snap-in.
 * It fills the right list by parsing the saved value. It then compares the two lists row by row,
 * and the result decides whether Update is enabled and which status label shows. Update builds the
 * saved value again from a new Get-AcceptedDomain call, in the "name (type)" form that the right
 * list parses, and then refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
namespace WindowsApplication1
{
    /// <summary>
    /// Holds no state beyond its controls, because RefreshAll clears and refills both lists each
    /// time it runs.
    /// </summary>
    public class Form11 : Form
    {
        public Form11()
        {
            InitializeComponent();
        }
        private Button btnOK;
        private GroupBox groupBox1;
        internal Button btnUpdate;
        /// <summary>
        /// Filled from live Get-AcceptedDomain results, with column 0 holding DomainName and column
        /// 1 holding DomainType.
        /// </summary>
        internal ListView listViewDomainsInExchange;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        internal ImageList ImageList2;
        private GroupBox groupBox2;
        /// <summary>
        /// Filled from the saved registry value with the same two columns, so RefreshAll can
        /// compare the lists cell by cell.
        /// </summary>
        internal ListView listViewDomainsInRBS;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        /// <summary>
        /// RefreshAll makes exactly one of labelOutdated and labelUpToDate visible, and both start
        /// hidden.
        /// </summary>
        private Label labelOutdated;
        /// <summary>
        /// Owns ImageList2, which InitializeComponent creates inside it, and Dispose disposes it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Label labelUpToDate;
        /// <summary>
        /// Runs once when the form first loads, so both lists are filled before the dialog is
        /// shown.
        /// </summary>
        private void Form11_Load(object sender, EventArgs e)
        {
            RefreshAll();
        }
        /// <summary>
        /// Both lists must be filled before the comparison, because the comparison reads them back.
        /// The lists differ when their counts differ or when any pair at the same index differs.
        /// </summary>
        private void RefreshAll()
        {
            Populate_listViewDomainsInExchange();
            Populate_listViewDomainsInRBS();
            bool IsUpToDate = true;
            if (listViewDomainsInExchange.Items.Count != listViewDomainsInRBS.Items.Count)
            {
                IsUpToDate = false;
            }
            else
            {
                // Comparing by index works because both lists sort ascending by name, so equal
                // sets of domains line up. For example, two saved entries against three Exchange
                // domains fail at the count check without any name being compared.
                int i, n = listViewDomainsInExchange.Items.Count;
                for (i = 0; i < n; i++)
                {
                    // ListViewItem.ToString carries only the item text, so the Type column is
                    // compared as well, both ignoring case. A change in the Type column alone counts
                    // the list as outdated.
                    if ((string.Compare(listViewDomainsInExchange.Items[i].ToString(), listViewDomainsInRBS.Items[i].ToString(), true) != 0) ||
                        (string.Compare(listViewDomainsInExchange.Items[i].SubItems[1].Text, listViewDomainsInRBS.Items[i].SubItems[1].Text, true) != 0))
                    {
                        IsUpToDate = false;
                        break;
                    }
                }
            }
            // Update is enabled only when the lists differ, so it is offered only when there is
            // something to write.
            btnUpdate.Enabled = !IsUpToDate;
            labelOutdated.Visible = !IsUpToDate;
            labelUpToDate.Visible = IsUpToDate;
        }
        /// <summary>
        /// Clears the left list and refills it from Get-AcceptedDomain. An exception from the
        /// fallback snap-in, the runspace or the command lands in the outer catch, which restores
        /// drawing and shows an error box. The list then keeps whatever items were added before the
        /// failure.
        /// </summary>
        private void Populate_listViewDomainsInExchange()
        {
            try
            {
                // Layout and drawing are held until all items are added, and both the normal path
                // and the catch release them.
                listViewDomainsInExchange.SuspendLayout();
                listViewDomainsInExchange.BeginUpdate();
                listViewDomainsInExchange.Items.Clear();
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
                PSSnapInException snapException = null;
                PSSnapInInfo info = null;
                try
                {
                    // An exception from this snap-in is swallowed so that the second one is tried,
                    // and a null return also leads to the second.
                    info = rsConfig.AddPSSnapIn(@"Microsoft.Exchange.Management.PowerShell.Admin", out snapException);
                }
                catch { }
                if (info == null)
                {
                    // This call has no guard of its own, so if this snap-in can't be added either,
                    // the exception goes to the outer catch.
                    info = rsConfig.AddPSSnapIn(@"Microsoft.Exchange.Management.PowerShell.E2010", out snapException);
                }
                Runspace rs = RunspaceFactory.CreateRunspace(rsConfig);
                rs.Open();
                Pipeline pipe = rs.CreatePipeline();
                Command command = null;
                try
                {
                    command = new Command(@"Get-AcceptedDomain");
                }
                catch { }
                if (command != null)
                {
                    pipe.Commands.Add(command);
                    Int32 n = 0;
                    // Runs the command synchronously on the calling thread, so the form doesn't
                    // respond until the results return.
                    Collection<PSObject> results = pipe.Invoke();
                    try
                    {
                        n = results.Count;
                    }
                    catch { }
                    if (n > 0)
                    {
                        foreach (PSObject result in results)
                        {
                            object oPropertyValue = null;
                            try
                            {
                                // A result without a DomainName property is skipped, and so is one
                                // whose name is empty.
                                oPropertyValue = result.Properties["DomainName"].Value;
                            }
                            catch { }
                            if (oPropertyValue != null)
                            {
                                string sDomainName = oPropertyValue.ToString();
                                if (!string.IsNullOrEmpty(sDomainName))
                                {
                                    // Column 0 holds the domain name, and the sub-item added below
                                    // holds DomainType, the same layout that the saved list is
                                    // parsed into.
                                    ListViewItem LVItem = new ListViewItem(sDomainName);
                                    oPropertyValue = null;
                                    try
                                    {
                                        oPropertyValue = result.Properties["DomainType"].Value;
                                    }
                                    catch { }
                                    LVItem.SubItems.Add(oPropertyValue.ToString());
                                    listViewDomainsInExchange.Items.Add(LVItem);
                                    LVItem = null;
                                }
                                oPropertyValue = null;
                            }
                        }
                    }
                    command = null;
                }
                rs.Close();
                listViewDomainsInExchange.EndUpdate();
                listViewDomainsInExchange.ResumeLayout();
                // When there is at least one domain, the first row is selected and the list takes
                // focus. An empty list is left with no selection.
                if (listViewDomainsInExchange.Items.Count > 0)
                {
                    listViewDomainsInExchange.Items[0].Selected = true;
                    listViewDomainsInExchange.Items[0].Focused = true;
                    listViewDomainsInExchange.Focus();
                }
            }
            catch (Exception e)
            {
                listViewDomainsInExchange.EndUpdate();
                listViewDomainsInExchange.ResumeLayout();
                MessageBox.Show("Cannot retrieve the list of accepted domains." + "\n" + "\n" + e.ToString(), Program.sAppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Parses the saved value one line at a time, each line in the form that
        /// writeExDomainTypesToRegistry writes. A missing or empty value leaves the list empty.
        /// </summary>
        private void Populate_listViewDomainsInRBS()
        {
            listViewDomainsInRBS.Items.Clear();
            string sValue = Program.ReadReg("DomainTypes");
            if (!string.IsNullOrEmpty(sValue))
            {
                // The separator is "\n", the last character of NewLine on every platform. The Trim
                // below removes any leftover "\r".
                string[] sDomainTypes = sValue.Split("\n".ToCharArray());
                for (int i = 0; i <= sDomainTypes.GetUpperBound(0); i++)
                {
                    // After Trim the first character is never a space, so IndexOf returns either
                    // -1 or a position after the name.
                    string sDomainType = sDomainTypes[i].Trim();
                    string sType = string.Empty;
                    int n = sDomainType.IndexOf(" ");
                    // For example, "example.com (Authoritative)" splits at the space into the name
                    // "example.com" and the type "Authoritative" once the parentheses are removed.
                    // A line with no space becomes a name with an empty type.
                    if (n > 0)
                    {
                        sType = sDomainType.Substring(n).Trim();
                        sType = sType.Replace("(", "");
                        sType = sType.Replace(")", "");
                        sDomainType = sDomainType.Substring(0, n).Trim();
                    }
                    ListViewItem LVItem = new ListViewItem(sDomainType);
                    LVItem.SubItems.Add(sType);
                    listViewDomainsInRBS.Items.Add(LVItem);
                    LVItem = null;
                }
            }
        }
        /// <summary>
        /// Closes the dialog with an OK result and saves nothing, because only Update writes the
        /// registry.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            this.Close();
        }
        /// <summary>
        /// Nothing is written until the administrator confirms. RefreshAll then queries the server
        /// and reads the registry again, so the labels show whether the write took effect. When the
        /// snap-in can't be loaded or the query fails, an error box is shown and the saved list is
        /// left as it was.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            DialogResult diag = MessageBox.Show("Are you sure you want to update the list of Authoriative Domains operated by RouteBySender?", Program.sAppName + " setup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (diag == DialogResult.Yes)
            {
                try
                {
                    writeExDomainTypesToRegistry();
                    RefreshAll();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Cannot update the list of accepted domains." + "\n" + "\n" + ex.ToString(), Program.sAppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// Queries Get-AcceptedDomain again instead of reading the left list, and saves each domain
        /// as "name (type)". Unlike the left list, a domain that lacks either its name or its type
        /// is left out. Exceptions from the fallback snap-in, the runspace or the command are not
        /// caught here, so they reach btnUpdate_Click.
        /// </summary>
        private void writeExDomainTypesToRegistry()
        {
            string sValue = string.Empty;
            RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
            PSSnapInException snapException = null;
            PSSnapInInfo info = null;
            try
            {
                info = rsConfig.AddPSSnapIn(@"Microsoft.Exchange.Management.PowerShell.Admin", out snapException);
            }
            catch { }
            if (info == null)
            {
                info = rsConfig.AddPSSnapIn(@"Microsoft.Exchange.Management.PowerShell.E2010", out snapException);
            }
            Runspace rs = RunspaceFactory.CreateRunspace(rsConfig);
            rs.Open();
            Pipeline pipe = rs.CreatePipeline();
            Command command = null;
            try
            {
                command = new Command(@"Get-AcceptedDomain");
            }
            catch { }
            if (command != null)
            {
                pipe.Commands.Add(command);
                Int32 n = 0;
                Collection<PSObject> results = pipe.Invoke();
                try
                {
                    n = results.Count;
                }
                catch { }
                sValue = "";
                if (n > 0)
                {
                    foreach (PSObject result in results)
                    {
                        string sDomainName = "";
                        try
                        {
                            sDomainName = result.Properties["DomainName"].Value.ToString();
                        }
                        catch { }
                        string sDomainType = "";
                        try
                        {
                            sDomainType = result.Properties["DomainType"].Value.ToString();
                        }
                        catch { }
                        if (!string.IsNullOrEmpty(sDomainName) && !string.IsNullOrEmpty(sDomainType))
                        {
                            // For example, example.com and example.net, both Authoritative, give
                            // "example.com (Authoritative)\nexample.net (Authoritative)". The
                            // split below turns that into a two-element array.
                            string s = sDomainName + " (" + sDomainType + ")";
                            if (sValue.Length > 0)
                            {
                                sValue = sValue + "\n";
                            }
                            sValue = sValue + s;
                        }
                    }
                }
                // When no domain has both a name and a type, sValue is empty, and splitting it
                // yields a one-element array that holds an empty string, which is what gets
                // written.
                string[] sDomainTypes = sValue.Split("\n".ToCharArray());
                Program.WriteReg("DomainTypes", sDomainTypes);
                command = null;
            }
            rs.Close();
        }
        private void ToolStripStatusLabel3_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Disposes the components container, and ImageList2 with it, before the base form releases
        /// its controls.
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
        /// Places the Exchange list in groupBox2 on the left, and the saved list with Update and
        /// both status labels in groupBox1 on the right. Update starts disabled and both labels
        /// start hidden until RefreshAll sets them. Both lists sort ascending by name, which the
        /// index-based comparison depends on.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form11));
            this.btnOK = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labelOutdated = new System.Windows.Forms.Label();
            this.listViewDomainsInRBS = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.ImageList2 = new System.Windows.Forms.ImageList(this.components);
            this.btnUpdate = new System.Windows.Forms.Button();
            this.listViewDomainsInExchange = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.labelUpToDate = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(591, 341);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labelUpToDate);
            this.groupBox1.Controls.Add(this.labelOutdated);
            this.groupBox1.Controls.Add(this.listViewDomainsInRBS);
            this.groupBox1.Controls.Add(this.btnUpdate);
            this.groupBox1.Location = new System.Drawing.Point(355, 7);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(319, 319);
            this.groupBox1.TabIndex = 89;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Accepted Domains in RouteBySender";
            // 
            // labelOutdated
            // 
            this.labelOutdated.AutoSize = true;
            this.labelOutdated.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelOutdated.ForeColor = System.Drawing.Color.Red;
            this.labelOutdated.Location = new System.Drawing.Point(16, 295);
            this.labelOutdated.Name = "labelOutdated";
            this.labelOutdated.Size = new System.Drawing.Size(155, 13);
            this.labelOutdated.TabIndex = 95;
            this.labelOutdated.Text = "THE LIST IS OUTDATED.";
            this.labelOutdated.Visible = false;
            // 
            // listViewDomainsInRBS
            // 
            this.listViewDomainsInRBS.BackColor = System.Drawing.SystemColors.Window;
            this.listViewDomainsInRBS.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4});
            this.listViewDomainsInRBS.FullRowSelect = true;
            this.listViewDomainsInRBS.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewDomainsInRBS.HideSelection = false;
            this.listViewDomainsInRBS.Location = new System.Drawing.Point(9, 19);
            this.listViewDomainsInRBS.MultiSelect = false;
            this.listViewDomainsInRBS.Name = "listViewDomainsInRBS";
            this.listViewDomainsInRBS.Size = new System.Drawing.Size(305, 265);
            this.listViewDomainsInRBS.SmallImageList = this.ImageList2;
            this.listViewDomainsInRBS.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.listViewDomainsInRBS.TabIndex = 88;
            this.listViewDomainsInRBS.UseCompatibleStateImageBehavior = false;
            this.listViewDomainsInRBS.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Name";
            this.columnHeader3.Width = 170;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Type";
            this.columnHeader4.Width = 116;
            // 
            // ImageList2
            // 
            this.ImageList2.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ImageList2.ImageStream")));
            this.ImageList2.TransparentColor = System.Drawing.Color.White;
            this.ImageList2.Images.SetKeyName(0, "user");
            this.ImageList2.Images.SetKeyName(1, "userdisabled");
            this.ImageList2.Images.SetKeyName(2, "group");
            this.ImageList2.Images.SetKeyName(3, "pf");
            this.ImageList2.Images.SetKeyName(4, "contact");
            this.ImageList2.Images.SetKeyName(5, "uparrow");
            this.ImageList2.Images.SetKeyName(6, "downarrow");
            // 
            // btnUpdate
            // 
            this.btnUpdate.Enabled = false;
            this.btnUpdate.Location = new System.Drawing.Point(236, 290);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(75, 23);
            this.btnUpdate.TabIndex = 94;
            this.btnUpdate.Text = "Update";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // listViewDomainsInExchange
            // 
            this.listViewDomainsInExchange.BackColor = System.Drawing.SystemColors.Window;
            this.listViewDomainsInExchange.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listViewDomainsInExchange.FullRowSelect = true;
            this.listViewDomainsInExchange.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewDomainsInExchange.HideSelection = false;
            this.listViewDomainsInExchange.Location = new System.Drawing.Point(6, 19);
            this.listViewDomainsInExchange.MultiSelect = false;
            this.listViewDomainsInExchange.Name = "listViewDomainsInExchange";
            this.listViewDomainsInExchange.Size = new System.Drawing.Size(305, 265);
            this.listViewDomainsInExchange.SmallImageList = this.ImageList2;
            this.listViewDomainsInExchange.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.listViewDomainsInExchange.TabIndex = 88;
            this.listViewDomainsInExchange.UseCompatibleStateImageBehavior = false;
            this.listViewDomainsInExchange.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 170;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Type";
            this.columnHeader2.Width = 117;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.listViewDomainsInExchange);
            this.groupBox2.Location = new System.Drawing.Point(12, 7);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(319, 319);
            this.groupBox2.TabIndex = 118;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Accepted Domains in Exchange organization";
            // 
            // labelUpToDate
            // 
            this.labelUpToDate.AutoSize = true;
            this.labelUpToDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelUpToDate.ForeColor = System.Drawing.Color.ForestGreen;
            this.labelUpToDate.Location = new System.Drawing.Point(29, 295);
            this.labelUpToDate.Name = "labelUpToDate";
            this.labelUpToDate.Size = new System.Drawing.Size(158, 13);
            this.labelUpToDate.TabIndex = 96;
            this.labelUpToDate.Text = "THE LIST IS UP TO DATE";
            this.labelUpToDate.Visible = false;
            // 
            // Form11
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 377);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "Form11";
            this.Load += new System.EventHandler(this.Form11_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
