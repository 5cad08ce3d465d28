/*
 * Lets the user pick a license mechanism for installed products, writes that choice into each
 * product's INI file, and stores the license-server list typed in the box in the user's
 * environment variables. At load, the Load… methods read lines from products.ini in the current
 * directory and check the registry and disk for each one. The results go into dictionaries, one
 * set per architecture, keyed by product name plus version with the dots removed. The combo boxes
 * are bound to these dictionaries, and VersionChange reads the stored type back into the security
 * combo. Apply sends the selection through ProcessData or UpdateAll…, which write [wss_Security]
 * Type only after finding the needed DLLs in the recorded security directory, and then updates the
 * environment variables. The check button starts a checkout program from the licensing directory,
 * with the current server lists in its environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows.Forms;
using System.Globalization;
using System.Security.AccessControl;

namespace SecurityTool
{
    public class MainForm : Form
    {
        /// <summary>
        /// Writes one key into an INI file through the Win32 profile API. IniWriteValue wraps this
        /// call and ignores its result.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
        string val, string filePath);
        /// <summary>
        /// Reads one INI key into retVal, copying at most size characters including the terminator.
        /// It falls back to def when the file, section or key is absent. IniReadValue and the
        /// second-INI step in ProcessData call it.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
        string key, string def, StringBuilder retVal,
        int size, string filePath);

        /// <summary>
        /// Sorted copies of the dictionary keys plus an "All Products" entry. They are built once
        /// in MainForm_Load, and OSlist_SelectedIndexChanged swaps them into Products_Combo.
        /// </summary>
        List<string> ProductsListx86;
        List<string> ProductsListx64;

        /// <summary>
        /// Set once at load. It gates the machine-wide variable write, the second INI write in
        /// ProcessData and re-enabling the server box after a USB selection.
        /// </summary>
        bool bAdmin;
        /// <summary>
        /// Only decides whether the 64-bit registry view loaders run at load.
        /// </summary>
        bool bWinX64;
        bool bX64App;

        private System.ComponentModel.IContainer components = null;

        private Label P2VER_LBL;
        private Label SECTYPE_LBL;
        private Label LICSERVER_LBL;
        private TextBox LICSERVER_TB;
        private Label NOTE_LBL;
        private ComboBox PRODUCTVER_CB;
        private ComboBox SECTYPE_CB;
        private Button APPLY_BT;
        private Button CHECK_BT;
        private Button CANCEL_BT;
        private Button OK_BT;

        private CheckBox PORTAL_CHK;
        private ComboBox Products_Combo;
        private Label label1;
        private Label CheckoutText;
        private Label label2;

        /// <summary>
        /// USBCheck switches on SECTYPE_CB.SelectedIndex, so the order of this array is fixed by
        /// that switch: inserting or moving an entry shifts every case there. These strings are
        /// also what normally ends up in an INI's Type key, apart from the fallback names
        /// FlexNet11Support can return.
        /// </summary>
        private string[] VFSecType = { "FNP1116", "FNP1114", "FNP1113", "FNP1112", "FNP1111", "FLXNET11", "USB", "SECALS", "TKN1116", "TKN1114", "TKN1113", "TKN1112", "TKN1111", "TOKENNET" };
        private string[] VFSecDll = { "FNP1116.dll", "FNP1114.dll", "FNP1113.dll", "FNP1112.dll", "FNP1111.dll", "FlxNet11.dll", "USB.dll", "SECALS.dll", "TKN1116.dll", "TKN1114.dll", "TKN1113.dll", "TKN1112.dll", "TKN1111.dll", "TOKENNet.dll" };

        List<string> MasterProductsList = new List<string>() {
            "INPLANT",
            "PIPEPHASE",
            "Visual Flow",
            "PRO/II",
            "SIM4ME",
            "SIM4MEPORTAL",
            "Connoisseur"
         };

        /// <summary>
        /// Maps a product name to the versions found for it, written exactly as in products.ini,
        /// dots kept. Products_Combo_SelectedIndexChanged may append "All Versions" to these lists
        /// in place, which is why the loops over them skip that entry.
        /// </summary>
        Dictionary<string, List<string>> ProductVersionDictionaryx86 = new Dictionary<string, List<string>>();
        Dictionary<string, List<string>> ProductVersionDictionaryx64 = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keyed by product name plus version with the dots removed, e.g. "ABC" and "10.2" give
        /// "ABC102". The value is the INI file whose [wss_Security] Type is read and written.
        /// Loaders add a key only when it is absent, so the first line that produces a key wins.
        /// </summary>
        Dictionary<string, string> ProductVersionIniPathDictionaryx86 = new Dictionary<string, string>();
        Dictionary<string, string> ProductVersionIniPathDictionaryx64 = new Dictionary<string, string>();
        Dictionary<string, string> ProductAndPortalVersionDictionaryx86 = new Dictionary<string, string>();
        Dictionary<string, string> ProductAndPortalVersionDictionaryx64 = new Dictionary<string, string>();
        /// <summary>
        /// Same key scheme. The value is the directory that must hold ScIntf.dll and the DLL named
        /// after the chosen type before Apply writes anything.
        /// </summary>
        Dictionary<string, string> ProductVersionSecurityDirx86 = new Dictionary<string, string>();
        Dictionary<string, string> ProductVersionSecurityDirx64 = new Dictionary<string, string>();
        /// <summary>
        /// Product name plus dotted version, as read from the OLD_PRODUCTS section.
        /// FlexNet11Support looks entries up using the same concatenation.
        /// </summary>
        List<string> OldProductSupportList = new List<string>();

        /// <summary>
        /// Current server lists for the two license variables. They are read at load from the user
        /// scope with a machine-scope fallback, refreshed from the box by Apply, and passed to the
        /// checkout process by USBCheck.
        /// </summary>
        string sEnvFNPPath = "";
        string sEnvALSPath = "";

        /// <summary>
        /// Newline-separated "product version" entries that Apply could not update. It is reset at
        /// the start of each Apply and shown afterwards when not empty.
        /// </summary>
        string sLog = "";
        string sFxnet11Log = "";

        private ComboBox OSlist;

        /// <summary>
        /// Registry path prefix used by LoadDATACON, which assigns it on every call.
        /// </summary>
        string ZaldeLin_Key_Base = "";

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs every loader before building the product lists, because those lists are copied from
        /// the dictionaries and later additions would not appear in the combos.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            CHECK_BT.Visible = true; //USB should always have the applicaton, so we will always have it visible.

            // DropDownList stops the user from typing free text into these combos; the code still
            // sets SECTYPE_CB.Text itself in VersionChange.
            OSlist.DropDownStyle = ComboBoxStyle.DropDownList;
            Products_Combo.DropDownStyle = ComboBoxStyle.DropDownList;
            SECTYPE_CB.DropDownStyle = ComboBoxStyle.DropDownList;
            PRODUCTVER_CB.DropDownStyle = ComboBoxStyle.DropDownList;

            // The handlers compare OSlist.Text against these exact strings to choose between the
            // x86 and x64 dictionaries, so the wording must stay identical everywhere.
            OSlist.Items.Add("x86 (32-bit)");
            OSlist.Items.Add("x64 (64-bit)");

            if (Environment.Is64BitOperatingSystem)
            {
                bWinX64 = true;
            }

            bAdmin = IsUserAdministrator();

            // All these calls fill the x86 dictionaries except LoadSimCentral, which fills the x64
            // ones. That covers the loaders called with false and those that take no flag.
            LoadDATACON();
            LoadDYNSIM();
            LoadHEXTRAN();
            LoadInplant();
            LoadPIPEPHASE();
            LoadPortal(false);
            LoadPROII(false);
            LoadROMeo(false);
            LoadVISUALFLOW();
            LoadSimCentral();

            // The same three sections are scanned again through the 64-bit registry view, this
            // time filling the x64 dictionaries.
            if (bWinX64)
            {
                LoadPROII(bWinX64);
                LoadPortal(bWinX64);
                LoadROMeo(bWinX64);
            }

            // OldProductSupportList is consulted only when Apply runs, so loading it after the
            // products is enough.
            LoadFLEXNETUnsupported();

            ProductsListx86 = ProductVersionDictionaryx86.Keys.ToList();
            ProductsListx64 = ProductVersionDictionaryx64.Keys.ToList();

            if (ProductsListx86.Count > 0)
            {
                this.ProductsListx86.Add("All Products");
                this.ProductsListx86.Sort();
                // Setting SelectedIndex raises OSlist_SelectedIndexChanged, which already binds
                // the x86 list; the next line binds the same list again.
                OSlist.SelectedIndex = 0;
                Products_Combo.DataSource = ProductsListx86;

                // With only 32-bit products found, the architecture choice is locked on x86.
                if (ProductsListx64.Count == 0)
                {
                    OSlist.Enabled = false;
                }
            }

            // When both lists have products, the x64 list is prepared here but stays unbound until
            // the user switches OSlist.
            if (ProductsListx64.Count > 0)
            {
                ProductsListx64.Add("All Products");
                ProductsListx64.Sort();

                // For a machine with only 64-bit products, selects the second item and locks the
                // choice.
                if (ProductsListx86.Count == 0)
                {
                    OSlist.SelectedIndex = 1;
                    Products_Combo.DataSource = ProductsListx64;
                    OSlist.Enabled = false;
                }
            }

            // With nothing found, every action button is disabled and only Exit remains usable.
            if (ProductsListx86.Count == 0 && ProductsListx64.Count == 0)
            {
                OSlist.Enabled = false;
                OK_BT.Enabled = false;
                APPLY_BT.Enabled = false;
                CHECK_BT.Enabled = false;
            }

            // Binding may raise SecurityTypeChange for the first entry before the variables are
            // read. The assignment to the box further down fills it again once the values are
            // known.
            SECTYPE_CB.DataSource = VFSecType;

            // The user value wins. The machine value is read only when the user value is missing
            // or empty.
            sEnvFNPPath = Environment.GetEnvironmentVariable("IPASSI_LICENSE_FILE", EnvironmentVariableTarget.User);
            sEnvALSPath = Environment.GetEnvironmentVariable("MELNOVO_LICENSE_SERVER_LIST", EnvironmentVariableTarget.User);
            if (String.IsNullOrEmpty(sEnvFNPPath))
            {
                sEnvFNPPath = Environment.GetEnvironmentVariable("IPASSI_LICENSE_FILE", EnvironmentVariableTarget.Machine);
            }

            if (String.IsNullOrEmpty(sEnvALSPath))
            {
                sEnvALSPath = Environment.GetEnvironmentVariable("MELNOVO_LICENSE_SERVER_LIST", EnvironmentVariableTarget.Machine);
            }

            // The first security type in VFSecType is not SECALS, so the box starts with the FNP
            // list, matching SecurityTypeChange.
            LICSERVER_TB.Text = sEnvFNPPath;
            CheckoutText.Visible = true;

            // The title suffix shows whether the machine-wide variable writes and the second INI
            // write will run.
            if (bAdmin)
            {
                LICSERVER_TB.Enabled = true;
                this.Text = this.Text + ": Administrator";
            }
            else
            {
                this.Text = this.Text + ": Standard User";
            }
        }

        private void LoadInstallVersions2(string sProductName)
        {
            List<string> foundVers = new List<string>();
            bool isInstalled = false;
            bool isPathFound = false;

            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZaldeLin\\" + sProductName);
            if (key != null)
            {
                isInstalled = true;
                string[] vers = key.GetSubKeyNames();
                key.Close();

                foreach (string ver in vers)
                {
                    //Make sure it does not already exist
                    if (ver.CompareTo("CurrentVersion") != 0 && !foundVers.Contains(ver))
                    {
                        isPathFound = LoadIniPaths(sProductName, "ZALDELIN", ver);
                        if (isPathFound)
                        {
                            foundVers.Add(ver);
                        }
                    }


                }
            }

            if (ProductVersionDictionaryx86.ContainsKey(sProductName))
            {
                if (isInstalled)
                {
                    //Get Union of 2 Version Lists
                    ProductVersionDictionaryx86[sProductName] = foundVers.Union(ProductVersionDictionaryx86[sProductName]).ToList();
                }
            }

            //Create the entry in the dictionary if this is a new product
            if (!ProductVersionDictionaryx86.ContainsKey(sProductName))
            {
                if (isInstalled)
                {
                    ProductVersionDictionaryx86.Add(sProductName, foundVers);
                }
            }

        }

        private bool LoadIniPaths(string sProductName, string localRegKey, string subkey)
        {
            RegistryKey local = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZaldeLin\\" + sProductName + "\\" + subkey);
            if (local != null)
            {
                subkey = Regex.Replace(subkey, "[.]", "");
                string sIniFilepath = "";
                string sSPVer = "";

                string sSecDir = "";

                if (sProductName.CompareTo("SIM4MEPORTAL") == 0)
                {
                    sIniFilepath = System.Convert.ToString(local.GetValue("INSTALLDIR")) + "\\User\\SIM4MEPortal.ini";

                    if (sIniFilepath.Equals(""))
                    {
                        return false;
                    }
                    
                    sSecDir = getLatestLicensingDir();
                }
                else
                {
                    sIniFilepath = System.Convert.ToString(local.GetValue("SecIni"));
                    if (sIniFilepath.Equals(""))
                    {
                        return false;
                    }

                    sSecDir = getLatestLicensingDir();
                    sSPVer = Regex.Replace(System.Convert.ToString(local.GetValue("PortalVersion")), "[.]", "");

                    if (!ProductAndPortalVersionDictionaryx86.ContainsKey(sProductName + subkey) && sSPVer.CompareTo("") != 0)
                    {
                        ProductAndPortalVersionDictionaryx86.Add(sProductName + subkey, sSPVer);
                    }
                }

                local.Close();

                if (!ProductVersionSecurityDirx86.ContainsKey(sProductName + subkey) && sSecDir.CompareTo("") != 0)
                {
                    ProductVersionSecurityDirx86.Add(sProductName + subkey, sSecDir);
                }
                           

                if (!ProductVersionIniPathDictionaryx86.ContainsKey(sProductName + subkey) && sIniFilepath.CompareTo("") != 0)
                {
                    ProductVersionIniPathDictionaryx86.Add(sProductName + subkey, sIniFilepath);
                    return true;
                }
            }//end if (local != null)
            return false;
        }


        /// <summary>
        /// The Win32 call creates the file and the section when they are missing, provided the
        /// folder exists.
        /// </summary>
        public void IniWriteValue(string path, string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path);
        }

        /// <summary>
        /// Values longer than 254 characters are cut off by the 255-character buffer. A missing
        /// file, section or key returns "", which callers treat as "not set".
        /// </summary>
        public string IniReadValue(string path, string Section, string Key)
        {
            StringBuilder result = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", result, 255, path);
            return result.ToString();
        }

        /// <summary>
        /// Runs when the version combo changes. It finds the INI for the selected product and
        /// version in the current architecture's dictionary, reads its stored Type and selects the
        /// matching security entry, then recomputes PORTAL_CHK.Enabled.
        /// </summary>
        private void VersionChange(object sender, EventArgs e)
        {
            // Dots are stripped to build the dictionary key. "All Versions" has no dots, so it
            // survives the replace and the comparison still works.
            string val = Regex.Replace(PRODUCTVER_CB.Text.Trim(), "[.]", "");
            if (val.CompareTo("All Versions") != 0)
            {
                string path = "";
                Dictionary<string, string> iniPaths = OSlist.Text.Equals("x86 (32-bit)") ? ProductVersionIniPathDictionaryx86 : ProductVersionIniPathDictionaryx64;

                if (iniPaths.ContainsKey(Products_Combo.Text.Trim() + val))
                {
                    path = iniPaths[(Products_Combo.Text.Trim() + val)];
                }
                else
                {
                    // No INI is recorded for this key, so the security selection is cleared and
                    // PORTAL_CHK is left as it was.
                    SECTYPE_CB.Text = "";
                    return;
                }

                string sStoredType = this.IniReadValue(path, "wss_Security", "Type");

                // An empty value also results from a missing file or key, since IniReadValue
                // returns "". The message is shown, but the code carries on and the final branch
                // sets the combo to the empty value.
                if (sStoredType.CompareTo("") == 0)
                {
                    MessageBox.Show("Error while reading security type for " + Products_Combo.Text.Trim() + " " + PRODUCTVER_CB.Text.Trim());
                }

                // These branches undo FlexNet11Support, mapping each fallback name stored for old
                // products back to the entry the user picked. For example, "TKN1113BAK" selects
                // "TKN1113" and "FLXNET" selects "FLXNET11".
                if (sStoredType.Equals("FLXNET"))
                {
                    SECTYPE_CB.Text = "FLXNET11";
                }
                else if (sStoredType.Equals("TKNNET"))
                {
                    SECTYPE_CB.Text = "TOKENNET";
                }
                else if (sStoredType.Equals("FNP1111BAK"))
                {
                    SECTYPE_CB.Text = "FNP1111";
                }
                else if (sStoredType.Equals("TKN1111BAK"))
                {
                    SECTYPE_CB.Text = "TKN1111";
                }
                else if (sStoredType.Equals("FNP1112BAK"))
                {
                    SECTYPE_CB.Text = "FNP1112";
                }
                else if (sStoredType.Equals("TKN1112BAK"))
                {
                    SECTYPE_CB.Text = "TKN1112";
                }
                else if (sStoredType.Equals("FNP1113BAK"))
                {
                    SECTYPE_CB.Text = "FNP1113";
                }
                else if (sStoredType.Equals("TKN1113BAK"))
                {
                    SECTYPE_CB.Text = "TKN1113";
                }
                else if (sStoredType.Equals("FNP1114BAK"))
                {
                    SECTYPE_CB.Text = "FNP1114";
                }
                else if (sStoredType.Equals("TKN1114BAK"))
                {
                    SECTYPE_CB.Text = "TKN1114";
                }
                else if (sStoredType.Equals("FNP1116BAK"))
                {
                    SECTYPE_CB.Text = "FNP1116";
                }
                else if (sStoredType.Equals("TKN1116BAK"))
                {
                    SECTYPE_CB.Text = "TKN1116";
                }
                else if (sStoredType.Equals("SECALS"))
                {
                    SECTYPE_CB.Text = "SECALS";
                }
                else
                {
                    // Covers names that are stored unchanged, such as "USB", "SECALS" or
                    // "FNP1114".
                    SECTYPE_CB.Text = sStoredType;
                }
            }

            PORTAL_CHK.Enabled = canApplySecurityToPortal();
        }

        /// <summary>
        /// Only the x86 dictionaries are consulted. A product with no x86 version list gives false;
        /// with "All Versions" selected, the result is true only when every listed version has an
        /// entry in ProductAndPortalVersionDictionaryx86. A single version needs its own entry.
        /// </summary>
        private bool canApplySecurityToPortal()
        {
            String selectedVersion = Regex.Replace(PRODUCTVER_CB.Text.Trim(), "[.]", "");
            String selectedProduct = Products_Combo.Text.Trim();

            if( selectedVersion.Equals("All Versions"))
            {
                if (!ProductVersionDictionaryx86.ContainsKey(selectedProduct))
                {
                    return false;
                }

                foreach (string ver in ProductVersionDictionaryx86[selectedProduct])
                {
                    selectedVersion = Regex.Replace(ver, "[.]", "");
                    // The "All Versions" item may sit in the list itself, added by
                    // Products_Combo_SelectedIndexChanged, so it is not required to have an entry.
                    if (!ProductAndPortalVersionDictionaryx86.ContainsKey(selectedProduct + selectedVersion) && !selectedVersion.Equals("All Versions") )
                    {
                        return false;
                    }
                }

                return true;
            }
            else if (ProductAndPortalVersionDictionaryx86.ContainsKey(selectedProduct+selectedVersion))
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Handles the Apply button and is also called by OK_BT_Click. It first stores the box text
        /// in the server field that matches the chosen type, then writes the type to the selected
        /// INIs and finally updates the environment variables. Any exception stops the run with one
        /// warning, and INIs written before the exception keep their new value.
        /// </summary>
        private void Apply(object sender, EventArgs e)
        {
            try
            {
                sLog = "";

                string val = PRODUCTVER_CB.Text.Trim();

                // Only one of the two fields is refreshed, so the other keeps the value read at
                // load or set by an earlier Apply.
                if (SECTYPE_CB.Text == "SECALS")
                {
                    sEnvALSPath = LICSERVER_TB.Text;
                }
                else
                {
                    sEnvFNPPath = LICSERVER_TB.Text;
                }

                string productSel = Products_Combo.Text.Trim();
                
                Cursor.Current = Cursors.WaitCursor;
                
                // The dictionaries used depend only on the OSlist text, not on the machine's own
                // architecture.
                if (OSlist.Text.Equals( "x86 (32-bit)" ))
                {
                    if (productSel.Equals("All Products"))
                    {
                        UpdateAllProductsx86();
                    }
                    else
                    {
                        ProcessDatax86(productSel, val);
                    }
                }
                else
                {
                    if (productSel.Equals("All Products"))
                    {
                        UpdateAllProductsx64();
                    }
                    else
                    {
                        ProcessDatax64(productSel, val);
                    }
                }
                
                // Runs after all INI writes, even when some products were logged as not updated.
                ChangeEnvVariable();
               
                Cursor.Current = Cursors.Default;

                // An entry reaches sLog only when a security directory was recorded but one of the
                // two DLLs is missing. Products with no recorded INI or directory are skipped
                // without a message.
                if (!sLog.Equals(""))
                {
                    MessageBox.Show("The license type for following products are NOT updated.\nRetrofitting the products may be necessary. Please contact ZaldeLin Technical Support.\n" + sLog, "Security Selection Tool", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }
            catch (Exception)
            {
                MessageBox.Show("An error occurred while applying the settings.", "Warning");
            }
        }

        /// <summary>
        /// "All Products" lives only in the list copies built in MainForm_Load, so every key here is a
        /// real product.
        /// </summary>
        private void UpdateAllProductsx86()
        {

            foreach (string product in ProductVersionDictionaryx86.Keys)
            {
                if (!product.Equals("All Products"))
                {
                    ProcessDatax86(product, "All Versions");
                }
            }
        }

        /// <summary>
        /// Updates one product version, or every version when given "All Versions". The INI is
        /// written only when the recorded security directory holds both ScIntf.dll and the DLL
        /// named after the string FlexNet11Support returns.
        /// </summary>
        private void ProcessDatax86(string sProductName, string sProductVersion)
        {
            string secUpdated;
            // Dotted versions become dictionary keys, e.g. "9.1" becomes "91".
            string sVersion = Regex.Replace(sProductVersion, "[.]", "");
            if (sVersion.CompareTo("All Versions") == 0)
            {
                UpdateAllVersionsx86(sProductName);
                return;
            }

            string path = "";

            if (ProductVersionIniPathDictionaryx86.ContainsKey(sProductName + sVersion))
            {
                path = ProductVersionIniPathDictionaryx86[(sProductName + sVersion)];
            }
            else
            {
                // No INI is recorded for this key, so there is nothing to update and nothing is
                // logged.
                return;
            }

            if (ProductVersionSecurityDirx86.ContainsKey(sProductName + sVersion))
            {
                // The dotted version is passed because OldProductSupportList keeps versions
                // exactly as written in products.ini.
                secUpdated = FlexNet11Support(sProductName, sProductVersion);
                // Example: type FNP1114 with directory D checks D\FNP1114.dll. When an old-product
                // fallback applies, the file checked uses the fallback name instead, such as
                // D\FNP1114BAK.dll.
                string filedll = getSecDirx86(sProductName + sVersion) + "\\" + secUpdated + ".dll";
                string SimCI = getSecDirx86(sProductName + sVersion) + "\\ScIntf.dll";

                bool bSCIdll = File.Exists(SimCI);
                bool bdll = File.Exists(filedll);

                if (bSCIdll && bdll)
                {
                    IniWriteValue(path, "wss_Security", "Type", secUpdated);
                    
                    // For the one product name compared here, and only with administrator rights,
                    // the type is also written to proii.ini in the folder named by [GUIDefaults]
                    // SysConfigDir of the product INI. The folder and file name are joined without
                    // a separator, so SysConfigDir must end with a backslash.
                    if (bAdmin &&  sProductName.Equals("PRO/II"))
                    {
                        StringBuilder sbResult = new StringBuilder(255);
                        GetPrivateProfileString("GUIDefaults", "SysConfigDir", "", sbResult, 255, path);
                        String sProiiIniPath = sbResult + "proii.ini";
                        IniWriteValue(sProiiIniPath, "wss_Security", "Type", secUpdated);
                    }
                }
                else
                {
                    // Logged with the dotted version, so the message matches what the user saw in
                    // the combo.
                    sLog = sLog + "\n" + sProductName + " " + sProductVersion;
                }
            }
        }


        /// <summary>
        /// Same as UpdateAllProductsx86, but over the x64 dictionary.
        /// </summary>
        private void UpdateAllProductsx64()
        {

            foreach (string product in ProductVersionDictionaryx64.Keys)
            {
                if (!product.Equals("All Products"))
                {
                    ProcessDatax64(product, "All Versions");
                }
            }
        }

        /// <summary>
        /// Mirror of ProcessDatax86 using the x64 dictionaries. The key lookups, the DLL checks,
        /// the second INI write and the logging follow the same rules.
        /// </summary>
        private void ProcessDatax64(string sProductName, string sProductVersion)
        {
            string secUpdated;
            string sVersion = Regex.Replace(sProductVersion, "[.]", "");
            if (sVersion.CompareTo("All Versions") == 0)
            {
                UpdateAllVersionsx64(sProductName);
                return;
            }

            string path = "";

            if (ProductVersionIniPathDictionaryx64.ContainsKey(sProductName + sVersion))
            {
                path = ProductVersionIniPathDictionaryx64[(sProductName + sVersion)];
            }
            else
            {
                return;
            }

            if (ProductVersionSecurityDirx64.ContainsKey(sProductName + sVersion))
            {
                secUpdated = FlexNet11Support(sProductName, sProductVersion);
                string filedll = getSecDirx64(sProductName + sVersion) + "\\" + secUpdated + ".dll";
                string SimCI = getSecDirx64(sProductName + sVersion) + "\\ScIntf.dll";

                bool bSCIdll = File.Exists(SimCI);
                bool bdll = File.Exists(filedll);

                if (bSCIdll && bdll)
                {
                    IniWriteValue(path, "wss_Security", "Type", secUpdated);

                    if (bAdmin && sProductName.Equals("PRO/II"))
                    {
                        StringBuilder sbResult = new StringBuilder(255);
                        GetPrivateProfileString("GUIDefaults", "SysConfigDir", "", sbResult, 255, path);
                        String sProiiIniPath = sbResult + "proii.ini";
                        IniWriteValue(sProiiIniPath, "wss_Security", "Type", secUpdated);
                    }
                }
                else
                {
                    sLog = sLog + "\n" + sProductName + " " + sProductVersion;
                }
            }
        }

        /// <summary>
        /// Chooses the string to store as Type. Normally this is the security combo's text, but for
        /// products listed in OldProductSupportList some types are replaced by a fallback name:
        /// e.g. TKN1113 becomes "TKN1113BAK" and FLXNET11 becomes "FLXNET". Types without a case
        /// here, such as USB and SECALS, are returned unchanged, and VersionChange maps the
        /// fallback names back.
        /// </summary>
        private string FlexNet11Support(string sProduct, string sVersion)
        {
            string sSecType = SECTYPE_CB.Text;

            switch (sSecType)
            {
                case "FLXNET11":
                    // The lookup key is the product plus the version exactly as the caller passed
                    // it, so it must match the OLD_PRODUCTS line including the dots.
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "FLXNET";
                    }
                    break;
                case "TOKENNET":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "TKNNET";
                    }
                    break;
                case "FNP1111":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "FNP1111BAK";
                    }
                    break;
                case "TKN1111":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "TKN1111BAK";
                    }
                    break;

                case "FNP1112":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "FNP1112BAK";
                    }
                    break;

                case "TKN1112":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "TKN1112BAK";
                    }
                    break;

                case "FNP1113":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "FNP1113BAK";
                    }
                    break;

                case "TKN1113":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "TKN1113BAK";
                    }
                    break;

                case "FNP1114":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "FNP1114BAK";
                    }
                    break;

                case "TKN1114":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "TKN1114BAK";
                    }
                    break;

                case "FNP1116":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "FNP1116BAK";
                    }
                    break;

                case "TKN1116":
                    if (OldProductSupportList.Contains(sProduct + sVersion))
                    {
                        sFxnet11Log = sFxnet11Log + "\n" + sProduct + " " + sVersion;
                        return "TKN1116BAK";
                    }
                    break;

                default:
                    return SECTYPE_CB.Text;
            }
            return SECTYPE_CB.Text;
        }

        /// <summary>
        /// Returns the recorded security directory for a dotless key, or "" when the key is absent.
        /// </summary>
        private string getSecDirx86(string sKey)
        {
            if (ProductVersionSecurityDirx86.ContainsKey(sKey))
            {
                return ProductVersionSecurityDirx86[sKey];
            }
            return "";
        }

        /// <summary>
        /// x64 counterpart of getSecDirx86, with the same empty result for an unknown key.
        /// </summary>
        private string getSecDirx64(string sKey)
        {
            if (ProductVersionSecurityDirx64.ContainsKey(sKey))
            {
                return ProductVersionSecurityDirx64[sKey];
            }
            return "";
        }

        private void UpdatePortalIni(string sProductName, string sProductVersion)
        {
            if (sProductVersion.Equals("All Versions"))
            {
                foreach (string ver in ProductVersionDictionaryx86[sProductName])
                {
                    string sVersion = Regex.Replace(ver, "[.]", "");
                    if (!sVersion.Equals("All Versions"))
                    {
                        UpdatePortalIni(sProductName, sVersion);
                    }
                }
            }


            if (ProductAndPortalVersionDictionaryx86.ContainsKey(sProductName + sProductVersion))
            {
                string spPath = "";
                string sPortalKey = "";
                if (ProductAndPortalVersionDictionaryx86.ContainsKey(sProductName + sProductVersion))
                {
                    sPortalKey = ProductAndPortalVersionDictionaryx86[sProductName + sProductVersion].Trim();
                }
                else
                {
                    return;
                }

                if (ProductVersionIniPathDictionaryx86.ContainsKey("SIM4MEPORTAL" + sPortalKey))
                {
                    spPath = ProductVersionIniPathDictionaryx86["SIM4MEPORTAL" + sPortalKey];
                }
                else
                {
                    return;
                }

                IniWriteValue(spPath, "wss_Security", "Type", SECTYPE_CB.Text);
            }

        }

        /// <summary>
        /// Applies the chosen type to every listed version of one product, skipping the "All
        /// Versions" item that Products_Combo_SelectedIndexChanged may have appended. Unlike
        /// ProcessDatax86, this loop writes only the product's own INI and never the second one.
        /// </summary>
        private void UpdateAllVersionsx86(string sProductName)
        {
            // The product must be a key of ProductVersionDictionaryx86. Its callers take names
            // from that dictionary's keys or from the combo bound to them.
            foreach (string ver in ProductVersionDictionaryx86[sProductName])
            {
                string sVersion = Regex.Replace(ver, "[.]", "");
                // The raw item is tested, but "All Versions" has no dots, so either form would
                // match.
                if (ver.Equals("All Versions"))
                {
                    continue;
                }

                string path = "";
                if (ProductVersionIniPathDictionaryx86.ContainsKey(sProductName + sVersion))
                {
                    path = ProductVersionIniPathDictionaryx86[(sProductName + sVersion)];
                }
                else
                {
                    continue;
                }

                if (ProductVersionSecurityDirx86.ContainsKey(sProductName + sVersion))
                {
                    // The dotted version goes to FlexNet11Support and to the log, and the dotless
                    // one builds the dictionary keys.
                    string secUpdated = FlexNet11Support(sProductName, ver);
                    string filedll = getSecDirx86(sProductName + sVersion) + "\\" + secUpdated + ".dll";
                    string SimCI = getSecDirx86(sProductName + sVersion) + "\\ScIntf.dll";

                    bool bSCIdll = File.Exists(SimCI);
                    bool bdll = File.Exists(filedll);

                    if (bSCIdll && bdll)
                    {
                        IniWriteValue(path, "wss_Security", "Type", secUpdated);
                    }
                    else
                    {
                        sLog = sLog + "\n" + sProductName + " " + ver;
                    }
                }
            }
        }


        /// <summary>
        /// x64 mirror of UpdateAllVersionsx86, with the same skips, DLL checks and logging.
        /// </summary>
        private void UpdateAllVersionsx64(string sProductName)
        {
            foreach (string ver in ProductVersionDictionaryx64[sProductName])
            {
                string sVersion = Regex.Replace(ver, "[.]", "");
                if (ver.Equals("All Versions"))
                {
                    continue;
                }

                string path = "";
                if (ProductVersionIniPathDictionaryx64.ContainsKey(sProductName + sVersion))
                {
                    path = ProductVersionIniPathDictionaryx64[(sProductName + sVersion)];
                }
                else
                {
                    continue;
                }

                if (ProductVersionSecurityDirx64.ContainsKey(sProductName + sVersion))
                {
                    string secUpdated = FlexNet11Support(sProductName, ver);
                    string filedll = getSecDirx64(sProductName + sVersion) + "\\" + secUpdated + ".dll";
                    string SimCI = getSecDirx64(sProductName + sVersion) + "\\ScIntf.dll";

                    bool bSCIdll = File.Exists(SimCI);
                    bool bdll = File.Exists(filedll);

                    if (bSCIdll && bdll)
                    {
                        IniWriteValue(path, "wss_Security", "Type", secUpdated);
                    }
                    else
                    {
                        sLog = sLog + "\n" + sProductName + " " + ver;
                    }
                }

            }
        }

        /// <summary>
        /// Keeps the box under MELNOVO_LICENSE_SERVER_LIST when SECALS is chosen and under
        /// IPASSI_LICENSE_FILE otherwise. An empty box leaves the variable as it was, so clearing
        /// the box never removes a stored list. Writing the machine-wide value needs administrator
        /// rights, hence the bAdmin guard. Neither call changes this process's own environment.
        /// </summary>
        private void ChangeEnvVariable()
        {
            if (LICSERVER_TB.Text.Length != 0)
            {
                string envName = SECTYPE_CB.Text == "SECALS" ? "MELNOVO_LICENSE_SERVER_LIST" : "IPASSI_LICENSE_FILE";
                Environment.SetEnvironmentVariable(envName, LICSERVER_TB.Text, EnvironmentVariableTarget.User);
                if (bAdmin)
                {
                    Environment.SetEnvironmentVariable(envName, LICSERVER_TB.Text, EnvironmentVariableTarget.Machine);
                }
            }
        }

        /// <summary>
        /// Handles the check button. It maps the selected security type to a checkout program,
        /// looks for that program in the licensing directory for the current architecture, and
        /// starts it with both server lists in its environment.
        /// </summary>
        private void USBCheck(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            
            int index = SECTYPE_CB.SelectedIndex;
            string checkOutApp = "";

            // The case numbers follow the order of VFSecType, from 0 for FNP1116 through 13 for
            // TOKENNET. Index 7, SECALS, has no program and, like an empty selection (-1), falls
            // to the default message.
            switch (index)
            {
                case 0:
                    checkOutApp = "FNP1116Checkout.exe";
                    break;
                case 1:
                    checkOutApp = "FNP1114Checkout.exe";
                    break;
                case 2:
                    checkOutApp = "FNP1113Checkout.exe";
                    break;
                case 3:
                    checkOutApp = "FNP1112Checkout.exe";
                    break;
                case 4:
                    checkOutApp = "FNP1111Checkout.exe";
                    break;
                case 5:
                    checkOutApp = "FLEXnetCheckout.exe";
                    break;
                case 6:
                    checkOutApp = "USBKeyCheck.exe";
                    break;
                case 8:
                    checkOutApp = "TKN1116Checkout.exe";
                    break;
                case 9:
                    checkOutApp = "TKN1114Checkout.exe";
                    break;
                case 10:
                    checkOutApp = "TKN1113Checkout.exe";
                    break;
                case 11:
                    checkOutApp = "TKN1112Checkout.exe";
                    break;
                case 12:
                    checkOutApp = "TKN1111Checkout.exe";
                    break;
                case 13:
                    checkOutApp = "TOKENnetCheckout.exe";
                    break;
                default:
                    MessageBox.Show("Please select a valid security type.");
                    Cursor.Current = Cursors.Default;
                    return;
            }

            // Depends on OSlist: choosing x64 selects the 64-bit registry view and folder.
            string checkOutDir = getLatestLicensingDir();

            if(checkOutDir != "" && File.Exists(checkOutDir + "\\" + checkOutApp))
            {
                ProcessStartInfo psi = new ProcessStartInfo(checkOutDir + "\\" + checkOutApp);
                // ProcessStartInfo.EnvironmentVariables takes effect only with UseShellExecute
                // off. Passing the fields here is what lets values changed by Apply reach the
                // child process.
                psi.UseShellExecute = false;
                psi.EnvironmentVariables["IPASSI_LICENSE_FILE"] = sEnvFNPPath;
                psi.EnvironmentVariables["MELNOVO_LICENSE_SERVER_LIST"] = sEnvALSPath;
                System.Diagnostics.Process.Start(psi);
            }
            else
            {
                // Also reached when no licensing directory was found; the path shown then starts
                // with a backslash.
                MessageBox.Show("Could not launch " + checkOutDir + "\\" + checkOutApp, "Visual Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Finds the licensing directory for the architecture shown in OSlist, returning "" when no
        /// registry key is found.
        /// </summary>
        private string getLatestLicensingDir()
        {
            string dir = "";

            if (OSlist.Text.Equals("x64 (64-bit)") )
            {
                // INSTALLDIR is joined to the folder name without a separator, so the stored value
                // must end with a backslash; e.g. "C:\L\" gives "C:\L\VC120x64".
                string RegKey = @"SOFTWARE\ZaldeLin\Licensing\1.0";
                // OpenBaseKey with Registry64 reads the 64-bit view even when this process runs as
                // 32-bit.
                RegistryKey regKeyRegView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey regKeyx64 = regKeyRegView.OpenSubKey(RegKey);
                if (regKeyx64 != null)
                {
                    string installpath = System.Convert.ToString(regKeyx64.GetValue("INSTALLDIR"));
                    dir = installpath + "VC120x64";
                    regKeyx64.Close();
                }
            }
            else
            {
                // Registry.LocalMachine uses the registry view that matches this process's
                // bitness.
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZaldeLin\\Licensing\\1.0");
                if (key != null)
                {

                    string installpath = System.Convert.ToString(key.GetValue("INSTALLDIR"));
                    dir = installpath + "VC120x86";
                }
                else
                {
                    // Used when the central key is missing. It takes the last subkey name
                    // returned, then the first subdirectory of that subkey's INSTALLDIR, and adds
                    // \bin to it.
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZaldeLin\\SIMSCICFI");
                    if (key != null)
                    {
                        string[] subkeys = key.GetSubKeyNames();
                        key.Close();

                        key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZaldeLin\\SIMSCICFI\\" + subkeys[subkeys.Length - 1]);
                        //Get the version str 
                        dir = System.Convert.ToString(key.GetValue("INSTALLDIR"));

                        string[] dirs = System.IO.Directory.GetDirectories(dir);
                        dir = dirs[0] + "\\bin";

                        key.Close();
                    }
                }
            }

            return dir;
        }

        /// <summary>
        /// Keeps the server box, its label, the explanatory text and the button caption in step
        /// with the selected type. Switching types reloads the box from the matching field, so text
        /// typed but not yet applied is lost.
        /// </summary>
        private void SecurityTypeChange(object sender, EventArgs e)
        {
            // USB takes no server list, so the box is disabled. It is re-enabled only for
            // administrators when another type is chosen.
            if (SECTYPE_CB.Text == "USB")
            {
                LICSERVER_TB.Enabled = false;
                CheckoutText.Visible = false;
                CHECK_BT.Text = "Ch&eck USB";
            }
            else
            {
                if(bAdmin)
                {
                   LICSERVER_TB.Enabled = true;
                }
                
                // SECALS shows sEnvALSPath in the box, while every other non-USB type shares
                // sEnvFNPPath. Apply writes the box back to the same field.
                if (SECTYPE_CB.Text == "SECALS")
                {
                    LICSERVER_LBL.Text = "MELNOVO License Server(s):";
                    LICSERVER_TB.Text = sEnvALSPath;
                    CheckoutText.Visible = false;
                }
                else if (SECTYPE_CB.Text != "USB")
                {
                    LICSERVER_LBL.Text = "FNP standard and TOKEN license server(s):";
                    LICSERVER_TB.Text = sEnvFNPPath;
                    CheckoutText.Visible = true;
                }
                
                CHECK_BT.Text = "Ch&eck Out";
            }
        }

        private void Cancel(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Apply catches its own exceptions, so the form closes even when applying fails.
        /// </summary>
        private void OK_BT_Click(object sender, EventArgs e)
        {
            Apply(sender, e);
            this.Close();
        }

        /// <summary>
        /// Fills the version combo for the selected product. For "All Products" the combo is
        /// disabled and emptied, because Apply then walks every version itself.
        /// </summary>
        private void Products_Combo_SelectedIndexChanged(object sender, EventArgs e)
        {
            PRODUCTVER_CB.Enabled = true;

            if (Products_Combo.Text.Trim().Equals("All Products"))
            {
                PRODUCTVER_CB.Enabled = false;
                PRODUCTVER_CB.Text = "";
                PORTAL_CHK.Enabled = false;
            }
            else
            {
                List<string> list;
                if (OSlist.Text.Equals("x86 (32-bit)"))
                {
                    list = ProductVersionDictionaryx86[((ComboBox)sender).Text.Trim()];
                }
                else
                {
                    list = ProductVersionDictionaryx64[((ComboBox)sender).Text.Trim()];
                }
                // The dictionary's own list is changed here, not a copy, so "All Versions" stays
                // in it for every later loop. A product with a single version gets no such item,
                // and Sort also reorders the stored list in place.
                if (list.Count > 1 && !list.Contains("All Versions"))
                {
                    list.Add("All Versions");
                }
                list.Sort();
                
                // Binding a new list selects its first item, which raises VersionChange and loads
                // the stored type for it.
                PRODUCTVER_CB.DataSource = list;
            }
        }

        /// <summary>
        /// Works out a product's security directory from its licensing version string. Versions
        /// above 5.1 read the central licensing key, and others read the key named after that
        /// version. It returns "" when the key is missing, and INSTALLDIR unchanged when that
        /// directory does not exist; callers check Directory.Exists before storing the result.
        /// </summary>
        private string getLicensingPath(string sCFIVersion, bool x64)
        {
            string path = "";
            string sKeyDirPath;
            string sLicenseDir;

            // Version needs at least major.minor, so a single number such as "4" throws.
            // Components compare as integers, so "5.10" counts as above "5.1".
            Version ver = new Version(sCFIVersion);
            Version check = new Version("5.1");
            if (ver.CompareTo(check) > 0)
            {
                sKeyDirPath = "SOFTWARE\\ZaldeLin\\Licensing\\1.0";
            }
            else
            {
                sKeyDirPath = "SOFTWARE\\ZaldeLin\\SIMSCICFI\\" + sCFIVersion;
            }

            RegistryKey regKey;
            if (x64)
            {
                sLicenseDir = "VC120x64";
                RegistryKey regKeyRegView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                regKey = regKeyRegView.OpenSubKey(sKeyDirPath);
            }
            else
            {
                // 32-bit products default to VC090x32 and switch to VC120x86 when that folder is
                // missing under INSTALLDIR.
                sLicenseDir = "VC090x32";
                regKey = Registry.LocalMachine.OpenSubKey(sKeyDirPath);
            }

            if (regKey == null)
            {
                return path;
            }

            path = System.Convert.ToString(regKey.GetValue("INSTALLDIR"));
            regKey.Close();
            if (sLicenseDir.Equals("VC090x32") && !Directory.Exists(path + "\\VC090x32") )
            {
                sLicenseDir = "VC120x86";
            }

            if (Directory.Exists(path))
            {
                // There are three layouts. For example, "6.0" gives INSTALLDIR plus the folder
                // with no separator, "4.0" gives INSTALLDIR\folder\bin, and "3.1" gives
                // INSTALLDIR\folder.
                if (ver.CompareTo(check) > 0)
                {//latest security
                    path += sLicenseDir;
                }
                else if (Convert.ToDouble(sCFIVersion, CultureInfo.InvariantCulture) > 3.2)
                {//if cfi old enough to have security dir changes
                    path = path + "\\" + sLicenseDir + "\\bin";
                }
                else
                {
                    path = path + "\\" + sLicenseDir;
                }
            }

            if (path.Length > 0)
            {
                if( x64 )
                {
                    bX64App = true;
                }
            }

            return path;
        }

        /// <summary>
        /// Switches the product combo to the list for the chosen architecture. Rebinding selects
        /// the first product, which refreshes the version combo in turn.
        /// </summary>
        private void OSlist_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (OSlist.Text.Equals("x86 (32-bit)"))
            {
                Products_Combo.DataSource = ProductsListx86;
            }
            else
            {
                Products_Combo.DataSource = ProductsListx64;
            }
        }

        /// <summary>
        /// Standard form disposal: releases the components container, then lets the base form
        /// release the controls.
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
        /// Creates and places the controls and wires their events: the version combo to
        /// VersionChange, the security combo to SecurityTypeChange, the product and architecture
        /// combos to their SelectedIndexChanged handlers, and the buttons to OK_BT_Click, Apply,
        /// USBCheck and Cancel. PORTAL_CHK starts hidden and disabled. The text under the security
        /// combo comes from the form's resources, and OK and Exit double as the form's accept and
        /// cancel buttons.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.P2VER_LBL = new System.Windows.Forms.Label();
            this.SECTYPE_LBL = new System.Windows.Forms.Label();
            this.LICSERVER_LBL = new System.Windows.Forms.Label();
            this.LICSERVER_TB = new System.Windows.Forms.TextBox();
            this.NOTE_LBL = new System.Windows.Forms.Label();
            this.PRODUCTVER_CB = new System.Windows.Forms.ComboBox();
            this.SECTYPE_CB = new System.Windows.Forms.ComboBox();
            this.APPLY_BT = new System.Windows.Forms.Button();
            this.CHECK_BT = new System.Windows.Forms.Button();
            this.CANCEL_BT = new System.Windows.Forms.Button();
            this.OK_BT = new System.Windows.Forms.Button();
            this.PORTAL_CHK = new System.Windows.Forms.CheckBox();
            this.Products_Combo = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.CheckoutText = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.OSlist = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // P2VER_LBL
            // 
            this.P2VER_LBL.AutoSize = true;
            this.P2VER_LBL.Location = new System.Drawing.Point(133, 12);
            this.P2VER_LBL.Name = "P2VER_LBL";
            this.P2VER_LBL.Size = new System.Drawing.Size(94, 13);
            this.P2VER_LBL.TabIndex = 0;
            this.P2VER_LBL.Text = "Installed Products:";
            // 
            // SECTYPE_LBL
            // 
            this.SECTYPE_LBL.AutoSize = true;
            this.SECTYPE_LBL.Location = new System.Drawing.Point(133, 74);
            this.SECTYPE_LBL.Name = "SECTYPE_LBL";
            this.SECTYPE_LBL.Size = new System.Drawing.Size(75, 13);
            this.SECTYPE_LBL.TabIndex = 1;
            this.SECTYPE_LBL.Text = "Security Type:";
            // 
            // LICSERVER_LBL
            // 
            this.LICSERVER_LBL.AutoSize = true;
            this.LICSERVER_LBL.Location = new System.Drawing.Point(20, 197);
            this.LICSERVER_LBL.Name = "LICSERVER_LBL";
            this.LICSERVER_LBL.Size = new System.Drawing.Size(215, 13);
            this.LICSERVER_LBL.TabIndex = 4;
            this.LICSERVER_LBL.Text = "FNP standard and TOKEN license server(s):";
            // 
            // LICSERVER_TB
            // 
            this.LICSERVER_TB.Location = new System.Drawing.Point(22, 211);
            this.LICSERVER_TB.Name = "LICSERVER_TB";
            this.LICSERVER_TB.Size = new System.Drawing.Size(407, 20);
            this.LICSERVER_TB.TabIndex = 5;
            // 
            // NOTE_LBL
            // 
            this.NOTE_LBL.Location = new System.Drawing.Point(20, 257);
            this.NOTE_LBL.Name = "NOTE_LBL";
            this.NOTE_LBL.Size = new System.Drawing.Size(410, 30);
            this.NOTE_LBL.TabIndex = 7;
            this.NOTE_LBL.Text = "Note: Please ensure that the products and respective INI are closed before making" +
    " these changes";
            // 
            // PRODUCTVER_CB
            // 
            this.PRODUCTVER_CB.FormattingEnabled = true;
            this.PRODUCTVER_CB.Location = new System.Drawing.Point(256, 27);
            this.PRODUCTVER_CB.Name = "PRODUCTVER_CB";
            this.PRODUCTVER_CB.Size = new System.Drawing.Size(86, 21);
            this.PRODUCTVER_CB.TabIndex = 11;
            this.PRODUCTVER_CB.SelectedIndexChanged += new System.EventHandler(this.VersionChange);
            // 
            // SECTYPE_CB
            // 
            this.SECTYPE_CB.FormattingEnabled = true;
            this.SECTYPE_CB.Location = new System.Drawing.Point(135, 89);
            this.SECTYPE_CB.Name = "SECTYPE_CB";
            this.SECTYPE_CB.Size = new System.Drawing.Size(103, 21);
            this.SECTYPE_CB.TabIndex = 12;
            this.SECTYPE_CB.SelectedIndexChanged += new System.EventHandler(this.SecurityTypeChange);
            // 
            // APPLY_BT
            // 
            this.APPLY_BT.Location = new System.Drawing.Point(355, 58);
            this.APPLY_BT.Name = "APPLY_BT";
            this.APPLY_BT.Size = new System.Drawing.Size(75, 23);
            this.APPLY_BT.TabIndex = 13;
            this.APPLY_BT.Text = "&Apply";
            this.APPLY_BT.UseVisualStyleBackColor = true;
            this.APPLY_BT.Click += new System.EventHandler(this.Apply);
            // 
            // CHECK_BT
            // 
            this.CHECK_BT.Location = new System.Drawing.Point(256, 89);
            this.CHECK_BT.Name = "CHECK_BT";
            this.CHECK_BT.Size = new System.Drawing.Size(86, 23);
            this.CHECK_BT.TabIndex = 14;
            this.CHECK_BT.Text = "Ch&eck Out";
            this.CHECK_BT.UseVisualStyleBackColor = true;
            this.CHECK_BT.Click += new System.EventHandler(this.USBCheck);
            // 
            // CANCEL_BT
            // 
            this.CANCEL_BT.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CANCEL_BT.Location = new System.Drawing.Point(355, 89);
            this.CANCEL_BT.Name = "CANCEL_BT";
            this.CANCEL_BT.Size = new System.Drawing.Size(75, 23);
            this.CANCEL_BT.TabIndex = 16;
            this.CANCEL_BT.Text = "&Exit";
            this.CANCEL_BT.UseVisualStyleBackColor = true;
            this.CANCEL_BT.Click += new System.EventHandler(this.Cancel);
            // 
            // OK_BT
            // 
            this.OK_BT.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OK_BT.Location = new System.Drawing.Point(355, 25);
            this.OK_BT.Name = "OK_BT";
            this.OK_BT.Size = new System.Drawing.Size(75, 23);
            this.OK_BT.TabIndex = 17;
            this.OK_BT.Text = "&OK";
            this.OK_BT.UseVisualStyleBackColor = true;
            this.OK_BT.Click += new System.EventHandler(this.OK_BT_Click);
            // 
            // PORTAL_CHK
            // 
            this.PORTAL_CHK.AutoSize = true;
            this.PORTAL_CHK.Checked = true;
            this.PORTAL_CHK.CheckState = System.Windows.Forms.CheckState.Checked;
            this.PORTAL_CHK.Enabled = false;
            this.PORTAL_CHK.Location = new System.Drawing.Point(23, 238);
            this.PORTAL_CHK.Name = "PORTAL_CHK";
            this.PORTAL_CHK.Size = new System.Drawing.Size(135, 17);
            this.PORTAL_CHK.TabIndex = 18;
            this.PORTAL_CHK.Text = "Apply to Sim4Me Portal";
            this.PORTAL_CHK.UseVisualStyleBackColor = true;
            this.PORTAL_CHK.Visible = false;
            // 
            // Products_Combo
            // 
            this.Products_Combo.FormattingEnabled = true;
            this.Products_Combo.Location = new System.Drawing.Point(135, 27);
            this.Products_Combo.Name = "Products_Combo";
            this.Products_Combo.Size = new System.Drawing.Size(103, 21);
            this.Products_Combo.TabIndex = 21;
            this.Products_Combo.SelectedIndexChanged += new System.EventHandler(this.Products_Combo_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(254, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(90, 13);
            this.label1.TabIndex = 22;
            this.label1.Text = "Product Versions:";
            // 
            // CheckoutText
            // 
            this.CheckoutText.Location = new System.Drawing.Point(21, 123);
            this.CheckoutText.Name = "CheckoutText";
            this.CheckoutText.Size = new System.Drawing.Size(407, 70);
            this.CheckoutText.TabIndex = 23;
            this.CheckoutText.Text = resources.GetString("CheckoutText.Text");
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(107, 13);
            this.label2.TabIndex = 26;
            this.label2.Text = "Product Architecture:";
            // 
            // OSlist
            // 
            this.OSlist.FormattingEnabled = true;
            this.OSlist.Location = new System.Drawing.Point(22, 27);
            this.OSlist.Name = "OSlist";
            this.OSlist.Size = new System.Drawing.Size(96, 21);
            this.OSlist.TabIndex = 27;
            this.OSlist.SelectedIndexChanged += new System.EventHandler(this.OSlist_SelectedIndexChanged);
            // 
            // MainForm
            // 
            this.AcceptButton = this.OK_BT;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CANCEL_BT;
            this.ClientSize = new System.Drawing.Size(445, 294);
            this.Controls.Add(this.OSlist);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.CheckoutText);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Products_Combo);
            this.Controls.Add(this.PORTAL_CHK);
            this.Controls.Add(this.OK_BT);
            this.Controls.Add(this.CANCEL_BT);
            this.Controls.Add(this.CHECK_BT);
            this.Controls.Add(this.APPLY_BT);
            this.Controls.Add(this.SECTYPE_CB);
            this.Controls.Add(this.PRODUCTVER_CB);
            this.Controls.Add(this.NOTE_LBL);
            this.Controls.Add(this.LICSERVER_TB);
            this.Controls.Add(this.LICSERVER_LBL);
            this.Controls.Add(this.SECTYPE_LBL);
            this.Controls.Add(this.P2VER_LBL);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Licensing Management Tool";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Records one x64 entry with no version when a LicenseInfo.ini and a folder holding
        /// ScIntf.dll are found. The per-user location is tried first; failing that, the
        /// shared-documents INI is paired with the first of three folders that holds the DLL.
        /// Because the version is "", the key is the product name alone, and the version list gets
        /// an empty item that VersionChange turns back into the same key.
        /// </summary>
        private void LoadSimCentral()
        {
            String sKey = "SimCentral";
            String sVersion = "";
            String sIniFilepath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeLin", "LicenseInfo.ini");
            String sScIntfDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeLin\\Displays\\Modules");

            // The first location counts only when both its INI and its DLL are present; if either
            // is missing, the search moves to the other INI.
            if (!File.Exists(sIniFilepath) || !File.Exists(sScIntfDir + "\\ScIntf.dll"))
            {//not found, try second attempt
                sIniFilepath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "ZaldeLin", "LicenseInfo.ini");
                if (File.Exists(sIniFilepath))
                {
                    sScIntfDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeLin\\SimCentral\\Server");
                    if (!File.Exists(sScIntfDir + "\\ScIntf.dll"))
                    {
                        sScIntfDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "ArchestrA\\Services\\SimCentral");
                        if (!File.Exists(sScIntfDir + "\\ScIntf.dll"))
                        {
                            sScIntfDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "ArchestrA\\Services");
                            if (!File.Exists(sScIntfDir + "\\ScIntf.dll"))
                            {
                                return;
                            }
                        }
                    }
                }
                else
                {
                    return;
                }
            }

            string sProductKey = Regex.Replace(sVersion, "[.]", "");

            // Both files were already found above. These checks keep the add-only-once rule used
            // by every loader.
            if (!ProductVersionIniPathDictionaryx64.ContainsKey(sKey + sProductKey) && File.Exists(sIniFilepath))
            {
                ProductVersionIniPathDictionaryx64.Add(sKey + sProductKey, sIniFilepath);
            }

            if (!ProductVersionSecurityDirx64.ContainsKey(sKey + sProductKey) && Directory.Exists(sScIntfDir))
            {
                ProductVersionSecurityDirx64.Add(sKey + sProductKey, sScIntfDir);
            }

            if (ProductVersionDictionaryx64.ContainsKey(sKey))
            {
                ProductVersionDictionaryx64[sKey].Add(sVersion);
            }
            else
            {
                ProductVersionDictionaryx64.Add(sKey, new List<string>() { sVersion });
            }
        }

        private void LoadZaldeLinAPC()
        {
            String sKey = "ZaldeLin APC";
            String sVersion = "2.0";
            String key = "SOFTWARE\\ZALDELIN\\ZaldeLinAPC";
            String sIniFilepath;
            String sSecDir;
            RegistryKey local = Registry.LocalMachine.OpenSubKey(key);
            if (local == null)
            {
                return;
            }

            sSecDir = System.Convert.ToString(local.GetValue("InstallDir"));
            if (sSecDir.Equals(""))
            {
                return;
            }

            sSecDir = sSecDir + "APC2016\\System\\Licensing";

            sIniFilepath = "C:\\ProgramData\\ZaldeLin\\APC2.0\\LicenseInfo.ini";
            if (!File.Exists(sIniFilepath))
            {
                return;
            }

            string sProductKey = Regex.Replace(sVersion, "[.]", "");

            if (!ProductVersionIniPathDictionaryx86.ContainsKey(sKey + sProductKey) && File.Exists(sIniFilepath))
            {
                ProductVersionIniPathDictionaryx86.Add(sKey + sProductKey, sIniFilepath);
            }

            if (!ProductVersionSecurityDirx86.ContainsKey(sKey + sProductKey) && Directory.Exists(sSecDir))
            {
                ProductVersionSecurityDirx86.Add(sKey + sProductKey, sSecDir);
            }

            if (ProductVersionDictionaryx86.ContainsKey(sKey))
            {
                ProductVersionDictionaryx86[sKey].Add(sVersion);
            }
            else
            {
                ProductVersionDictionaryx86.Add(sKey, new List<string>() { sVersion });
            }
        }

        /// <summary>
        /// Reads DATACON lines P0, P1, … from products.ini in the current directory, each of the
        /// form folder,version,cfi. A version is listed when the default value of its registry
        /// Ini_File key names an existing file and a security directory is found. That directory
        /// comes from DLLPaths\Shared when cfi is "0", and from getLicensingPath otherwise.
        /// </summary>
        private void LoadDATACON()
        {
            String key;
            String sProductKey;
            String sLicSubFolder;

            int num = 0;

            ZaldeLin_Key_Base = "SOFTWARE\\";

            string[] strArrKey;
            bool x64 = false;

            // The scan stops at the first missing key, so a section with P0 and P2 but no P1 reads
            // only P0. continue is safe here only because this for loop still increments num.
            for (num = 0;; ++num)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "DATACON", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                strArrKey = str.Split(new char[1] { ',' });

                // A line with fewer than three comma-separated fields throws
                // IndexOutOfRangeException here.
                string sKeyDir = strArrKey[0];
                string sVersion = strArrKey[1];
                string sCFIVersion = strArrKey[2];

                // E.g. folder "ABC" and version "2.0" open ABC\2.0\Ini_File below the base prefix
                // and the vendor folder.
                key = ZaldeLin_Key_Base + "Simulation Sciences\\" + sKeyDir + "\\" + sVersion + "\\Ini_File";
                RegistryKey local = Registry.LocalMachine.OpenSubKey(key);

                if (local != null)
                {
                    string sIniFilepath = System.Convert.ToString(local.GetValue(""));
                    local.Close();
                    if (!sIniFilepath.Equals("") && File.Exists(sIniFilepath))
                    {//security directory doesn't always exist, so get it from the share area
                        // With cfi "0", the security folder is the default value of the version's
                        // DLLPaths\Shared key, and a missing key skips the line.
                        if (sCFIVersion.Equals("0"))
                        {
                            key = ZaldeLin_Key_Base + "Simulation Sciences\\" + sKeyDir + "\\" + sVersion + "\\DLLPaths\\Shared";
                            RegistryKey local1 = Registry.LocalMachine.OpenSubKey(key);
                            if (local1 == null)
                            {
                                continue;
                            }
                            sLicSubFolder = System.Convert.ToString(local1.GetValue(""));
                            local1.Close();
                        }
                        else
                        {
                            sLicSubFolder = getLicensingPath(sCFIVersion, x64);
                        }

                        if (sLicSubFolder.Equals(""))
                        {
                            continue;
                        }
                        sProductKey = Regex.Replace(sVersion, "[.]", "");
                                        
                        // Only the first line producing a given key stores its paths, but its
                        // version is appended to the list every time.
                        if (!ProductVersionIniPathDictionaryx86.ContainsKey(sKeyDir + sProductKey) && File.Exists(sIniFilepath))
                        {
                            ProductVersionIniPathDictionaryx86.Add(sKeyDir + sProductKey, sIniFilepath);
                        }

                        if (!ProductVersionSecurityDirx86.ContainsKey(sKeyDir + sProductKey) && Directory.Exists(sLicSubFolder))
                        {
                            ProductVersionSecurityDirx86.Add(sKeyDir + sProductKey, sLicSubFolder);
                        }


                        if (ProductVersionDictionaryx86.ContainsKey(sKeyDir))
                        {
                            ProductVersionDictionaryx86[sKeyDir].Add(sVersion);
                        }
                        else
                        {
                            ProductVersionDictionaryx86.Add(sKeyDir, new List<string>() { sVersion });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The same scan over the DYNSIM section, except that the registry key is a fixed product
        /// folder plus the version. The first field is only the name shown. The INI comes from
        /// SecurityIniFile, and with cfi "0" the security folder is INSTALLDIR\Servers\Bin.
        /// </summary>
        private void LoadDYNSIM()
        {
            string key;
            RegistryKey local;
            int num;
            string sIniFilepath;
            string sSecDir;
            string installPath;
            string sMasterProduct;
            string version;
            string sCFIVersion;
            string sProductKey;
            bool x64 = false;

            for (num = 0; ; ++num)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "DYNSIM", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                sMasterProduct = strArrKey[0];
                version = strArrKey[1];
                sCFIVersion = strArrKey[2];

                key = "SOFTWARE\\ZALDELIN\\SIM4ME\\" + version;

                local = Registry.LocalMachine.OpenSubKey(key);

                if (local != null)
                {
                    installPath = System.Convert.ToString(local.GetValue("INSTALLDIR"));
                    sIniFilepath = System.Convert.ToString(local.GetValue("SecurityIniFile"));
                    local.Close();

                    // Unlike LoadDATACON, the INI file need not exist for the version to be
                    // listed; File.Exists only decides whether the INI entry is stored.
                    if (!sIniFilepath.Equals(""))
                    {
                        if (sCFIVersion.Equals("0"))
                        {
                            sSecDir = installPath + "\\Servers\\Bin";
                        }
                        else
                        {
                            sSecDir = getLicensingPath(sCFIVersion, x64);
                        }

                        if (!sSecDir.Equals(""))
                        {
                            sProductKey = Regex.Replace(version, "[.]", "");

                            if (!ProductVersionIniPathDictionaryx86.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                            {
                                ProductVersionIniPathDictionaryx86.Add(sMasterProduct + sProductKey, sIniFilepath);
                            }

                            if (!ProductVersionSecurityDirx86.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                            {
                                ProductVersionSecurityDirx86.Add(sMasterProduct + sProductKey, sSecDir);
                            }


                            if (ProductVersionDictionaryx86.ContainsKey(sMasterProduct))
                            {
                                ProductVersionDictionaryx86[sMasterProduct].Add(version);
                            }
                            else
                            {
                                ProductVersionDictionaryx86.Add(sMasterProduct, new List<string>() { version });
                            }
                        }//sSecDir
                        
                    }//ini not empty
                }
            }
        }

        /// <summary>
        /// Scans the HEXTRAN section, where each line gives a registry folder, a version and cfi.
        /// The INI comes from SecIni and, with cfi "0", the security folder from SecDir. Found
        /// versions are filed under a fixed display name, with the first character of the version
        /// replaced by "9".
        /// </summary>
        private void LoadHEXTRAN()
        {
            int num = 0;
            while (true)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "HEXTRAN", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                string sMasterProduct = strArrKey[0];
                string sVersion = strArrKey[1];
                string sCFIVersion = strArrKey[2];

                string key = "SOFTWARE\\ZALDELIN\\" + sMasterProduct + "\\" + sVersion;
                RegistryKey local = Registry.LocalMachine.OpenSubKey(key);
                if (local != null)
                {
                    string sIniFilepath = System.Convert.ToString(local.GetValue("SecIni"));
                    if (!sIniFilepath.Equals(""))
                    {
                        string sSecDir;
                        if (sCFIVersion.Equals("0"))
                        {
                            sSecDir = System.Convert.ToString(local.GetValue("SecDir"));
                        }
                        else
                        {
                            sSecDir = getLicensingPath(sCFIVersion, false);
                        }

                        if (!sSecDir.Equals(""))
                        {
                            string sProductKey = Regex.Replace(sVersion, "[.]", "");
                            sMasterProduct = "HEXTRAN";
                            // E.g. version "5.1" is listed as "9.1" and keyed as "91". The version
                            // must be non-empty, or Substring throws.
                            sVersion = "9" + sVersion.Substring(1);
                            sProductKey = "9" + sProductKey.Substring(1);

                            if (!ProductVersionIniPathDictionaryx86.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                            {
                                ProductVersionIniPathDictionaryx86.Add(sMasterProduct + sProductKey, sIniFilepath);
                            }

                            if (!ProductVersionSecurityDirx86.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                            {
                                ProductVersionSecurityDirx86.Add(sMasterProduct + sProductKey, sSecDir);
                            }

                            if (ProductVersionDictionaryx86.ContainsKey(sMasterProduct))
                            {
                                ProductVersionDictionaryx86[sMasterProduct].Add(sVersion);
                            }
                            else
                            {
                                ProductVersionDictionaryx86.Add(sMasterProduct, new List<string>() { sVersion });
                            }
                        }
                    }//ini path not empty
                    local.Close();
                }
                // The increment sits at the bottom of the while loop, so a continue added above it
                // would loop forever on the same key.
                num++;
            }

        }

        /// <summary>
        /// Scans the INPLANT section, whose lines have four fields: progid,version,company,cfi. The
        /// company names the registry folder under SOFTWARE, so each line can point at a different
        /// vendor folder. With cfi "0", the security folder is [Directories] CalcDir read from the
        /// product's own INI.
        /// </summary>
        private void LoadInplant()
        {
            int num = 0;
            while (true)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "INPLANT", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                string sProgID = strArrKey[0];
                string sVersion = strArrKey[1];
                string sCompany = strArrKey[2];
                string sCFIVersion = strArrKey[3];

                string sIniFilepath;
                string sSecDir;
                string sProductKey;
                string key = "SOFTWARE\\" + sCompany + "\\" + sProgID + "\\" + sVersion + "\\Ini_File";
                RegistryKey local = Registry.LocalMachine.OpenSubKey(key);
                if (local != null)
                {
                    sIniFilepath = System.Convert.ToString(local.GetValue(""));
                    local.Close();
                    if (!sIniFilepath.Equals(""))
                    {
                        if (sCFIVersion.Equals("0"))
                        {
                            // An empty CalcDir leaves sSecDir empty, and the version is then
                            // skipped.
                            sSecDir = IniReadValue(sIniFilepath, "Directories", "CalcDir");
                        }
                        else
                        {
                            sSecDir = getLicensingPath(sCFIVersion, false);
                        }


                        if (!sSecDir.Equals(""))
                        {

                            sProductKey = Regex.Replace(sVersion, "[.]", "");
                            if (!ProductVersionIniPathDictionaryx86.ContainsKey(sProgID + sProductKey) && File.Exists(sIniFilepath))
                            {
                                ProductVersionIniPathDictionaryx86.Add(sProgID + sProductKey, sIniFilepath);
                            }

                            if (!ProductVersionSecurityDirx86.ContainsKey(sProgID + sProductKey) && Directory.Exists(sSecDir))
                            {
                                ProductVersionSecurityDirx86.Add(sProgID + sProductKey, sSecDir);
                            }

                            if (ProductVersionDictionaryx86.ContainsKey(sProgID))
                            {
                                ProductVersionDictionaryx86[sProgID].Add(sVersion);
                            }
                            else
                            {
                                ProductVersionDictionaryx86.Add(sProgID, new List<string>() { sVersion });
                            }
                        }

                    }//ini path not empy
                }
                num++;
            }
        }

        /// <summary>
        /// The first field is both the folder under ZALDELIN and the product name shown. With "0",
        /// CalcDir from the product's own ini is the security directory.
        /// </summary>
        private void LoadPIPEPHASE()
        {

            int num = 0;
            while (true)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "PIPEPHASE", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                string sMasterProduct = strArrKey[0];
                string sVersion = strArrKey[1];
                string sCFIVersion = strArrKey[2];

                string sIniFilepath;
                string sSecDir;
                string sProductKey;
                string key = "SOFTWARE\\ZALDELIN\\" + sMasterProduct + "\\" + sVersion + "\\Ini_File";
                RegistryKey local = Registry.LocalMachine.OpenSubKey(key);
                if (local != null)
                {
                    sIniFilepath = System.Convert.ToString(local.GetValue(""));
                    local.Close();
                    if (!sIniFilepath.Equals(""))
                    {
                        if (sCFIVersion.Equals("0"))
                        {
                            sSecDir = IniReadValue(sIniFilepath, "Directories", "CalcDir");
                        }
                        else
                        {
                            sSecDir = getLicensingPath(sCFIVersion, false);
                        }

                        if (!sSecDir.Equals(""))
                        {
                            sProductKey = Regex.Replace(sVersion, "[.]", "");
                            // As in the other loaders, the version is listed even when the INI
                            // file is gone; File.Exists only gates the INI entry.
                            if (!ProductVersionIniPathDictionaryx86.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                            {
                                ProductVersionIniPathDictionaryx86.Add(sMasterProduct + sProductKey, sIniFilepath);
                            }

                            if (!ProductVersionSecurityDirx86.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                            {
                                ProductVersionSecurityDirx86.Add(sMasterProduct + sProductKey, sSecDir);
                            }

                            if (ProductVersionDictionaryx86.ContainsKey(sMasterProduct))
                            {
                                ProductVersionDictionaryx86[sMasterProduct].Add(sVersion);
                            }
                            else
                            {
                                ProductVersionDictionaryx86.Add(sMasterProduct, new List<string>() { sVersion });
                            }
                        }
                    }

                }

                num++;
            }
        }

        /// <summary>
        /// Scans the Portal section, whose lines are name,version,cfi or name,version,cfi/alt. The
        /// INI is a fixed file in INSTALLDIR's User folder and must exist. When the first licensing
        /// version gives no directory, the alternate is tried, and the line is skipped if that
        /// fails too. Without an alternate, the entry is recorded with no security directory, so
        /// Apply passes over it. The x64 flag picks both the registry view and the dictionaries.
        /// </summary>
        private void LoadPortal(bool x64)
        {
            int num = 0;
            string[] subkeysPipe;
            string key;
            RegistryKey local;
            string sProductKey;
            string[] strArrKey;

            for (num = 0;; ++num)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "Portal", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                strArrKey = str.Split(new char[1] { ',' });

                string sMasterProduct = strArrKey[0];
                string sVersion = strArrKey[1];
                string sPipePath = strArrKey[2];

                // E.g. "4.0/5.2" gives primary "4.0" and alternate "5.2"; "4.0" alone leaves the
                // alternate empty. Both are passed to getLicensingPath, so each must be a dotted
                // version.
                subkeysPipe = sPipePath.Split(new char[1] { '/' });
                string sPipeVersion = subkeysPipe[0];
                string sPipeVersionAlt;
                if (subkeysPipe.Length > 1)
                {
                    sPipeVersionAlt = subkeysPipe[1];
                }
                else
                {
                    sPipeVersionAlt = "";
                }

                key = "SOFTWARE\\ZALDELIN\\" + sMasterProduct + "\\" + sVersion;
                string sInstallDir;
                string sIniFilepath;
                string sSecDir;

                RegistryKey regKeyRegView;
                if (x64)
                {
                    regKeyRegView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    local = regKeyRegView.OpenSubKey(key);
                }
                else
                {
                    local = Registry.LocalMachine.OpenSubKey(key);
                }
                if (local != null)
                {
                    
                    sInstallDir = System.Convert.ToString(local.GetValue("INSTALLDIR"));
                    local.Close();
                    if (!sInstallDir.Equals(""))
                    {
                        sIniFilepath = sInstallDir + "\\User\\SIM4MEPortal.ini";
                        if (File.Exists(sIniFilepath))
                        {
                            sSecDir = getLicensingPath(sPipeVersion, x64);

                            if (sSecDir.Equals("") && !sPipeVersionAlt.Equals(""))
                            {
                                sSecDir = getLicensingPath(sPipeVersionAlt, x64);
                                if (sSecDir.Equals(""))
                                {
                                    // continue moves on to the next P key because this is a for
                                    // loop.
                                    continue;
                                }
                            }

                            sProductKey = Regex.Replace(sVersion, "[.]", "");

                            if (x64)
                            {
                                if (!ProductVersionIniPathDictionaryx64.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                                {
                                    ProductVersionIniPathDictionaryx64.Add(sMasterProduct + sProductKey, sIniFilepath);
                                }

                                if (!ProductVersionSecurityDirx64.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                                {
                                    ProductVersionSecurityDirx64.Add(sMasterProduct + sProductKey, sSecDir);
                                }

                                if (ProductVersionDictionaryx64.ContainsKey(sMasterProduct))
                                {
                                    ProductVersionDictionaryx64[sMasterProduct].Add(sVersion);
                                }
                                else
                                {
                                    ProductVersionDictionaryx64.Add(sMasterProduct, new List<string>() { sVersion });
                                }
                            }
                            else
                            {
                                if (!ProductVersionIniPathDictionaryx86.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                                {
                                    ProductVersionIniPathDictionaryx86.Add(sMasterProduct + sProductKey, sIniFilepath);
                                }

                                if (!ProductVersionSecurityDirx86.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                                {
                                    ProductVersionSecurityDirx86.Add(sMasterProduct + sProductKey, sSecDir);
                                }

                                if (ProductVersionDictionaryx86.ContainsKey(sMasterProduct))
                                {
                                    ProductVersionDictionaryx86[sMasterProduct].Add(sVersion);
                                }
                                else
                                {
                                    ProductVersionDictionaryx86.Add(sMasterProduct, new List<string>() { sVersion });
                                }
                            }

                        }//ini   
                    }//installdir
                }
            }
        }

        /// <summary>
        /// Scans the PROII section. With x64 set, keys are opened through the 64-bit registry view
        /// and fill the x64 dictionaries; otherwise the default view is used and the x86 ones are
        /// filled. MainForm_Load calls it once per view on 64-bit Windows. The INI comes from
        /// SecIni and, with cfi "0", the security folder from SecDir.
        /// </summary>
        private void LoadPROII(bool x64)
        {
            int num = 0;
            while (true)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "PROII", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                string sMasterProduct = strArrKey[0];
                string sVersion = strArrKey[1];
                string sCFIVersion = strArrKey[2];

                string key = "SOFTWARE\\ZALDELIN\\" + sMasterProduct + "\\" + sVersion;

                RegistryKey regKeyRegView;
                RegistryKey local;

                
                if (x64)
                {//PROII x64
                    regKeyRegView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    local = regKeyRegView.OpenSubKey(key);
                }
                else
                {
                    local = Registry.LocalMachine.OpenSubKey(key);
                }
                if (local != null)
                {
                    string sIniFilepath = System.Convert.ToString(local.GetValue("SecIni"));
                    if (!sIniFilepath.Equals(""))
                    {
                        string sSecDir;
                       
                        if (sCFIVersion == "0")
                        {
                            sSecDir = System.Convert.ToString(local.GetValue("SecDir"));
                        }
                        else
                        {
                            sSecDir = getLicensingPath(sCFIVersion, x64);
                        }
                        if (!sSecDir.Equals(""))
                        {
                            string sProductKey = Regex.Replace(sVersion, "[.]", "");
                            if (x64)
                            {
                                if (!ProductVersionIniPathDictionaryx64.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                                {
                                    ProductVersionIniPathDictionaryx64.Add(sMasterProduct + sProductKey, sIniFilepath);
                                }

                                if (!ProductVersionSecurityDirx64.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                                {
                                    ProductVersionSecurityDirx64.Add(sMasterProduct + sProductKey, sSecDir);
                                }

                                if (ProductVersionDictionaryx64.ContainsKey(sMasterProduct))
                                {
                                    ProductVersionDictionaryx64[sMasterProduct].Add(sVersion);
                                }
                                else
                                {
                                    ProductVersionDictionaryx64.Add(sMasterProduct, new List<string>() { sVersion });
                                }
                            }
                            else
                            {
                                if (!ProductVersionIniPathDictionaryx86.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                                {
                                    ProductVersionIniPathDictionaryx86.Add(sMasterProduct + sProductKey, sIniFilepath);
                                }

                                if (!ProductVersionSecurityDirx86.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                                {
                                    ProductVersionSecurityDirx86.Add(sMasterProduct + sProductKey, sSecDir);
                                }

                                if (ProductVersionDictionaryx86.ContainsKey(sMasterProduct))
                                {
                                    ProductVersionDictionaryx86[sMasterProduct].Add(sVersion);
                                }
                                else
                                {
                                    ProductVersionDictionaryx86.Add(sMasterProduct, new List<string>() { sVersion });
                                }
                            }
                        }
                    }
                    // Closed only after SecDir has been read from the same key.
                    local.Close();
                }
                num++;
            }
        }

        /// <summary>
        /// Scans the ROMeo section, opening each version's Installation Info key, whose
        /// &lt;name&gt;ServerInstallDir value gives the install folder. The INI is
        /// Security\Security.ini under that folder and, with cfi "0", the security folder is its
        /// Bin subfolder. The x64 flag works as in LoadPROII.
        /// </summary>
        private void LoadROMeo(bool x64)
        {
            int num = 0;
            while (true)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "ROMeo", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                string sMasterProduct = strArrKey[0];
                string sVersion = strArrKey[1];
                string sCFIVersion = strArrKey[2];

                string key = "SOFTWARE\\ZALDELIN\\" + sMasterProduct + "\\" + sVersion + "\\Installation Info";

                RegistryKey regKeyRegView;
                RegistryKey local;

                if (x64)
                {
                    regKeyRegView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    local = regKeyRegView.OpenSubKey(key);
                }
                else
                {
                    local = Registry.LocalMachine.OpenSubKey(key);
                }

                if (local != null)
                {
                    // The value name is built from the first field, e.g. the name "ABC" reads
                    // ABCServerInstallDir.
                    string sInstalledDir = System.Convert.ToString(local.GetValue(sMasterProduct + "ServerInstallDir"));
                    local.Close();
                    if (!sInstalledDir.Equals(""))
                    {
                        string sIniFilepath = sInstalledDir + "\\Security\\Security.ini";
                        string sSecDir;

                        if (sCFIVersion.Equals("0"))
                        {
                            sSecDir = sInstalledDir + "\\Bin";
                        }
                        else
                        {
                            sSecDir = getLicensingPath(sCFIVersion, x64);
                        }

                        if (sSecDir != "")
                        {
                            string sProductKey = Regex.Replace(sVersion, "[.]", "");
                            if (x64)
                            {
                                if (!ProductVersionIniPathDictionaryx64.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                                {
                                    ProductVersionIniPathDictionaryx64.Add(sMasterProduct + sProductKey, sIniFilepath);
                                }

                                if (!ProductVersionSecurityDirx64.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                                {
                                    ProductVersionSecurityDirx64.Add(sMasterProduct + sProductKey, sSecDir);
                                }

                                if (ProductVersionDictionaryx64.ContainsKey(sMasterProduct))
                                {
                                    ProductVersionDictionaryx64[sMasterProduct].Add(sVersion);
                                }
                                else
                                {
                                    ProductVersionDictionaryx64.Add(sMasterProduct, new List<string>() { sVersion });
                                }
                            }
                            else
                            {
                                if (!ProductVersionIniPathDictionaryx86.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                                {
                                    ProductVersionIniPathDictionaryx86.Add(sMasterProduct + sProductKey, sIniFilepath);
                                }

                                if (!ProductVersionSecurityDirx86.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                                {
                                    ProductVersionSecurityDirx86.Add(sMasterProduct + sProductKey, sSecDir);
                                }

                                if (ProductVersionDictionaryx86.ContainsKey(sMasterProduct))
                                {
                                    ProductVersionDictionaryx86[sMasterProduct].Add(sVersion);
                                }
                                else
                                {
                                    ProductVersionDictionaryx86.Add(sMasterProduct, new List<string>() { sVersion });
                                }
                            }
                        }
                    }
                }
                num++;
            }
        }

        /// <summary>
        /// Scans the VISUAL_FLOW section into the x86 dictionaries. The INI comes from SecIni, and
        /// the security folder always comes from getLicensingPath, so cfi must be a dotted version
        /// for every line.
        /// </summary>
        private void LoadVISUALFLOW()
        {
            int num = 0;
            while (true)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "VISUAL_FLOW", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                string sMasterProduct = strArrKey[0];
                string sVersion = strArrKey[1];
                string sCFIVersion = strArrKey[2];

                string key = "SOFTWARE\\ZALDELIN\\" + sMasterProduct + "\\" + sVersion;
                RegistryKey local = Registry.LocalMachine.OpenSubKey(key);
                if (local != null)
                {
                    string sIniFilepath = System.Convert.ToString(local.GetValue("SecIni"));
                    local.Close();
                    if (!sIniFilepath.Equals(""))
                    {
                        string sSecDir;

                        sSecDir = getLicensingPath(sCFIVersion, false);

                        if (!sSecDir.Equals(""))
                        {
                            string sProductKey = Regex.Replace(sVersion, "[.]", "");
                            if (!ProductVersionIniPathDictionaryx86.ContainsKey(sMasterProduct + sProductKey) && File.Exists(sIniFilepath))
                            {
                                ProductVersionIniPathDictionaryx86.Add(sMasterProduct + sProductKey, sIniFilepath);
                            }

                            if (!ProductVersionSecurityDirx86.ContainsKey(sMasterProduct + sProductKey) && Directory.Exists(sSecDir))
                            {
                                ProductVersionSecurityDirx86.Add(sMasterProduct + sProductKey, sSecDir);
                            }

                            if (ProductVersionDictionaryx86.ContainsKey(sMasterProduct))
                            {
                                ProductVersionDictionaryx86[sMasterProduct].Add(sVersion);
                            }
                            else
                            {
                                ProductVersionDictionaryx86.Add(sMasterProduct, new List<string>() { sVersion });
                            }
                        }
                    }

                }

                num++;
            }

        }

        /// <summary>
        /// Fills OldProductSupportList from the OLD_PRODUCTS section, one name,version line per P
        /// key, stopping at the first missing key. The dots are kept, matching the lookups in
        /// FlexNet11Support.
        /// </summary>
        private void LoadFLEXNETUnsupported()
        {
            int num = 0;
            while (true)
            {
                string str = IniReadValue(Directory.GetCurrentDirectory() + "\\products.ini", "OLD_PRODUCTS", "P" + num);
                if (str.Equals(""))
                {
                    return;
                }
                string[] strArrKey = str.Split(new char[1] { ',' });

                string sProductName = strArrKey[0];
                string sVersion = strArrKey[1];

                OldProductSupportList.Add(sProductName + sVersion);

                num++;
            }
        }

        /// <summary>
        /// Checks the current Windows token for the built-in Administrators role. Under UAC, a
        /// process that is not elevated gets false. Any failure also gives false, which only
        /// narrows what the tool attempts.
        /// </summary>
        private bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            try
            {
                //get the currently logged in user
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }
    }
}
