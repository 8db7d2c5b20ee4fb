/*
 * Decides whether an HTTPS server certificate is accepted. It compares the chain root's public key
 * with one pinned in the per-user registry, checks configured server and gateway addresses, and
 * asks the user through warning dialogs when checks fail. GetProvider installs ValidateSSLCert as
 * the process-wide callback before returning a SOAP or HTTP provider, so later web request
 * certificate checks in the process run through it. ValidateSSLCert relies on CertChainWalk for
 * the leaf and last chain certificates and the dialog text, on MercSrvInStore for the configured
 * addresses, and on ShowWarning, which raises an invisible form to own each message box. Accepted
 * keys and self-signed certificate identities are written back to the registry for later checks.
 */
using System;
using System.Collections.Generic;

using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;

namespace Workload
{
    /// <summary>
    /// Raised from ValidateSSLCert when the certificate name differs from the requested host beyond
    /// what domainsMatch accepts; the message is the certificate's simple name.
    /// </summary>
    public class HotSpotException : Exception
    {
        public HotSpotException(string dom) : base(dom)
        {
        }
    }

    public class Provider
    {
		/// <summary>
		/// Win32 imports used by WarningForm_Load to attach this thread's input to the foreground
		/// window's thread, so the warning can come to the front.
		/// </summary>
		[DllImport("user32.dll")]
		static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
		[DllImport("user32.dll")]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);
		[DllImport("user32.dll")]
		static extern IntPtr GetForegroundWindow();
		[DllImport("kernel32.dll")]
		static extern uint GetCurrentThreadId();
		/// <summary>
		/// Used only as a liveness probe: a nonzero return means the target window processed the
		/// message within the timeout.
		/// </summary>
		[DllImport("user32.dll", SetLastError=true, CharSet = CharSet.Auto)]
		static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, uint uTimeout, out UIntPtr lpdwResult);

        /// <summary>
        /// Invisible host window for a message box: zero size, no border and zero opacity, so only
        /// the message box it owns is seen. Load brings it forward, then Shown runs the message box
        /// and closes the form, which ends ShowDialog in ShowWarning.
        /// </summary>
        class WarningForm : Form
        {
            DialogResult result;
            String MsgText, MsgTitle;
            MessageBoxButtons Buttons;
            MessageBoxIcon MsgIcon;

            public WarningForm(String text, String title, MessageBoxButtons buttons, MessageBoxIcon icon)
            {
                this.Load += new EventHandler(WarningForm_Load);
                this.Shown += new EventHandler(WarningForm_Shown);

                this.Icon = System.Drawing.SystemIcons.Information;
                this.Opacity = 0.00;
                this.FormBorderStyle = FormBorderStyle.None;

                MsgText = text;
                MsgTitle = title;
                Buttons = buttons;
                MsgIcon = icon;

                this.Width = this.Height = 0;
            }

            /// <summary>
            /// MessageBox.Show blocks here until the user answers. Closing afterwards lets the
            /// caller's ShowDialog return and GetResult read the stored answer.
            /// </summary>
            private void WarningForm_Shown(object sender, EventArgs e)
            {
                result = MessageBox.Show(this, MsgText, MsgTitle, Buttons, MsgIcon);
                this.Close();
            }

            /// <summary>
            /// Meaningful only after the form has been shown and closed; before that it holds the
            /// default DialogResult value.
            /// </summary>
            public DialogResult GetResult()
            {
                return result;
            }

            /// <summary>
            /// Brings the form to the front even when another thread owns the foreground window.
            /// AttachThreadInput is tried only when the foreground window belongs to another thread
            /// and answers within 100 ms, so a hung window cannot stall this. The input queues are
            /// detached again only if attaching succeeded.
            /// </summary>
            private void WarningForm_Load(object sender, EventArgs e)
            {
                bool retval = false;

                IntPtr hWnd = Provider.GetForegroundWindow();

                uint win_thread = Provider.GetWindowThreadProcessId(hWnd, IntPtr.Zero);
                uint this_thread = Provider.GetCurrentThreadId();

                // Message 0 is WM_NULL, which does nothing; SMTO_ABORTIFHUNG makes the call return
                // at once for a hung window.
                if ((win_thread != this_thread) &&
                    (IntPtr.Zero != Provider.SendMessageTimeout(hWnd, 0, (UIntPtr)0, IntPtr.Zero, Provider.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 100, out UIntPtr _)))
                {
                    retval = Provider.AttachThreadInput(win_thread, this_thread, true);
                }

                BringToFront();

                if (retval)
                {
                    Provider.AttachThreadInput(win_thread, this_thread, false);
                }
            }
        }

        /// <summary>
        /// Win32 flag values for SendMessageTimeout; only SMTO_ABORTIFHUNG is used here.
        /// </summary>
        [Flags]
        enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        /// <summary>
        /// Shows a message box through a modal WarningForm and returns the user's button. The using
        /// block disposes the form after the result has been read.
        /// </summary>
        static DialogResult ShowWarning(String Text, String Title, MessageBoxButtons Buttons, MessageBoxIcon Icon)
        {
            DialogResult ret;
            using (WarningForm f = new WarningForm(Text, Title, Buttons, Icon))
            {
                f.ShowDialog();
                ret = f.GetResult();
            }

            return ret;
        }

        /// <summary>
        /// Turns chain status entries into readable lines, one resource string plus a newline per
        /// recognised status. Each entry is tested by exact equality with a single flag, so other
        /// statuses add nothing, and an empty ChainStatus gives an empty string.
        /// </summary>
        static string ChainErrorString(X509Chain chain)
        {
            String s = "";

            for (int i = 0; i < chain.ChainStatus.Length; i++)
            {
                if (X509ChainStatusFlags.PartialChain == chain.ChainStatus[i].Status)
                {
                    s = s + Properties.Resources.incompleteCertChain + "\n";
                }
                if (X509ChainStatusFlags.NotTimeValid == chain.ChainStatus[i].Status)
                {
                    s = s + Properties.Resources.includesExpiredCert + "\n";
                }
                if (X509ChainStatusFlags.Revoked == chain.ChainStatus[i].Status)
                {
                    s = s + Properties.Resources.includesRevokedCert + "\n";
                }
                if (X509ChainStatusFlags.UntrustedRoot == chain.ChainStatus[i].Status)
                {
                    s = s + Properties.Resources.noTrustedRoot + "\n";
                }
            }

            return s;
        }

        /// <summary>
        /// Walks the chain from the leaf outward, building the certificate text shown in the
        /// dialogs. numcerts is incremented once per element from the caller's value. The first
        /// element becomes serverCert and each later one overwrites rootCert, so rootCert ends as
        /// the last element and stays unchanged for a one-element chain. For a three-element chain,
        /// serverCert is element 0, rootCert is element 2 and numcerts is 3.
        /// </summary>
        static string CertChainWalk(
            X509Chain chain,
            ref int numcerts,
            ref X509Certificate2 serverCert,
            ref X509Certificate2 rootCert)
        {
            String ret = "";

            foreach (X509ChainElement element in chain.ChainElements)
            {
                numcerts++;
                // Only the first element, when the caller passes numcerts as zero, adds the
                // issued-to heading.
                if (1 == numcerts)
                {  
                    ret += Properties.Resources.issuedTo;
                    ret += element.Certificate.GetNameInfo(X509NameType.SimpleName, false);
                    ret += ".\n\n";
                    
                    serverCert = element.Certificate;
                }
                else
                {
                    rootCert = element.Certificate;
                }
                ret = ret + "\n" + Properties.Resources.certSubject;
                ret += element.Certificate.Subject;
                ret = ret + ".\n" + Properties.Resources.certExpires;
                ret += element.Certificate.NotAfter.ToShortDateString();
                ret += " ";
                ret += element.Certificate.NotAfter.ToLongTimeString();
                
                // The Expired marker follows the expiry time when NotAfter is already past in
                // local time.
                if (element.Certificate.NotAfter < DateTime.Now)
                {
                    ret += Properties.Resources.Expired;
                }
                ret += "\n";

            }

            // When the last certificate is not self-issued, the chain stops short of a root, so
            // the text names the issuer that would still be needed.
            if ((numcerts > 1) && (rootCert.Issuer.CompareTo(rootCert.Subject) != 0))
            {
                ret = ret + "\n" + Properties.Resources.ReqIssuer + rootCert.Issuer;
            }

            return ret;
        }

        /// <summary>
        /// Compares dot-separated labels from the right end of both names and stops when either
        /// runs out of dots, so the leftmost label of each is never compared. For example, "a.b.c"
        /// against "x.b.c" compares "c", then "b", then finds no dot left and returns true, while
        /// "a.b" against "a.c" fails on "b" versus "c". A name with no dot compares nothing and
        /// yields true. A differing label is overridden when site parses as an IP address, and any
        /// exception gives false.
        /// </summary>
        static bool domainsMatch(String site, String subject)
        {
            bool ret = true;
            int len, sPos, subj_len, subjPos;

            try
            {
                len = site.Length;
                sPos = (len - 1);
                subj_len = subject.Length;
                subjPos = (subj_len - 1);

                while (((-1) != sPos) && ((-1) != subjPos))
                {
                    // LastIndexOf searches backward from sPos over len characters, which covers
                    // the whole remaining prefix because len is always sPos + 1 here.
                    sPos = site.LastIndexOf('.', sPos, len);
                    subjPos = subject.LastIndexOf('.', subjPos, subj_len);

                    if (((-1) != sPos) && ((-1) != subjPos))
                    {
                        String sPart = site.Substring(sPos + 1, len - sPos - 1);
                        String subjPart = subject.Substring(subjPos + 1, subj_len - subjPos - 1);

                        if (!sPart.Equals(subjPart))
                        {
                            Tracer.WriteLine("Receiver Target (" + site + ") and replying site (" + subject + ") don't match");
                            if (addrIsIPAddr(site))
                            {
                                Tracer.WriteLine("Overriding Domain mismatch as IP address used for site");
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                       
                        // Drops the compared label and its dot: the remaining prefix ends just
                        // before the dot, and the next search starts from the character before it.
                        len = sPos;
                        sPos--;
                        subj_len = subjPos;
                        subjPos--;
                    }
                }
            }
            catch (Exception ie)
            {
                Tracer.WriteLine("Can't break site into segments:" + ie.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Looks under the per-user account key for an account marked primary, enabled and of
        /// updater type merchandisingServer, then for a part of it typed MercServer whose store key
        /// has SRType 3. For that store it returns Addr through MSAddr, appends each Gateways
        /// subkey's LogonPoint to gateways and returns true. break leaves only the loop over parts,
        /// so remaining accounts are still scanned and can overwrite MSAddr. Any exception ends the
        /// scan with ret as reached.
        /// </summary>
        static bool MercSrvInStore(ref string MSAddr, ref List<string> gateways)
        {
            bool ret = false;

            try
            {
                String acctKey = "Software\\Citrix\\Receiver\\CtxAccount";
                RegistryKey acctRegKey;
                acctRegKey = Registry.CurrentUser.OpenSubKey(acctKey);
                if (null != acctRegKey)
                {
                    foreach (String acct in acctRegKey.GetSubKeyNames())
                    {
                        String acctSub = acctKey + "\\" + acct;

                        RegistryKey hostAcctKey = Registry.CurrentUser.OpenSubKey(acctSub);
                        if (null != hostAcctKey)
                        {
                            // The GetValue defaults make an account without these values fail the
                            // test below instead of throwing.
                            string uType = (string)hostAcctKey.GetValue("UpdaterType", "None");
                            string isEnabled = (string)hostAcctKey.GetValue("isEnabled", "false");
                            string isPrimary = (string)hostAcctKey.GetValue("isPrimary", "false");
                            Tracer.WriteLine("Acct : " + acctSub +
                                                " isP " + isPrimary +
                                                " isE " + isEnabled +
                                                " utype " + uType);
                            if (isPrimary == "true" &&
                                isEnabled == "true" &&
                                uType == "merchandisingServer")
                            {
                                String [] SubPartKeys = hostAcctKey.GetSubKeyNames();
                                foreach (String part in SubPartKeys)
                                {
                                    String SubPart = acctSub + "\\" + part;

                                    RegistryKey partRegKey = Registry.CurrentUser.OpenSubKey(SubPart);
                                    if (null != partRegKey)
                                    {
                                        String partType = (string)partRegKey.GetValue("Type", "Store");
                                        if (partType == "MercServer")
                                        {
                                            Tracer.WriteLine("Found a MercSrv SR : " + part);
                                            String storeKey = "Software\\Citrix\\Receiver\\SR\\Store\\" + part;
                                            RegistryKey storeRegKey = Registry.CurrentUser.OpenSubKey(storeKey);
                                            if (null != storeRegKey)
                                            {
                                                // A missing SRType reads as 0 and is only logged as
                                                // a mismatch.
                                                int SrType = (int)storeRegKey.GetValue("SRType", 0);
                                                if (3 == SrType)
                                                {
                                                    MSAddr = (string)storeRegKey.GetValue("Addr", "");
                                                    Tracer.WriteLine("Found MercSrv Addr: " + MSAddr);
                                                    String gateKey = storeKey+"\\Gateways";
                                                    RegistryKey gateRegKey = Registry.CurrentUser.OpenSubKey(gateKey);
                                                    if (null != gateRegKey)
                                                    {
                                                        String[] gateSubKeys = gateRegKey.GetSubKeyNames();
                                                        foreach (String gateKeyName in gateSubKeys)
                                                        {
                                                            String gateSubKey = gateKey + "\\" + gateKeyName;
                                                            RegistryKey gateMapKey = Registry.CurrentUser.OpenSubKey(gateSubKey);
                                                            if (null != gateMapKey)
                                                            {
                                                                String gate = (string)gateMapKey.GetValue("LogonPoint");
                                                                gateways.Add(gate);
                                                                gateMapKey.Close();
                                                            }
                                                        }
                                                        gateRegKey.Close();
                                                    }
                                                    ret = true;
                                                    storeRegKey.Close();
                                                    partRegKey.Close();
                                                    break;
                                                }
                                                else
                                                {
                                                    Tracer.WriteLine("Mismatch between Acct MercSrv indicator & SR type (" + SrType + ")");
                                                }
                                                storeRegKey.Close();
                                            }
                                        }
                                        partRegKey.Close();
                                    }
                                }
                            }
                        }
                        hostAcctKey.Close();
                    }
                    acctRegKey.Close();
                }
            }
            catch (Exception e)
            {
                Tracer.WriteLine("Exception trying to get account details");
            }

            return ret;
        }

        /// <summary>
        /// True only when IPAddress.Parse accepts the string; a format error or a null string gives
        /// false.
        /// </summary>
        static bool addrIsIPAddr(String addr)
        {
            bool retval = false;
            try
            {
                IPAddress ipa = IPAddress.Parse(addr);
                retval = true;
            }
            catch (FormatException)
            {
                retval = false;
            }
            catch (ArgumentNullException)
            {
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Certificate validation callback for web requests: it returns true to accept, false to
        /// reject, or throws HotSpotException. It first pins or checks the root public key against
        /// CertRootKey. When the platform reported no policy errors, it accepts after any warning.
        /// Otherwise it handles a valid single self-signed certificate through a remembered
        /// per-user exception, and reports other errors in a dialog before rejecting.
        /// </summary>
        public static bool ValidateSSLCert(
            object sender, 
            X509Certificate certificate, 
            X509Chain chain, 
            SslPolicyErrors sslPolicyErrors)
        {

            HttpWebRequest req;
            String site;
            String connSite;
            int numcerts = 0;
            bool SiteIsOk;
            DialogResult res;

            X509Certificate2 serverCert = null;
            X509Certificate2 rootCert = null;
            byte[] rootPubKey = null;

            // The cast requires sender to be an HttpWebRequest. site is the lowercased address
            // that actually responded, while connSite is the host of the requested URI.
            req = ((HttpWebRequest)sender);
            site = (req.Address.ToString()).ToLower();
            connSite = req.RequestUri.ToString();
            // Skips the first 8 characters, the length of an https scheme prefix, and stops at the
            // next slash. This leaves the host, plus any port, for comparisons with certificate
            // names and configured addresses.
            connSite = connSite.Substring(8, connSite.IndexOf("/", 9) - 8);
            String chainString;

            chainString = CertChainWalk(chain, ref numcerts, ref serverCert, ref rootCert);

            // A one-certificate chain leaves rootCert null, so the server certificate itself
            // serves as the root whose key is pinned and checked.
            if ((null == rootCert) && (1 == numcerts))
            {
                rootCert = serverCert;
            }

            if (null != rootCert)
            {
                rootPubKey = rootCert.GetPublicKey();
            }
            else
            {
                Tracer.WriteLine("Couldn't get root CA pubkey for comparisons");
            }

            SiteIsOk = false;
            bool userok = false;
            // Sentinel passed as the GetValue default. Array Equals compares references, so the
            // test below is true only when no CertRootKey value or key exists and this same array
            // comes back.
            byte[] no_stored_key = { 0 };

            try
            {
                RegistryKey rcvrKey = Registry.CurrentUser.OpenSubKey(@"Software\Citrix\Receiver");
                byte[] reg_stored_key = no_stored_key;
                if (null != rcvrKey)
                {
                    reg_stored_key = (byte[])rcvrKey.GetValue("CertRootKey", no_stored_key);
                    rcvrKey.Close();
                }

                // With nothing pinned yet, the user counts as having accepted, which skips the key
                // warning and lets the pin be stored below.
                if (reg_stored_key.Equals(no_stored_key))
                {
                    userok = true;
                }
                
                // Compares the root public key with the pinned key byte by byte; equal length and
                // equal bytes leave SiteIsOk true. With no root key, SiteIsOk stays false.
                if (!userok && (null != rootPubKey))
                {
                    SiteIsOk = true;
                    if (rootPubKey.Length != reg_stored_key.Length)
                    {
                        SiteIsOk = false;
                    }
                    else
                    {
                        for (int i = 0; i < rootPubKey.Length; i++)
                        {
                            // At the first differing byte, a configured gateway can still make the
                            // site acceptable. If the requested host is the configured server
                            // itself, or the responding address lacks the server address, it stays
                            // rejected. Otherwise a gateway whose host equals connSite and appears
                            // in the responding address sets SiteIsOk. The final break ends the
                            // byte loop either way.
                            if (rootPubKey[i] != reg_stored_key[i])
                            {
                                SiteIsOk = false;

                                String MSAddr = "";
                                List<String> gateways = new List<String>();
                                bool isMS = MercSrvInStore(ref MSAddr, ref gateways);
                                if (isMS)
                                {
                                    UriBuilder u = new UriBuilder(MSAddr);
                                    if (u.Host == connSite)
                                    {
                                        Tracer.WriteLine("Pubkey match - site was MS: warn");
                                        break;
                                    }

                                    String msAddrLc = MSAddr.ToLower();
                                    if (!site.Contains(msAddrLc))
                                    {
                                        break;
                                    }

                                    foreach (String gateway in gateways)
                                    {
                                        UriBuilder gateUri = new UriBuilder(gateway);
                                        if (gateUri.Host == connSite)
                                        {
                                            Tracer.WriteLine("Pubkey check - response is from known gateway");
                                            String gateUrl = gateUri.Host.ToLower();
                                            if (site.Contains(gateUrl))
                                            {
                                                SiteIsOk = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while reading or comparing, including a UriBuilder error on a
                // configured address, leaves SiteIsOk false.
                Tracer.WriteLine("Exception getting CertRootKey");
                SiteIsOk = false;
            }

            // The key warning appears only when a pin exists, the platform found no policy errors
            // and the pin check failed; with policy errors, the later branches decide. No rejects
            // at once.
            if ((false == userok) &&
                (SslPolicyErrors.None == sslPolicyErrors) &&
                !SiteIsOk)
            {
                res = ShowWarning(String.Format(Properties.Resources.helpMsgCertWarning, connSite, (numcerts > 1) ? ("\n") : (""), chainString), Properties.Resources.CertBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (DialogResult.Yes == res)
                {
                    // Set userok, so we do the temp/permanent acceptance that might be transient.
                    userok = true;
                }
                else
                {
                    // We really aren't ok; set return value and go
                    return false;
                }
            }

            {
                // Stores the root public key as the new pin only when the requested host is the
                // configured server's host. A write failure is only logged and does not change the
                // outcome.
                if (userok)
                {
                    String MSAddr = "";
                    List<String> gateways = new List<String>();
                    bool isMS = MercSrvInStore(ref MSAddr, ref gateways);
                    if (isMS)
                    {
                        UriBuilder u = new UriBuilder(MSAddr);
                        if (u.Host == connSite)
                        {    
                            try
                            {
                                RegistryKey rcvrKey = Registry.CurrentUser.CreateSubKey(@"Software\Citrix\Receiver", RegistryKeyPermissionCheck.ReadWriteSubTree);
                                rcvrKey.SetValue("CertRootKey", rootPubKey);
                                rcvrKey.Close();
                            }
                            catch (Exception e)
                            {
                                Tracer.WriteLine("Cant write pubkey  to HKCU");
                            }
                        }
                    }
                }

                // Reached with no policy errors only when the pin matched, nothing was pinned, or
                // the user answered Yes, so acceptance follows.
                if (SslPolicyErrors.None == sslPolicyErrors)
                {
                    /* The cert is good, whether we liked it or not. */
                    return true;
                }
                {
                    // Is self-signed certs policy on?
                    int nsscertValue = 0;
                    try
                    {
                        // Machine-wide policy. A missing key makes OpenSubKey return null, and the
                        // resulting exception, like any other, leaves the value 0, which permits
                        // self-signed handling.
                        RegistryKey rcvrKey = Registry.LocalMachine.OpenSubKey(@"Software\Citrix\Receiver");
                        nsscertValue = (int)rcvrKey.GetValue("NoSelfSignedCerts", 0);
                        Tracer.WriteLine("Read No Self sign certs val: " + nsscertValue);
                        rcvrKey.Close();
                    }
                    catch (Exception e)
                    {
                        Tracer.WriteLine("Exception getting NoSelfSignedCerts");
                        nsscertValue = 0;
                    }

                    Tracer.WriteLine("No Self Signed certs policy value: " + nsscertValue);
                    // Self-signed path: exactly one certificate whose subject equals its issuer,
                    // not yet expired, and not forbidden by policy. Here the user's earlier choice
                    // is remembered by an identity string rather than a pinned key.
                    if (1 == numcerts &&
                        serverCert.Subject.CompareTo(serverCert.Issuer) == 0 &&
                        serverCert.NotAfter > DateTime.Now &&
                        nsscertValue == 0)
                    {
                        /* Specific error - self signed.  Default to telling user that's OK 
                         * if not denied by policy */

                        String certIdentStr = null;
                        try
                        {
                            RegistryKey rcvrKey = Registry.CurrentUser.OpenSubKey(@"Software\Citrix\Receiver");
                            certIdentStr = (string)rcvrKey.GetValue("CertExcept");
                            rcvrKey.Close();
                        }
                        catch (Exception e)
                        {
                            certIdentStr = null;
                        }
                        // The identity joins simple name, subject, expiry date as dd-MM-yy in the
                        // invariant culture, and certificate hash with colons. A renewed or
                        // changed certificate gives a different string and prompts again.
                        String certIdent = serverCert.GetNameInfo(X509NameType.SimpleName, false);
                        certIdent += ":";
                        certIdent += serverCert.Subject;
                        certIdent += ":";
                        certIdent += serverCert.NotAfter.ToString("dd-MM-yy", System.Globalization.CultureInfo.InvariantCulture);
                        certIdent += ":";
                        certIdent += serverCert.GetCertHashString();
                        // A match with the stored CertExcept accepts without asking; a missing
                        // value or key leaves certIdentStr null and leads to the prompt.
                        if ((null != certIdentStr) && (0 == certIdent.CompareTo(certIdentStr)))
                        {
                            return true;
                        }
                        else
                        {
                            res = ShowWarning(String.Format(Properties.Resources.helpMsgTempWarning, connSite, chainString), Properties.Resources.CertBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                            if (DialogResult.Yes == res)
                            {
                                // Only one exception is stored, so accepting a new self-signed
                                // certificate replaces the previous one. A failed write still
                                // accepts this connection.
                                try
                                {
                                    RegistryKey rcvrKey = Registry.CurrentUser.CreateSubKey(@"Software\Citrix\Receiver", RegistryKeyPermissionCheck.ReadWriteSubTree);
                                    rcvrKey.SetValue("CertExcept", certIdent);
                                    rcvrKey.Close();
                                }
                                catch (Exception e)
                                {
                                }
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // All other policy errors land here. The self-signed hint is added only
                        // for a self-issued leaf when policy allows self-signed certificates, as
                        // when such a certificate has expired.
                        String hlpStr = "";
                        if ((serverCert.Subject.CompareTo(serverCert.Issuer) == 0) && (nsscertValue == 0))
                        {
                            hlpStr = Properties.Resources.hlpMsgselfsigned;
                        }

                        String cserr = ChainErrorString(chain);
                        // A name mismatch is first found by exact string comparison with connSite.
                        // Names that also fail domainsMatch abort with HotSpotException, so the
                        // error dialog below is not shown for them.
                        if (connSite.CompareTo(serverCert.GetNameInfo(X509NameType.SimpleName, false)) != 0)
                        {
                            cserr += Properties.Resources.CertNameMismatch;
                            if (!domainsMatch(connSite, serverCert.GetNameInfo(X509NameType.SimpleName, false)))
                            {
                                throw new HotSpotException(serverCert.GetNameInfo(X509NameType.SimpleName, false));
                            }
                        }

                        String helpMsg = Properties.Resources.helpMsgIssueWarning;
                        // The dialog offers only OK, and the connection is rejected after it.
                        ShowWarning(String.Format(helpMsg, hlpStr, connSite, cserr, chainString), Properties.Resources.CertBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Installs ValidateSSLCert as the process-wide ServicePointManager callback on every call,
        /// then returns a SOAP or HTTP provider by case-insensitive name. Any other name throws
        /// ArgumentException.
        /// </summary>
        public static IProvider GetProvider(string type)
        {
            // Overide the default certifcate hander with one of Receivers, so we can launch the warning
            // dialog, instead of failing
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateSSLCert);

            if (type.Equals("soap", System.StringComparison.OrdinalIgnoreCase))
            {
                return new SOAPProvider();
            }
            else if (type.Equals("http", System.StringComparison.OrdinalIgnoreCase))
            {
                return new HTTPProvider();
            }

            throw new System.ArgumentException();
        }
    }
}
