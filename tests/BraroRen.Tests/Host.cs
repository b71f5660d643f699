using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroRen.Tests
{
    /// <summary>Helpers: the host stand-in run as a process, and drawings opened in this process.</summary>
    static class Host
    {
        public static string Dir { get { return Path.GetDirectoryName(typeof(Host).Assembly.Location); } }

        /// <summary>A fresh copy of the sample drawing in its own folder.</summary>
        public static string Sample(string name = "sample.dwg")
        {
            string d = Path.Combine(Path.GetTempPath(), "brr-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            string p = Path.Combine(d, name);
            File.Copy(Path.Combine(Dir, "sample.dwg"), p);
            return p;
        }

        /// <summary>mono acad.exe BraroRen.dll drawing, with the given lines on standard input.</summary>
        public static string Run(string drawing, params string[] lines)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "acad.exe") + "\" \"" + Path.Combine(Dir, "BraroRen.dll") + "\" \"" + drawing + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(psi))
            {
                var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                foreach (string l in lines) w.WriteLine(l);
                w.WriteLine("QUIT");
                w.Close();
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit(60000);
                return o + p.StandardError.ReadToEnd();
            }
        }

        /// <summary>Runs what a dialog's button runs (its private handler) while each message box it shows is
        /// closed; returns their texts (Mono's message box keeps its text in msgbox_text).</summary>
        public static List<string> Press(Form f, string handler, params object[] args)
        {
            var said = new List<string>();
            FieldInfo text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var t = new Timer { Interval = 100 })
            {
                t.Tick += delegate
                {
                    foreach (Form m in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(text.DeclaringType.IsInstanceOfType).ToList())
                    { said.Add((string)text.GetValue(m)); m.Close(); }
                };
                t.Start();
                f.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args);
            }
            return said;
        }

        /// <summary>A dialog's private control.</summary>
        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Opens a drawing as the active document of this process's AutoCAD stand-in.</summary>
        public static Document Open(string path) { return AcAp.DocumentManager.Open(path, false); }
    }
}
