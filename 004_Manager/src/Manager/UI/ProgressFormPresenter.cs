using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Model.Logging;

namespace Manager.UI
{
    /// <summary>
    /// Runs an action off the UI thread behind a modal progress form, which closes when it ends.
    /// </summary>
    public class ProgressFormPresenter
    {
        private readonly Form _form;
        private readonly Button _quitButton = new StandardButton("Quit") { Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(237, 64) };
        private IntPtr _handle;

        public ProgressFormPresenter(string title)
        {
            _form = new Form
            {
                Text = title,
                ClientSize = new Size(324, 99),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                ControlBox = false,
                ShowInTaskbar = false
            };
            _form.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(12, 24), Size = new Size(300, 23) });
            _form.Controls.Add(_quitButton);
            _quitButton.Visible = false;
        }

        /// <summary>The progress form's window, for calls that need an owner window.</summary>
        public IntPtr Handle => _handle;

        public void EnableQuitButton(EventHandler onQuit)
        {
            // Each call adds another handler, so calling it twice runs onQuit twice per click.
            _quitButton.Click += onQuit;
            _quitButton.Visible = true;
        }

        public void DisableQuitButton()
        {
            _quitButton.Visible = false;
        }

        public void Run(IWin32Window owner, Action action)
        {
            // Reading Handle creates the window now, so Handle holds a valid value before the
            // dialog is shown.
            _handle = _form.Handle;
            // The worker starts only once the dialog is shown, so its Close cannot be posted
            // before the modal loop runs.
            _form.Shown += (sender, args) => new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // Only the message is logged and Run still returns normally, so callers never
                    // see the exception.
                    Logger.LogError(ex.Message);
                }
                finally
                {
                    // Close runs on the UI thread through the form's handle, after success or
                    // failure alike.
                    _form.BeginInvoke((Action)_form.Close);
                }
            }) { IsBackground = true, Name = _form.Text }.Start();
            // The form is disposed here, so a presenter serves a single Run.
            using (_form)
                _form.ShowDialog(owner);
        }
    }
}
