// Stand-in for the installed products that src/products.ini lists, which are not on these
// machines. start.sh builds it with mcs and runs it from the project's root as
// "mono Install.exe FOLDER". It lays out under FOLDER Mono's registry (FOLDER/registry: start the tool with it as
// MONO_REGISTRY_PATH), each product version's ini with its security type, the security
// directories with empty placeholder dlls, the licensing folders with stubs/checkout.sh under
// each checkout program's name, and SimCentral's files (FOLDER/data: start with it as
// XDG_DATA_HOME).
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

static class Install
{
    static string root;
    static readonly string[] allDlls = { "ScIntf", "FNP1116", "FNP1114", "FNP1113", "FNP1112", "FNP1111", "FLXNET11", "USB", "SECALS",
        "TKN1116", "TKN1114", "TKN1113", "TKN1112", "TKN1111", "TOKENNET" };
    static readonly string[] checkouts = { "FNP1116Checkout", "FNP1114Checkout", "FNP1113Checkout", "FNP1112Checkout", "FNP1111Checkout",
        "FLEXnetCheckout", "USBKeyCheck", "TKN1116Checkout", "TKN1114Checkout", "TKN1113Checkout",
        "TKN1112Checkout", "TKN1111Checkout", "TOKENnetCheckout" };

    static string At(string relative) { return Path.Combine(root, relative); }

    static void Dlls(string dir, params string[] names)
    {
        Directory.CreateDirectory(At(dir));
        foreach (string name in names) File.WriteAllText(Path.Combine(At(dir), name + ".dll"), "");
    }

    static void Ini(string file, string type, string more = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(At(file)));
        File.WriteAllText(At(file), "[wss_Security]\nType=" + type + "\n" + more);
    }

    static void Key(string key, params string[] namesAndValues)
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            for (int i = 0; i < namesAndValues.Length; i += 2) k.SetValue(namesAndValues[i], namesAndValues[i + 1]);
    }

    static void Main(string[] args)
    {
        root = Path.GetFullPath(args[0]);
        // Before the first use of the registry, which then stays under FOLDER/registry.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));

        // Licensing: above CFI 5.1 the shared key, whose INSTALLDIR ends in a separator; the checkout
        // programs are taken from its VC120x86 and VC120x64 folders.
        Key(@"SOFTWARE\ZaldeLin\Licensing\1.0", "INSTALLDIR", At("Licensing") + "/");
        foreach (string arch in new[] { "VC120x86", "VC120x64" })
        {
            Dlls("Licensing/" + arch, allDlls);
            foreach (string name in checkouts)
            {
                string program = At("Licensing/" + arch + "/" + name + ".exe");
                File.Copy("stubs/checkout.sh", program, true);
                Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            }
        }
        // CFI 4.2 and older: SIMSCICFI\<version>, with a bin folder above 3.2. There is no 5.0, so
        // the portal's "5.0/4.2" falls back to 4.2.
        Key(@"SOFTWARE\ZaldeLin\SIMSCICFI\4.2", "INSTALLDIR", At("CFI42"));
        Dlls("CFI42/VC120x86/bin", allDlls);
        Dlls("CFI42/VC120x64/bin", allDlls);

        Key(@"SOFTWARE\Simulation Sciences\DATACON\3.1\Ini_File", "", At("DATACON/datacon.ini"));
        Key(@"SOFTWARE\Simulation Sciences\DATACON\3.1\DLLPaths\Shared", "", At("DATACON/Shared"));
        Ini("DATACON/datacon.ini", "FNP1116");
        Dlls("DATACON/Shared", allDlls);

        Key(@"SOFTWARE\ZALDELIN\SIM4ME\5.3", "INSTALLDIR", At("DYNSIM"), "SecurityIniFile", At("DYNSIM/Security.ini"));
        Ini("DYNSIM/Security.ini", "TKN1116");
        Dlls("DYNSIM/Servers/Bin", allDlls);

        // Listed as HEXTRAN 9.1.
        Key(@"SOFTWARE\ZALDELIN\HEXTRAN\2.1", "SecIni", At("HEXTRAN/hextran.ini"), "SecDir", At("HEXTRAN/Security"));
        Ini("HEXTRAN/hextran.ini", "FNP1114");
        Dlls("HEXTRAN/Security", allDlls);

        Key(@"SOFTWARE\Simulation Sciences\INPLANT\4.3\Ini_File", "", At("INPLANT/inplant.ini"));
        Ini("INPLANT/inplant.ini", "FLXNET11", "[Directories]\nCalcDir=" + At("INPLANT/Calc") + "\n");
        Dlls("INPLANT/Calc", allDlls);

        Key(@"SOFTWARE\ZALDELIN\PIPEPHASE\9.6\Ini_File", "", At("PIPEPHASE/pipephase.ini"));
        Ini("PIPEPHASE/pipephase.ini", "SECALS", "[Directories]\nCalcDir=" + At("PIPEPHASE/Calc") + "\n");
        Dlls("PIPEPHASE/Calc", allDlls);

        Key(@"SOFTWARE\ZALDELIN\SIM4MEPORTAL\4.2", "INSTALLDIR", At("Portal"));
        Ini("Portal/User/SIM4MEPortal.ini", "FNP1116");

        // PRO/II 9.4 also keeps its type in proii.ini under SysConfigDir, which ends in a separator.
        Key(@"SOFTWARE\ZALDELIN\PRO/II\9.4", "SecIni", At("PROII94/PROII.ini"));
        Ini("PROII94/PROII.ini", "FNP1116", "[GUIDefaults]\nSysConfigDir=" + At("PROII94/System") + "/\n");
        Ini("PROII94/System/proii.ini", "FNP1116");
        // PRO/II 8.3 is in OLD_PRODUCTS: it stores the *BAK names, and its security directory lacks
        // most of their dlls, so applying those types names it in the "NOT updated" message.
        Key(@"SOFTWARE\ZALDELIN\PRO/II\8.3", "SecIni", At("PROII83/PROII.ini"), "SecDir", At("PROII83/Security"));
        Ini("PROII83/PROII.ini", "FNP1116BAK");
        Dlls("PROII83/Security", "ScIntf", "FNP1116BAK", "TKN1116BAK", "FLXNET", "USB", "SECALS");

        Key(@"SOFTWARE\ZALDELIN\ROMeo\7.0\Installation Info", "ROMeoServerInstallDir", At("ROMeo"));
        Ini("ROMeo/Security/Security.ini", "TKN1114");
        Dlls("ROMeo/Bin", allDlls);

        Key(@"SOFTWARE\ZALDELIN\Visual Flow\5.2", "SecIni", At("VisualFlow/vflow.ini"));
        Ini("VisualFlow/vflow.ini", "FNP1113");

        Ini("data/ZaldeLin/LicenseInfo.ini", "FNP1116");
        Dlls("data/ZaldeLin/Displays/Modules", allDlls);
    }
}
