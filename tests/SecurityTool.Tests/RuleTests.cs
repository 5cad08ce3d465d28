/*
 * Each test sets up the related cases of one rule that the jobs rest on: the alternate type names
 * for a version listed under OLD_PRODUCTS, the licensing directory chosen from the third field of
 * each products.ini entry, the portal's "first/alternate" CFI versions, the system ini written
 * only by an administrator, and the 64-bit product found under XDG_DATA_HOME. Private fields are
 * read, and bAdmin is set, by reflection on the shown form.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SecurityTool.Tests
{
    /// <summary>The rules that the jobs rest on, related cases together.</summary>
    public class RuleTests
    {
        [Fact]
        public void OnlyAnOldProductGetsTheAlternateTypeNames()
        {
            // OLD_PRODUCTS names 8.3 by product and version only, with no third field.
            using (Bed bed = new Bed("[PROII]\nP0=PRO/II,9.4,0\nP1=PRO/II,8.3,0\n[OLD_PRODUCTS]\nP0=PRO/II,8.3\n"))
            {
                bed.Product("PRO/II", "9.4", "FNP1116", "FLXNET11", "TOKENNET", "FNP1113", "TKN1111", "USB", "SECALS");
                // Each version's directory holds the dlls under its own names, so every Apply
                // finds its dll in both.
                bed.Product("PRO/II", "8.3", "FNP1116", "FLXNET", "TKNNET", "FNP1113BAK", "TKN1111BAK", "USB", "SECALS");
                bed.Show();
                bed.Pick("Products_Combo", "PRO/II");
                bed.Pick("PRODUCTVER_CB", "All Versions");

                // Each row is the type chosen, the name written for 8.3 and the name written for
                // 9.4; USB and SECALS are the same in both.
                foreach (string[] chosenOldNew in new[] {
                    new[] { "FLXNET11", "FLXNET", "FLXNET11" }, new[] { "TOKENNET", "TKNNET", "TOKENNET" },
                    new[] { "FNP1113", "FNP1113BAK", "FNP1113" }, new[] { "TKN1111", "TKN1111BAK", "TKN1111" },
                    new[] { "USB", "USB", "USB" }, new[] { "SECALS", "SECALS", "SECALS" } })
                {
                    bed.Pick("SECTYPE_CB", chosenOldNew[0]);
                    bed.Click("APPLY_BT");
                    Assert.Equal(chosenOldNew[1], bed.TypeOf("PRO/II", "8.3"));
                    Assert.Equal(chosenOldNew[2], bed.TypeOf("PRO/II", "9.4"));
                }
                Assert.Empty(bed.Messages);
            }
        }

        [Fact]
        public void LicensingPathFollowsTheCfiVersion()
        {
            // The third field is the CFI version: 9.4 is above 5.1, 4.2 and 3.2 have keys, and 5.0
            // has none.
            using (Bed bed = new Bed("[PROII]\nP0=PRO/II,9.4,9.4\nP1=PRO/II,9.3,4.2\nP2=PRO/II,9.2,3.2\nP3=PRO/II,9.1,5.0\n"))
            {
                foreach (string version in new[] { "9.4", "9.3", "9.2", "9.1" })
                {
                    bed.Product("PRO/II", version, "FNP1116");
                }
                // Above 5.1 the shared key; 5.1 and older SIMSCICFI\<version>. There is no 5.0.
                bed.Key(@"SOFTWARE\ZaldeLin\Licensing\1.0", "INSTALLDIR", bed.At("Licensing") + "/");
                bed.Key(@"SOFTWARE\ZaldeLin\SIMSCICFI\4.2", "INSTALLDIR", bed.At("CFI42"));
                bed.Key(@"SOFTWARE\ZaldeLin\SIMSCICFI\3.2", "INSTALLDIR", bed.At("CFI32"));
                // CFI42's first folder is VC090x32 and has a bin folder; CFI32's has none.
                foreach (string dir in new[] { "Licensing/VC120x86", "Licensing/VC120x64", "CFI42/VC090x32/bin", "CFI32/VC120x86" })
                {
                    Directory.CreateDirectory(bed.At(dir));
                }
                bed.Show();

                Dictionary<string, string> x86 = bed.Get<Dictionary<string, string>>("ProductVersionSecurityDirx86");
                // Map keys are the product name and the version without its dot, so 9.4 is
                // "PRO/II94".
                Assert.Equal(bed.At("Licensing/VC120x86"), x86["PRO/II94"]);
                Assert.Equal(bed.At("Licensing/VC120x64"), bed.Get<Dictionary<string, string>>("ProductVersionSecurityDirx64")["PRO/II94"]);
                // Above 3.2 the first folder under INSTALLDIR is joined with "\bin"; for 3.2 it is
                // used as it stands.
                Assert.Equal(bed.At("CFI42") + "\\VC090x32\\bin", x86["PRO/II93"]);
                Assert.Equal(bed.At("CFI32") + "\\VC120x86", x86["PRO/II92"]);
                // 9.1 refers to CFI 5.0, which has no key, so it is left out of the version list.
                Assert.Equal(new[] { "9.4", "9.3", "9.2" }, bed.Get<Dictionary<string, List<string>>>("ProductVersionDictionaryx86")["PRO/II"]);
            }
        }

        [Fact]
        public void PortalTriesItsAlternateCfiVersionWhenTheFirstGivesNoDirectory()
        {
            // "5.0/4.1" tries CFI 5.0 first, then 4.1; only 4.1 is installed.
            using (Bed bed = new Bed("[Portal]\nP0=SIM4MEPORTAL,4.2,5.0/4.1\nP1=SIM4MEPORTAL,4.3,5.0/3.9\nP2=SIM4MEPORTAL,4.4,5.0\n"))
            {
                foreach (string version in new[] { "4.2", "4.3", "4.4" })
                {
                    bed.Key(@"SOFTWARE\ZALDELIN\SIM4MEPORTAL\" + version, "INSTALLDIR", bed.At("Portal" + version));
                    bed.Ini("Portal" + version + "/User/SIM4MEPortal.ini", "FNP1116");
                }
                bed.Key(@"SOFTWARE\ZaldeLin\SIMSCICFI\4.1", "INSTALLDIR", bed.At("CFI41"));
                Directory.CreateDirectory(bed.At("CFI41/VC120x86/bin"));
                bed.Show();

                // 4.3's alternate fails too, so it is skipped; 4.4 has none, so it is listed
                // without a security directory.
                Assert.Equal(new[] { "4.2", "4.4" }, bed.Get<Dictionary<string, List<string>>>("ProductVersionDictionaryx86")["SIM4MEPORTAL"]);
                Dictionary<string, string> x86 = bed.Get<Dictionary<string, string>>("ProductVersionSecurityDirx86");
                Assert.Equal(bed.At("CFI41") + "\\VC120x86\\bin", x86["SIM4MEPORTAL42"]);
                Assert.False(x86.ContainsKey("SIM4MEPORTAL44"));
            }
        }

        [Fact]
        public void ProIIsProiiIniIsWrittenOnlyByAnAdministrator()
        {
            using (Bed bed = new Bed("[PROII]\nP0=PRO/II,9.4,0\n"))
            {
                bed.Product("PRO/II", "9.4", "FNP1116", "TKN1116", "TKN1114");
                // SysConfigDir ends in a separator and names the folder holding proii.ini.
                File.AppendAllText(bed.At("PROII9.4/product.ini"), "[GUIDefaults]\nSysConfigDir=" + bed.At("System") + "/\n");
                bed.Ini("System/proii.ini", "FNP1116");
                bed.Show();
                // bAdmin is set directly, overriding the role the form found at start.
                FieldInfo admin = typeof(MainForm).GetField("bAdmin", BindingFlags.NonPublic | BindingFlags.Instance);
                bed.Pick("Products_Combo", "PRO/II");

                admin.SetValue(bed.Form, true);
                bed.Pick("SECTYPE_CB", "TKN1116");
                bed.Click("APPLY_BT");
                Assert.Equal("TKN1116", bed.TypeIn("System/proii.ini"));

                admin.SetValue(bed.Form, false);
                bed.Pick("SECTYPE_CB", "TKN1114");
                bed.Click("APPLY_BT");
                Assert.Equal("TKN1114", bed.TypeOf("PRO/II", "9.4"));
                // As a standard user only the version's own ini changes; proii.ini keeps the type
                // the administrator wrote.
                Assert.Equal("TKN1116", bed.TypeIn("System/proii.ini"));
            }
        }

        [Fact]
        public void A64BitVersionShowsTheTypeInItsOwnIni()
        {
            // SimCentral is found in local application data, and in the 64-bit maps only.
            using (Bed bed = new Bed(""))
            {
                // Bed points XDG_DATA_HOME at "data", which is where the product's LicenseInfo.ini
                // is looked for.
                bed.Ini("data/ZaldeLin/LicenseInfo.ini", "TKN1112");
                bed.Dlls("data/ZaldeLin/Displays/Modules", "ScIntf");
                bed.Show();

                // With only this product installed, the form starts on the 64-bit view.
                Assert.Equal("x64 (64-bit)", bed.Get<ComboBox>("OSlist").Text);
                bed.Pick("Products_Combo", "SimCentral");
                Assert.Equal("TKN1112", bed.Get<ComboBox>("SECTYPE_CB").Text);
            }
        }
    }
}
