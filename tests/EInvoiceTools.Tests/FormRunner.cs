using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EInvoiceTools.Tests
{
    /// <summary>
    /// Runs the program as Program does, on an STA thread with its own message loop, answers
    /// each message box with OK and returns the boxes' texts in order, the program's own dialog
    /// first. Under Mono a MessageBox is a Form in Application.OpenForms.
    /// </summary>
    static class FormRunner
    {
        // Under Mono the async flows of a Form1 on a second UI thread never went on after their
        // first await, so every run goes through this one thread.
        static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();

        static FormRunner()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action run in Runs.GetConsumingEnumerable())
                {
                    run();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static List<String> Run(Action start)
        {
            List<String> dialogs = new List<String>();
            Exception error = null;
            ManualResetEventSlim ended = new ManualResetEventSlim();
            Runs.Add(() =>
            {
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 100 })
                {
                    timer.Tick += (sender, e) =>
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                        {
                            dialogs.Add((String)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                            form.DialogResult = DialogResult.OK;
                            form.Close();
                        }
                    };
                    timer.Start();
                    try
                    {
                        start();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    // A flow goes on after its dialog's Application.Exit; in the program the process
                    // ends there. Here it finishes now, so that it shows nothing in the next run.
                    for (DateTime until = DateTime.Now.AddSeconds(2); DateTime.Now < until; Thread.Sleep(20))
                    {
                        Application.DoEvents();
                    }
                }
                ended.Set();
            });
            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)), "the program did not end");
            Assert.Null(error);
            return dialogs;
        }

        /// <summary>Form1 with the store's certificate, or with x509 where it is given.</summary>
        public static List<String> RunForm1(String argument, X509Certificate2 x509 = null)
        {
            return Run(() => Application.Run(new Form1(x509 ?? Program.FindSigningCertificate(), new[] { argument })));
        }
    }
}
