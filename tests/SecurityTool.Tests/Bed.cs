using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SecurityTool.Tests
{
    /// <summary>
    /// A small installation laid out in a temporary folder, and the real MainForm shown on it and
    /// worked as a user does. Each message box is closed from a timer and its text kept.
    /// </summary>
    sealed class Bed : IDisposable
    {
        static readonly string Run = Path.Combine(Path.GetTempPath(), "SecurityTool.Tests." + Process.GetCurrentProcess().Id);

        static Bed()
        {
            // Before the first registry use, so that Mono keeps its registry under Run and the
            // machine's own store is neither read nor written.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Run, "registry"));
        }

        public readonly string Root = Path.Combine(Run, Guid.NewGuid().ToString("N"));
        public readonly List<string> Messages = new List<string>();
        public MainForm Form;

        public Bed(string productsIni)
        {
            Directory.CreateDirectory(Root);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", At("data"));
            File.WriteAllText(At("products.ini"), productsIni);
            Directory.SetCurrentDirectory(Root);
        }

        public string At(string relative)
        {
            return Path.Combine(Root, relative);
        }

        public void Key(string key, params string[] namesAndValues)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    k.SetValue(namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        public void Ini(string file, string type, string more = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(At(file)));
            File.WriteAllText(At(file), "[wss_Security]\n" + (type == null ? "" : "Type=" + type + "\n") + more);
        }

        public void Dlls(string dir, params string[] types)
        {
            Directory.CreateDirectory(At(dir));
            foreach (string type in types)
            {
                File.WriteAllText(Path.Combine(At(dir), type + ".dll"), "");
            }
        }

        /// <summary>
        /// A product version under SOFTWARE\ZALDELIN with its ini holding the type (none for
        /// null) and its own security directory (SecDir, the "0" entries) holding ScIntf.dll and
        /// the given dlls.
        /// </summary>
        public void Product(string name, string version, string type, params string[] dlls)
        {
            string dir = Folder(name, version);
            Key(@"SOFTWARE\ZALDELIN\" + name + "\\" + version, "SecIni", At(dir + "/product.ini"), "SecDir", At(dir + "/Security"));
            Ini(dir + "/product.ini", type);
            Dlls(dir + "/Security", dlls.Concat(new[] { "ScIntf" }).ToArray());
        }

        /// <summary>The Type written in a product version's ini.</summary>
        public string TypeOf(string name, string version)
        {
            return TypeIn(Folder(name, version) + "/product.ini");
        }

        public string TypeIn(string file)
        {
            return Regex.Match(File.ReadAllText(At(file)), @"Type=(.*)").Groups[1].Value.Trim();
        }

        static string Folder(string name, string version)
        {
            return name.Replace("/", "") + version;
        }

        public MainForm Show()
        {
            Form = new MainForm();
            Do(Form.Show);
            return Form;
        }

        public T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string[] Items(string combo)
        {
            ComboBox box = Get<ComboBox>(combo);
            return box.Items.Cast<object>().Select(box.GetItemText).ToArray();
        }

        public void Pick(string combo, string item)
        {
            ComboBox box = Get<ComboBox>(combo);
            int index = box.FindStringExact(item);
            Assert.True(index >= 0, item + " is not in " + combo);
            Do(() => box.SelectedIndex = index);
        }

        public void Type(string text)
        {
            Get<TextBox>("LICSERVER_TB").Text = text;
        }

        public void Click(string button)
        {
            Do(Get<Button>(button).PerformClick);
        }

        /// <summary>
        /// Runs the action with a timer on this thread, which ticks in the modal loop of any
        /// message box that the action opens, keeps its text and closes it.
        /// </summary>
        void Do(Action action)
        {
            using (Timer timer = new Timer { Interval = 20 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
        }

        public void Dispose()
        {
            if (Form != null)
            {
                Form.Dispose();
            }
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Root, true);
        }
    }
}
