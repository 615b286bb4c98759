/*
 * Runs a long operation on a worker thread behind a modal dialog that shows elapsed time and
 * progress. The worker reports (received, total) through a callback into two fields written with
 * Interlocked. A 100 ms UI timer reads those fields back to update the label and bar. Closing the
 * form while the operation runs only requests cancellation. Run closes the dialog once the worker
 * returns, setting DialogResult and Error.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed class TransferDialog : ResourceDialog
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly Label elapsed;
        private readonly ProgressBar bar;
        private readonly Stopwatch watch = new Stopwatch();
        private readonly Action<CancellationToken, Action<long, long>> operation;
        private long received;
        /// <summary>
        /// A total of -1 means the size is unknown, so the bar stays in marquee style until a
        /// positive total arrives.
        /// </summary>
        private long total = -1;
        private bool finished;
        private bool busy;
        public Exception Error { get; private set; }
        public TransferDialog(string title, string name, Action<CancellationToken, Action<long, long>> action) : base("frmLoading")
        {
            operation = action;
            ControlBox = false;
            ShowIcon = false;
            elapsed = View.Get<Label>("lblTime");
            elapsed.Text = "0.00s";
            bar = View.Get<ProgressBar>("ProgressBar1");
            bar.Style = ProgressBarStyle.Marquee;
            timer.Tick += delegate { UpdateProgress(); };
            // The operation starts when the form is first displayed.
            Shown += async delegate { await Run(); };
        }
        private void UpdateProgress()
        {
            elapsed.Text = watch.Elapsed.TotalSeconds.ToString("0.00") + "s";
            // After cancellation the clock keeps ticking but the bar is no longer moved.
            if (cancel.IsCancellationRequested) return;
            var n = Interlocked.Read(ref received);
            var length = Interlocked.Read(ref total);
            // Percentage example: 512 of 2048 gives 25; Math.Min caps it at 100 if received ever
            // exceeds total.
            if (length > 0) { bar.Style = ProgressBarStyle.Continuous; bar.Value = (int)Math.Min(100, n * 100 / length); }
        }
        private async Task Run()
        {
            busy = true;
            watch.Start();
            timer.Start();
            try
            {
                // The progress callback runs on the worker thread, so both values are stored
                // atomically for the timer to read on the UI thread.
                await Task.Run(() => operation(cancel.Token, (n, length) => { Interlocked.Exchange(ref total, length); Interlocked.Exchange(ref received, n); }));
                // finished must be set before Close, or OnFormClosing would veto the close as a
                // cancel request.
                finished = true;
                // An operation that returns normally after a cancel request still ends the dialog
                // as Cancel.
                DialogResult = cancel.IsCancellationRequested ? DialogResult.Cancel : DialogResult.OK;
                Close();
            }
            catch (OperationCanceledException)
            {
                finished = true;
                DialogResult = DialogResult.Cancel;
                Close();
            }
            catch (Exception ex)
            {
                Error = ex;
                finished = true;
                timer.Stop();
                LightMessageBox.Show(this, UserText.Error(ex), Text, MessageBoxButtons.OK);
                DialogResult = DialogResult.Cancel;
                Close();
            }
            finally { busy = false; timer.Stop(); }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While the worker runs, a close attempt becomes a cancellation request and the form
            // stays open until Run closes it.
            if (busy && !finished) { cancel.Cancel(); e.Cancel = true; }
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing)
        {
            // The token source is left undisposed while busy because the worker may still be
            // checking its token.
            if (disposing) { cancel.Cancel(); timer.Dispose(); if (!busy) cancel.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
