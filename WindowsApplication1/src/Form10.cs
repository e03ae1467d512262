/*
 * Looks up a sender address in Active Directory and reports which routing entry, if any, it falls
 * under. Check reads four parallel lists from the registry, and the lookup finds the object whose
 * proxyAddresses holds the address, then reads its DN and object class. It then walks the entries
 * in order. A static group is tested with AccountManagement membership, and a dynamic one by
 * running its stored LDAP filter and looking for the sender's DN among the hits. A single searcher
 * serves both the address lookup and every dynamic filter, and it is bound to the server read from
 * rootDSE first.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.DirectoryServices.AccountManagement;
namespace WindowsApplication1
{
    /// <summary>
    /// Test window: Check shows the index of the first configured group or dynamic group the
    /// entered sender address belongs to, or -1 when none matches.
    /// </summary>
    public class Form10 : Form
    {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE that ReadRegArr opens. All four lists Check reads
        /// live under this one key.
        /// </summary>
        private static string sSubKey = @"SOFTWARE\GarnoVo\RouteBySender";
        private Button button1;
        private TextBox textBox1;
        private TextBox textBox2;
        private Button button2;
        /// <summary>
        /// InitializeComponent never assigns this container, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public Form10()
        {
            InitializeComponent();
        }
        private void button2_Click(object sender, EventArgs e)
        {
            // Only the result box is emptied. The address typed in textBox1 is kept for the next
            // Check.
            textBox2.Text = string.Empty;
        }
        /// <summary>
        /// The four registry values are parallel arrays: index i in each describes the same
        /// configured group. The check runs only when all four exist and have equal length;
        /// otherwise the result box keeps its previous text.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            string sTestEmailAddr = textBox1.Text.Trim();
            string[] sGroupsDN = ReadRegArr("GroupsDN");
            string[] sGroupsType = ReadRegArr("GroupsType");
            // This array takes part only in the length check. Its contents are not passed on.
            string[] sSendConnectorsForGroupsAddressSpace = ReadRegArr("SendConnectorsForGroupsAddressSpace");
            string[] sGroupsFilter = ReadRegArr("GroupsFilter");
            if ((sGroupsDN != null) && (sGroupsType != null) && (sSendConnectorsForGroupsAddressSpace != null) && (sGroupsFilter != null))
            {
                // All lengths are compared with the address-space list. For example, three DNs,
                // three types, three address spaces and two filters fail this test, and nothing is
                // shown.
                if ((sGroupsDN.Length == sSendConnectorsForGroupsAddressSpace.Length) && (sGroupsType.Length == sSendConnectorsForGroupsAddressSpace.Length) && (sGroupsFilter.Length == sSendConnectorsForGroupsAddressSpace.Length))
                {
                    // idx is -1 or a position from 0 to Length-1 in the registry lists.
                    int idx = MemberOfGroupsAddr(sTestEmailAddr, sGroupsDN, sGroupsType, sGroupsFilter);
                    // The index is shown as plain text, for example "0" for the first configured
                    // entry or "-1" for none.
                    textBox2.Text = idx.ToString();
                }
            }
        }
        /// <summary>
        /// Replaces the five characters that are special inside an LDAP filter value with a
        /// backslash and their two-digit hex code. For example, "a*b(c)" becomes "a\2ab\28c\29".
        /// Null or empty input is returned unchanged, and every other character, including
        /// non-ASCII, is copied as it is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns the index, into the parallel arrays, of the first configured entry the sender
        /// matches, scanning in array order. It returns -1 in these cases: no domain controller
        /// name can be read, no object carries the address, the object is neither a user nor a
        /// group, or no entry matches. Exceptions from single lookups are swallowed and count as no
        /// match.
        /// </summary>
        private static int MemberOfGroupsAddr(string email, string[] sDGDNs, string[] sDGType, string[] sDGFilter)
        {
            // Holds the answer and also serves as the stop signal. Every loop below breaks as soon
            // as it leaves -1.
            Int32 nMatchingIdx = -1;
            string sDomainController = null;
            // The dnsHostName read from rootDSE binds the later searches to one named domain
            // controller. Without it the method returns -1.
            using (System.DirectoryServices.DirectoryEntry rootDSE = new System.DirectoryServices.DirectoryEntry("LDAP://rootdse"))
            {
                string sADServerFullName = null;
                try
                {
                    // This reads the dnsHostName attribute of rootDSE. A missing attribute or an
                    // unreachable directory throws, the empty catch absorbs it, and
                    // sDomainController stays null.
                    sADServerFullName = rootDSE.Invoke("GET", new Object[] { "dnshostname" }).ToString();
                    if (!string.IsNullOrEmpty(sADServerFullName))
                    {
                        sDomainController = "LDAP://" + sADServerFullName;
                    }
                }
                catch { }
            }
            if (sDomainController != null)
            {
                using (System.DirectoryServices.DirectoryEntry ADS_DirEntry = new System.DirectoryServices.DirectoryEntry(sDomainController))
                {
                    using (System.DirectoryServices.DirectorySearcher ADS_Searcher = new System.DirectoryServices.DirectorySearcher(ADS_DirEntry))
                    {
                        // The address comes straight from the text box, so it is escaped. Only the
                        // first object whose proxyAddresses holds "smtp:" plus the address is
                        // used.
                        ADS_Searcher.Filter = "(proxyAddresses=" + @"smtp:" + EscapeLdapFilterValue(email) + ")";
                        // Only the DN is asked for. The code still reads it from the opened entry
                        // below, not from the search result.
                        ADS_Searcher.PropertiesToLoad.Add("distinguishedName");
                        System.DirectoryServices.SearchResult sr = null;
                        try
                        {
                            // FindOne returns null when nothing matches. A failed search, such as
                            // an unreachable server, is swallowed here and also leaves sr null, so
                            // both cases end in -1.
                            sr = ADS_Searcher.FindOne();
                        }
                        catch { }
                        if (null != sr)
                        {
                            // The found object is opened as an entry so its DN and schema class
                            // can be read. The entry is disposed when this block ends.
                            using (System.DirectoryServices.DirectoryEntry oResult = sr.GetDirectoryEntry())
                            {
                                string sDN = null;
                                try
                                {
                                    // When the attribute is absent, Value is null and ToString
                                    // throws. The catch leaves sDN null and the method returns -1.
                                    sDN = oResult.Properties["distinguishedName"].Value.ToString();
                                }
                                catch { }
                                if (!string.IsNullOrEmpty(sDN))
                                {
                                    // This context binds to the domain of the running machine, not
                                    // to the host named in sDomainController. The principal
                                    // lookups below go through it.
                                    using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
                                    {
                                        string ct = "";
                                        try
                                        {
                                            // SchemaClassName gives the object's class name, such
                                            // as "user" or "group". If reading it fails, ct stays
                                            // empty and falls into the no-match path.
                                            ct = oResult.SchemaClassName;
                                        }
                                        catch { }
                                        // Users and groups are tested differently. Any other
                                        // object class returns -1.
                                        if (ct == "user")
                                        {
                                            // Resolves the sender by its DN. A null result means
                                            // the principal could not be found, and no entry is
                                            // tested.
                                            using (UserPrincipal user = UserPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, sDN))
                                            {
                                                if (user != null)
                                                {
                                                    // Walks the lists in registry order. Their equal
                                                    // length was checked by button1_Click, so sDGType[i]
                                                    // and sDGFilter[i] are in range.
                                                    for (Int32 i = 0; i < sDGDNs.Length; i++)
                                                    {
                                                        // The type must equal "Dynamic Distribution Group"
                                                        // exactly. Every other value is handled as a static
                                                        // group looked up by its DN.
                                                        if (sDGType[i] == "Dynamic Distribution Group")
                                                        {
                                                            // A dynamic entry with an empty filter cannot match
                                                            // and is passed over without setting the index.
                                                            if (!string.IsNullOrEmpty(sDGFilter[i]))
                                                            {
                                                                // The stored filter is a complete LDAP filter and is
                                                                // used as it stands. It replaces the address filter
                                                                // on the shared searcher. The sender counts as a
                                                                // member when its DN appears among the results,
                                                                // ignoring case.
                                                                ADS_Searcher.Filter = sDGFilter[i];
                                                                // c stays 0 when FindAll throws, so the result loop
                                                                // is skipped and the entry counts as no match.
                                                                System.DirectoryServices.SearchResultCollection rs = null;
                                                                int c = 0;
                                                                try
                                                                {
                                                                    rs = ADS_Searcher.FindAll();
                                                                    c = rs.Count;
                                                                }
                                                                catch { }
                                                                if (c > 0)
                                                                {
                                                                    foreach (System.DirectoryServices.SearchResult r in rs)
                                                                    {
                                                                        // Each hit is opened through its ADsPath to read its
                                                                        // DN. A failed read leaves sRecipientDN empty, and
                                                                        // an empty string never equals the non-empty sDN.
                                                                        using (System.DirectoryServices.DirectoryEntry recipient = new System.DirectoryServices.DirectoryEntry(r.Path))
                                                                        {
                                                                            if (null != recipient)
                                                                            {
                                                                                string sRecipientDN = "";
                                                                                try
                                                                                {
                                                                                    sRecipientDN = recipient.Properties["distinguishedName"].Value.ToString();
                                                                                }
                                                                                catch { }
                                                                                // The comparison ignores case, so
                                                                                // "CN=Ann,DC=ex,DC=com" and "cn=ann,dc=ex,dc=com"
                                                                                // match.
                                                                                if (string.Compare(sRecipientDN, sDN, true) == 0)
                                                                                {
                                                                                    nMatchingIdx = i;
                                                                                }
                                                                            }
                                                                        }
                                                                        // Leaves the result loop on the first hit, so the
                                                                        // rest of a large dynamic group is not opened.
                                                                        if (nMatchingIdx != -1)
                                                                        {
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                                // rs is still null when FindAll threw, and the catch
                                                                // absorbs the failed Dispose call in that case.
                                                                try
                                                                {
                                                                    rs.Dispose();
                                                                }
                                                                catch { }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A static entry with an empty DN is skipped.
                                                            if (!string.IsNullOrEmpty(sDGDNs[i]))
                                                            {
                                                                // The configured DN must resolve to a group in the
                                                                // domain context. If it does not, the entry is
                                                                // skipped without error.
                                                                using (GroupPrincipal group = GroupPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, sDGDNs[i]))
                                                                {
                                                                    if (null != group)
                                                                    {
                                                                        bool bRes = false;
                                                                        try
                                                                        {
                                                                            // A thrown lookup, for example for an unreachable
                                                                            // group, leaves bRes false and counts as not a
                                                                            // member.
                                                                            bRes = user.IsMemberOf(group);
                                                                        }
                                                                        catch { }
                                                                        if (bRes)
                                                                        {
                                                                            nMatchingIdx = i;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // The first match ends the scan, so an earlier entry
                                                        // wins when the sender matches several.
                                                        if (nMatchingIdx != -1)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A sender that is itself a group is tested as a
                                            // member of each configured entry.
                                            if (ct == "group")
                                            {
                                                // The sender group is resolved by its own DN. A null
                                                // result ends the method with -1.
                                                using (GroupPrincipal senderGroup = GroupPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, sDN))
                                                {
                                                    if (senderGroup != null)
                                                    {
                                                        for (Int32 i = 0; i < sDGDNs.Length; i++)
                                                        {
                                                            // Unlike in the user branch, every entry here,
                                                            // dynamic or not, must first resolve as a group by
                                                            // its DN, or it is skipped.
                                                            using (GroupPrincipal group = GroupPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, sDGDNs[i]))
                                                            {
                                                                if (null != group)
                                                                {
                                                                    // The same type string as in the user branch picks
                                                                    // the dynamic path, but only after the entry's DN
                                                                    // has resolved to a group above.
                                                                    if (sDGType[i] == "Dynamic Distribution Group")
                                                                    {
                                                                        if (!string.IsNullOrEmpty(sDGFilter[i]))
                                                                        {
                                                                            // As in the user branch, the stored filter runs on
                                                                            // the shared searcher. Each hit's DN is compared
                                                                            // with the sender group's DN.
                                                                            ADS_Searcher.Filter = sDGFilter[i];
                                                                            System.DirectoryServices.SearchResultCollection rs = null;
                                                                            int c = 0;
                                                                            try
                                                                            {
                                                                                rs = ADS_Searcher.FindAll();
                                                                                c = rs.Count;
                                                                            }
                                                                            catch { }
                                                                            if (c > 0)
                                                                            {
                                                                                foreach (System.DirectoryServices.SearchResult r in rs)
                                                                                {
                                                                                    using (System.DirectoryServices.DirectoryEntry recipient = new System.DirectoryServices.DirectoryEntry(r.Path))
                                                                                    {
                                                                                        if (null != recipient)
                                                                                        {
                                                                                            string sRecipientDN = "";
                                                                                            try
                                                                                            {
                                                                                                sRecipientDN = recipient.Properties["distinguishedName"].Value.ToString();
                                                                                            }
                                                                                            catch { }
                                                                                            if (string.Compare(sRecipientDN, sDN, true) == 0)
                                                                                            {
                                                                                                nMatchingIdx = i;
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    if (nMatchingIdx != -1)
                                                                                    {
                                                                                        break;
                                                                                    }
                                                                                }
                                                                            }
                                                                            try
                                                                            {
                                                                                // rs is null when FindAll threw, and the catch
                                                                                // absorbs the failed Dispose call in that case.
                                                                                rs.Dispose();
                                                                            }
                                                                            catch { }
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        bool bRes = false;
                                                                        try
                                                                        {
                                                                            // Tests the sender group against the configured
                                                                            // group. Any exception from the check counts as not
                                                                            // a member.
                                                                            bRes = senderGroup.IsMemberOf(group);
                                                                        }
                                                                        catch { }
                                                                        if (bRes)
                                                                        {
                                                                            nMatchingIdx = i;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // The first entry that matches ends the scan, so
                                                            // earlier registry positions take priority for group
                                                            // senders too.
                                                            if (nMatchingIdx != -1)
                                                            {
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Returns -1 or the first matching position. button1_Click shows the value unchanged.
            return nMatchingIdx;
        }
        /// <summary>
        /// Reads a multi-string value under HKLM. Returns null when the key or value is missing. It
        /// also returns null when the value is not a string array, since the failed cast is caught.
        /// </summary>
        private static string[] ReadRegArr(string KeyName)
        {
            string[] rg = null;
            try
            {
                // The key is opened under HKEY_LOCAL_MACHINE with no write flag, so it is opened
                // for reading only.
                RegistryKey rk = Registry.LocalMachine;
                RegistryKey sk = rk.OpenSubKey(sSubKey);
                if (sk != null)
                {
                    // GetValue returns null when the value name is absent, and casting null to
                    // string[] yields null. A value of another registry type throws on the cast,
                    // and the catch leaves rg null.
                    rg = (string[])sk.GetValue(KeyName);
                    sk.Close();
                }
            }
            catch { }
            return rg;
        }
        /// <summary>
        /// Called with disposing true from Form.Dispose. It disposes the container, when present,
        /// before the base form releases its controls.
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
        /// Creates the input box and the Check button on one row, and the read-only result box with
        /// Clear on a lower row. It connects the two Click handlers and adds all four controls.
        /// Layout is suspended while the properties are set and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.button2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(118, 65);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Check";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(12, 65);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(100, 20);
            this.textBox1.TabIndex = 1;
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(12, 207);
            this.textBox2.Name = "textBox2";
            this.textBox2.ReadOnly = true;
            this.textBox2.Size = new System.Drawing.Size(100, 20);
            this.textBox2.TabIndex = 2;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(118, 204);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 3;
            this.button2.Text = "Clear";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // Form10
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button1);
            this.Name = "Form10";
            this.Text = "Form10";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
