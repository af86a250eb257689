using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PCSetup.Tests
{
    /// <summary>
    /// Starts PCSetup from its own Program.Main on the test thread, while a script
    /// drives its window from another thread as a user would.
    /// </summary>
    public class ProgramRun
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(frmPcSetup).Assembly.Location);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public frmPcSetup Form;
        Form answered;

        public static void Run(Action<ProgramRun> script)
        {
            // Mono's settings provider reads no configuration file in NUnit's test domain:
            // the test points FtpServerIP at this machine, as stubs/run does in PCSetup.exe.config.
            Assembly program = typeof(frmPcSetup).Assembly;
            SettingsBase settings = (SettingsBase)program.GetType("PCSetup.Properties.Settings").GetProperty("Default").GetValue(null, null);
            settings["FtpServerIP"] = "127.0.0.1";
            PCSETUP_Table.Table.Clear();
            Bank.Banks.Clear();
            Feature.Features.Clear();
            ProgramRun run = new ProgramRun();
            Exception failure = null;
            Thread driver = new Thread(delegate()
            {
                try
                {
                    run.Form = run.WaitFor(() => Application.OpenForms.Count > 0 ? Application.OpenForms[0] as frmPcSetup : null, 20, "the window");
                    script(run);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                // closes the last form shown, dialogs first, until the window is gone; a dialog just
                // answered is given time to leave its loop: closed under it, Mono's main loop would not end
                Thread.Sleep(500);
                for (int i = 0; i <= 100 && run.Form != null && !run.Form.IsDisposed; i++)
                {
                    bool last = i == 100;
                    try
                    {
                        run.Form.BeginInvoke((MethodInvoker)delegate
                        {
                            if (last) Application.ExitThread();
                            else if (Application.OpenForms.Count > 0) Application.OpenForms[Application.OpenForms.Count - 1].Close();
                        });
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    Thread.Sleep(300);
                }
            });
            driver.IsBackground = true;
            driver.Start();
            program.GetType("PCSetup.Program").GetMethod("Main", Private).Invoke(null, null);
            driver.Join();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>Polls probe on the window's thread until it gives a value.</summary>
        public T WaitFor<T>(Func<T> probe, int seconds, string what) where T : class
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                T value = Form == null ? probe() : (T)Form.Invoke(probe);
                if (value != null) return value;
                Thread.Sleep(100);
            }
            string info = Form == null ? "" : ", lblInfo: " + Form.Invoke((Func<object>)(() => ((Control)Field(Form, "lblInfo")).Text));
            throw new TimeoutException("waited " + seconds + " s for " + what + info);
        }

        /// <summary>Text encrypted as the program's firmware files are, with AES.key.</summary>
        public static string Encrypt(string text)
        {
            Type aes = typeof(frmPcSetup).Assembly.GetType("PCSetup.AES");
            return (string)aes.GetMethod("AesEncrypt").Invoke(null, new object[] { text, aes.GetField("key").GetValue(null) });
        }

        public T Get<T>(string field)
        {
            return (T)(object)Form.Invoke((Func<object>)(() => Field(Form, field)));
        }

        public static object Field(object owner, string name)
        {
            Type type = owner.GetType();
            while (type.GetField(name, Private) == null) type = type.BaseType;
            return type.GetField(name, Private).GetValue(owner);
        }

        /// <summary>Waits until the named control shows text containing expected.</summary>
        public string WaitText(string control, string expected, int seconds)
        {
            return WaitFor(() =>
            {
                string text = ((Control)Field(Form, control)).Text;
                return text.Contains(expected) ? text : null;
            }, seconds, control + " to show \"" + expected + "\"");
        }

        /// <summary>Waits for a message box, answers it and returns its text.</summary>
        public string Answer(DialogResult answer, int seconds)
        {
            Form box = WaitFor(() =>
            {
                foreach (Form f in Application.OpenForms)
                    if (f.GetType().Name == "MessageBoxForm" && f != answered) return f;
                return null;
            }, seconds, "a message box");
            string text = (string)Form.Invoke((Func<object>)(() => Field(box, "msgbox_text")));
            answered = box;
            Form.BeginInvoke((MethodInvoker)(() => box.DialogResult = answer));
            return text;
        }

        public void Click(string button)
        {
            Form.BeginInvoke((MethodInvoker)(() => ((Button)Field(Form, button)).PerformClick()));
        }

        /// <summary>Picks a file in the open-file dialog that the program shows.</summary>
        public void ChooseFile(string path)
        {
            OpenFileDialog dialog = Get<OpenFileDialog>("opFile");
            WaitFor(() => { Form f = (Form)Field(dialog, "form"); return f != null && f.Visible ? f : null; }, 10, "the file dialog");
            Form.BeginInvoke((MethodInvoker)delegate
            {
                ((ComboBox)Field(dialog, "fileNameComboBox")).Text = path;
                ((Button)Field(dialog, "openSaveButton")).PerformClick();
            });
        }

        /// <summary>Tags of the checked options, as "B2-01=00 B2-02=04 ..."</summary>
        public string Checked()
        {
            return (string)Form.Invoke((Func<object>)delegate
            {
                string text = "";
                foreach (TabPage page in Get<TabControl>("tabPcsetup").TabPages)
                    foreach (Control group in page.Controls)
                        foreach (Control option in group.Controls)
                            if (((RadioButton)option).Checked) text += page.Name + group.Name.Replace("gp", "-") + "=" + option.Tag + " ";
                return text.Trim();
            });
        }

        /// <summary>Checks the option with that tag, as a click on it does.</summary>
        public void Check(string bank, string item, string tag)
        {
            Form.BeginInvoke((MethodInvoker)delegate
            {
                foreach (Control option in Get<TabControl>("tabPcsetup").TabPages[bank].Controls["gp" + item].Controls)
                    if (option.Tag.ToString() == tag) ((RadioButton)option).Checked = true;
            });
        }
    }
}
