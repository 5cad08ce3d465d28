/*
 * Each test lays out a Bed from a products.ini text, with registry keys, inis and empty dlls for
 * some product versions, then shows MainForm and works it as a user does: it picks combo items,
 * types a server list and clicks buttons. It then asserts on the controls, on private maps read by
 * reflection, on the Type lines written back to the inis, and on the message box texts the Bed
 * kept. The Bed clears the registry's SOFTWARE tree and moves the current directory into its own
 * folder, so each test starts from an empty install; disposing the Bed deletes that folder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SecurityTool.Tests
{
    /// <summary>One test a job, each through the shown MainForm as a user works it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Three versions share one section, but a test lays out only some of them with Product;
        /// the ones left out must not be listed.
        /// </summary>
        const string ProII = "[PROII]\nP0=PRO/II,9.4,0\nP1=PRO/II,9.3,0\nP2=PRO/II,9.2,0\n";

        [Fact]
        public void StartListsTheVersionsOfProductsIniThatAreInstalled()
        {
            using (Bed bed = new Bed(ProII))
            {
                bed.Product("PRO/II", "9.4", "FNP1116");
                bed.Product("PRO/II", "9.2", "FNP1116");
                bed.Show();

                // 9.3 is listed in the ini but not installed, so the product appears once, after
                // "All Products", for its two installed versions.
                Assert.Equal(new[] { "All Products", "PRO/II" }, bed.Items("Products_Combo"));
                // The map keeps the ini's order, 9.4 before 9.2, while the version combo shows
                // them sorted.
                Assert.Equal(new[] { "9.4", "9.2" }, bed.Get<Dictionary<string, List<string>>>("ProductVersionDictionaryx86")["PRO/II"]);
                Assert.True(bed.Get<Button>("APPLY_BT").Enabled);
            }
        }

        [Fact]
        public void StartWithNothingInstalledDisablesWhatWritesOrLaunches()
        {
            using (Bed bed = new Bed(ProII))
            {
                bed.Show();

                // With no version found, every button that writes an ini or starts a program
                // starts disabled.
                Assert.False(bed.Get<Button>("OK_BT").Enabled);
                Assert.False(bed.Get<Button>("APPLY_BT").Enabled);
                Assert.False(bed.Get<Button>("CHECK_BT").Enabled);
                // The title names the role of the user running the process, so either ending is
                // accepted.
                Assert.Matches("^Licensing Management Tool: (Administrator|Standard User)$", bed.Form.Text);
            }
        }

        [Fact]
        public void ArchitectureBindsItsOwnProductList()
        {
            // HEXTRAN is read from the 32-bit view only, PRO/II from both.
            using (Bed bed = new Bed("[HEXTRAN]\nP0=HEXTRAN,2.1,0\n[PROII]\nP0=PRO/II,9.4,0\n"))
            {
                bed.Product("HEXTRAN", "2.1", "FNP1116");
                bed.Product("PRO/II", "9.4", "FNP1116");
                bed.Show();

                // Changing the architecture rebinds the product combo from that view's map, so the
                // 32-bit-only product drops out.
                bed.Pick("OSlist", "x64 (64-bit)");
                Assert.Equal(new[] { "All Products", "PRO/II" }, bed.Items("Products_Combo"));
                bed.Pick("OSlist", "x86 (32-bit)");
                Assert.Equal(new[] { "All Products", "HEXTRAN", "PRO/II" }, bed.Items("Products_Combo"));
            }
        }

        [Fact]
        public void ProductListsItsVersions()
        {
            using (Bed bed = new Bed("[HEXTRAN]\nP0=HEXTRAN,2.1,0\n" + ProII))
            {
                bed.Product("HEXTRAN", "2.1", "FNP1116");
                bed.Product("PRO/II", "9.4", "FNP1116");
                bed.Product("PRO/II", "9.3", "FNP1116");
                bed.Show();

                bed.Pick("Products_Combo", "PRO/II");
                // The combo sorts the versions and adds "All Versions" last, only when there are
                // two or more.
                Assert.Equal(new[] { "9.3", "9.4", "All Versions" }, bed.Items("PRODUCTVER_CB"));
                // One version has no "All Versions"; HEXTRAN's versions are shown with a leading 9.
                bed.Pick("Products_Combo", "HEXTRAN");
                Assert.Equal(new[] { "9.1" }, bed.Items("PRODUCTVER_CB"));
                // A single version still leaves the version combo enabled; "All Products" disables
                // it, since Apply then covers every version.
                Assert.True(bed.Get<ComboBox>("PRODUCTVER_CB").Enabled);
                bed.Pick("Products_Combo", "All Products");
                Assert.False(bed.Get<ComboBox>("PRODUCTVER_CB").Enabled);
            }
        }

        [Fact]
        public void VersionShowsTheTypeInItsIni()
        {
            using (Bed bed = new Bed(ProII))
            {
                bed.Product("PRO/II", "9.4", "TKN1113");
                bed.Product("PRO/II", "9.3", "FNP1114BAK");
                // A null type writes the section with no Type line, so reading 9.2 fails.
                bed.Product("PRO/II", "9.2", null);
                bed.Show();

                // The first version, 9.2, is chosen as the product is.
                bed.Pick("Products_Combo", "PRO/II");
                // Choosing the product selects its first sorted version, 9.2, so the read error
                // comes at once.
                Assert.Equal(new[] { "Error while reading security type for PRO/II 9.2" }, bed.Messages);
                bed.Pick("PRODUCTVER_CB", "9.4");
                Assert.Equal("TKN1113", bed.Get<ComboBox>("SECTYPE_CB").Text);
                bed.Pick("PRODUCTVER_CB", "9.3");
                // The ini holds "FNP1114BAK", but the combo shows it without the BAK suffix.
                Assert.Equal("FNP1114", bed.Get<ComboBox>("SECTYPE_CB").Text);
            }
        }

        [Fact]
        public void SecurityTypeSwitchesTheServerList()
        {
            using (Bed bed = new Bed("[PROII]\nP0=PRO/II,9.4,0\n"))
            {
                // The SECALS dll lets the first Apply succeed and store "5093@als" as that type's
                // server list.
                bed.Product("PRO/II", "9.4", "FNP1116", "SECALS");
                bed.Show();
                bed.Pick("Products_Combo", "PRO/II");
                bed.Pick("SECTYPE_CB", "SECALS");
                bed.Type("5093@als");
                bed.Click("APPLY_BT");

                bed.Pick("SECTYPE_CB", "FNP1113");
                // The FNP and TOKEN types share one list, which is still empty, so the box is
                // cleared rather than keeping the other list.
                Assert.Equal("FNP standard and TOKEN license server(s):", bed.Get<Label>("LICSERVER_LBL").Text);
                Assert.Equal("", bed.Get<TextBox>("LICSERVER_TB").Text);
                bed.Pick("SECTYPE_CB", "SECALS");
                Assert.Equal("MELNOVO License Server(s):", bed.Get<Label>("LICSERVER_LBL").Text);
                Assert.Equal("5093@als", bed.Get<TextBox>("LICSERVER_TB").Text);
                bed.Pick("SECTYPE_CB", "USB");
                // A USB key needs no server, so the text box is disabled and Check tests the key
                // instead of checking out.
                Assert.False(bed.Get<TextBox>("LICSERVER_TB").Enabled);
                Assert.Equal("Ch&eck USB", bed.Get<Button>("CHECK_BT").Text);
                bed.Pick("SECTYPE_CB", "TKN1116");
                Assert.True(bed.Get<TextBox>("LICSERVER_TB").Enabled);
                Assert.Equal("Ch&eck Out", bed.Get<Button>("CHECK_BT").Text);
            }
        }

        [Fact]
        public void ApplyWritesTheTypeIntoTheChosenVersionWhoseDllIsThere()
        {
            using (Bed bed = new Bed(ProII))
            {
                // Only 9.4's security directory has TKN1114.dll; 9.3 has just ScIntf and FNP1116.
                bed.Product("PRO/II", "9.4", "FNP1116", "TKN1114");
                bed.Product("PRO/II", "9.3", "FNP1116");
                bed.Show();
                bed.Pick("Products_Combo", "PRO/II");

                bed.Pick("PRODUCTVER_CB", "9.4");
                bed.Pick("SECTYPE_CB", "TKN1114");
                bed.Click("APPLY_BT");
                // Apply writes only the chosen version, so 9.3 keeps FNP1116.
                Assert.Equal("TKN1114", bed.TypeOf("PRO/II", "9.4"));
                Assert.Equal("FNP1116", bed.TypeOf("PRO/II", "9.3"));
                Assert.Empty(bed.Messages);

                bed.Pick("PRODUCTVER_CB", "9.3");
                bed.Pick("SECTYPE_CB", "TKN1114");
                bed.Click("APPLY_BT");
                // With no TKN1114.dll in 9.3's directory, its ini is left alone.
                Assert.Equal("FNP1116", bed.TypeOf("PRO/II", "9.3"));
                Assert.Contains("NOT updated", Assert.Single(bed.Messages));
                // The single message names each version it skipped, on its own line after the
                // text.
                Assert.EndsWith("\nPRO/II 9.3", bed.Messages[0]);
            }
        }

        [Fact]
        public void ApplyToAllProductsRewritesEveryVersionOfTheArchitecture()
        {
            using (Bed bed = new Bed("[HEXTRAN]\nP0=HEXTRAN,2.1,0\n" + ProII))
            {
                bed.Product("HEXTRAN", "2.1", "FNP1116", "TKN1112", "FNP1112");
                bed.Product("PRO/II", "9.4", "FNP1116", "TKN1112", "FNP1112");
                bed.Product("PRO/II", "9.3", "FNP1116", "TKN1112", "FNP1112");
                bed.Show();

                // Right after Show, "All Products" is selected, so Apply rewrites every version in
                // the current 32-bit view.
                bed.Pick("SECTYPE_CB", "TKN1112");
                bed.Click("APPLY_BT");
                Assert.Equal(new[] { "TKN1112", "TKN1112", "TKN1112" }, new[] { bed.TypeOf("HEXTRAN", "2.1"), bed.TypeOf("PRO/II", "9.4"), bed.TypeOf("PRO/II", "9.3") });

                bed.Pick("OSlist", "x64 (64-bit)");
                bed.Pick("SECTYPE_CB", "FNP1112");
                bed.Click("APPLY_BT");
                // The 32-bit-only product is not in the 64-bit map, so it keeps TKN1112 while both
                // 9.x versions change.
                Assert.Equal(new[] { "TKN1112", "FNP1112", "FNP1112" }, new[] { bed.TypeOf("HEXTRAN", "2.1"), bed.TypeOf("PRO/II", "9.4"), bed.TypeOf("PRO/II", "9.3") });
            }
        }

        [Fact]
        public void OkAppliesAndClosesAndExitClosesWritingNothing()
        {
            using (Bed bed = new Bed("[PROII]\nP0=PRO/II,9.4,0\n"))
            {
                bed.Product("PRO/II", "9.4", "FNP1116", "TKN1116");
                bed.Show();
                bed.Pick("Products_Combo", "PRO/II");
                bed.Pick("SECTYPE_CB", "TKN1116");
                bed.Click("OK_BT");
                // OK applies before it closes; the disposed form cannot be shown again, so Show
                // builds a new one on the same install.
                Assert.True(bed.Form.IsDisposed);
                Assert.Equal("TKN1116", bed.TypeOf("PRO/II", "9.4"));

                bed.Show();
                bed.Pick("Products_Combo", "PRO/II");
                bed.Pick("SECTYPE_CB", "FNP1116");
                // Cancel closes without applying, so FNP1116 is never written.
                bed.Click("CANCEL_BT");
                Assert.True(bed.Form.IsDisposed);
                Assert.Equal("TKN1116", bed.TypeOf("PRO/II", "9.4"));
            }
        }

        [Fact]
        public void CheckOutStartsTheTypesProgramWithBothServerLists()
        {
            using (Bed bed = new Bed("[PROII]\nP0=PRO/II,9.4,0\n"))
            {
                bed.Product("PRO/II", "9.4", "FNP1116", "SECALS", "FNP1113");
                // The shared licensing key is present, so checkout programs are taken from its
                // VC120x86 folder.
                bed.Key(@"SOFTWARE\ZaldeLin\Licensing\1.0", "INSTALLDIR", bed.At("Licensing") + "/");
                string program = bed.At("Licensing/VC120x86/FNP1113Checkout.exe");
                Directory.CreateDirectory(bed.At("Licensing/VC120x86"));
                // The script writes its own name and the two server variables it was started with
                // into a file beside it.
                File.WriteAllText(program, "#!/bin/sh\necho \"$(basename \"$0\") $IPASSI_LICENSE_FILE|$MELNOVO_LICENSE_SERVER_LIST\" > \"$0.got\"\n");
                // The script must be executable to be started as a program.
                Process.Start("chmod", "+x " + program).WaitForExit();
                bed.Show();
                bed.Pick("Products_Combo", "PRO/II");
                bed.Pick("SECTYPE_CB", "SECALS");
                bed.Type("5093@als");
                bed.Click("APPLY_BT");
                bed.Pick("SECTYPE_CB", "FNP1113");
                bed.Type("27000@fnp");
                // Each Apply stores its type's server list: SECALS gets 5093@als, the FNP group
                // gets 27000@fnp.
                bed.Click("APPLY_BT");

                bed.Click("CHECK_BT");
                // The program runs on its own, so the test polls for its output for up to 100 ×
                // 100 ms, ten seconds.
                for (int wait = 0; wait < 100 && !File.Exists(program + ".got"); ++wait)
                {
                    Thread.Sleep(100);
                }
                // The file can appear before echo has finished writing it, so the test waits once
                // more before reading.
                Thread.Sleep(100);
                // The program is named after the type plus "Checkout.exe"; the FNP list comes
                // first, the SECALS list second.
                Assert.Equal("FNP1113Checkout.exe 27000@fnp|5093@als\n", File.ReadAllText(program + ".got"));
                Assert.Empty(bed.Messages);
            }
        }

        [Fact]
        public void CheckOutSaysWhatItCannotLaunch()
        {
            using (Bed bed = new Bed("[PROII]\nP0=PRO/II,9.4,0\n"))
            {
                bed.Product("PRO/II", "9.4", "FNP1116");
                bed.Show();
                bed.Pick("SECTYPE_CB", "SECALS");
                bed.Click("CHECK_BT");
                // SECALS has no checkout program, so Check only reports an invalid type.
                Assert.Equal(new[] { "Please select a valid security type." }, bed.Messages);

                // Without the shared licensing key, the last CFI version's first folder is used.
                bed.Key(@"SOFTWARE\ZaldeLin\SIMSCICFI\4.2", "INSTALLDIR", bed.At("CFI"));
                // The VC120x86 folder is created without a bin folder, so the path is found but
                // the program does not exist.
                Directory.CreateDirectory(bed.At("CFI/VC120x86"));
                // Cleared so that only the second click's message is compared.
                bed.Messages.Clear();
                bed.Pick("SECTYPE_CB", "FNP1114");
                bed.Click("CHECK_BT");
                // The path is joined with backslashes and "\bin\", so no file is at it and the
                // launch fails.
                Assert.Equal(new[] { "Could not launch " + bed.At("CFI/VC120x86") + "\\bin\\FNP1114Checkout.exe" }, bed.Messages);
            }
        }
    }
}
