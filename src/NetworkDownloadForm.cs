/*
 * Runs the archive download as a modal dialog. When the form is first shown, it starts
 * NetworkPreparation.DownloadArchives on a worker task and closes itself when that work ends. The
 * Stop button, the closing handler and the worker share the cancellation source and the _running
 * flag. While _running is true the dialog will not close, and a close attempt becomes a cancel
 * instead. After ShowDialog returns, callers read Result or Error; DialogResult is OK on success
 * and Abort when an exception escaped the work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
namespace DriverBox
{
    sealed class NetworkDownloadForm : Form
    {
        readonly Label _status;
        readonly ProgressBar _progress;
        readonly Button _stop;
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Starts true because the work begins as soon as the form is shown. Only the finally block
        /// clears it, and after that closing is allowed.
        /// </summary>
        bool _running = true;
        public DirectNetwork.Result Result { get; private set; }
        public Exception Error { get; private set; }
        public NetworkDownloadForm(Action<string> log) : this(log, new[] { DriverArchiveCatalog.DefaultWifi() }, null) { }
        public NetworkDownloadForm(Action<string> log, IList<DriverArchiveRecord> archives, Action refreshBrowser = null)
        {
            Text = "Архивы драйверов · подготовка локальной базы";
            Icon = Ui.LoadAppIcon();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(540, 166);
            BackColor = Ui.DialogBack;
            ForeColor = Ui.DialogFore;
            _status = new Label { Left = 16, Top = 16, Width = 508, Height = 52, Text = "Выбранные архивы → папка driver. Проверка целостности.\nПодпись и совместимость проверяются перед установкой." };
            _progress = new ProgressBar { Left = 16, Top = 80, Width = 508, Height = 20 };
            _stop = new Button { Left = 404, Top = 116, Width = 120, Height = 32, Text = "Отменить" };
            Controls.AddRange(new Control[] { _status, _progress, _stop });
            _stop.Click += (_, __) => CancelDownload();
            FormClosing += (_, e) => { if (_running) { e.Cancel = true; CancelDownload(); } };
            // Progress updates are posted to the UI thread with BeginInvoke and are skipped once
            // the form is disposed or has no window handle.
            var latest = new LatestProgress(action => { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); });
            Shown += async (_, __) => {
                try
                {
                    Result = await Task.Run(() =>
                    {
                        var result = NetworkPreparation.DownloadArchives(archives, _cancel.Token, (text, done, total) =>
                            latest.Report(() => { if (_running && !_cancel.IsCancellationRequested) { _status.Text = text; _progress.Value = total <= 0 ? 0 : (int)Math.Min(100, done * 100 / total); } }), log);
                        // The browser refresh runs only when at least one archive completed and
                        // nothing was cancelled.
                        if (!_cancel.IsCancellationRequested && result.Completed > 0) { latest.Report(() => _status.Text = "Проверяю установщик Яндекс Браузера…"); refreshBrowser?.Invoke(); }
                        return result;
                    });
                }
                catch (Exception ex) { Error = ex; }
                finally { _running = false; DialogResult = Error == null ? DialogResult.OK : DialogResult.Abort; Close(); }
            };
        }
        void CancelDownload() { _cancel.Cancel(); _stop.Enabled = false; _status.Text = "Отмена… Ожидаю завершения текущей проверки.\nУже проверенные пакеты сохранятся."; }
        protected override void Dispose(bool disposing) { if (disposing) _cancel.Dispose(); base.Dispose(disposing); }
    }
}
