using System;
using System.Drawing;
using System.Windows.Forms;

namespace ForegroundService
{
    /// <summary>
    /// The tray icon of the running foreground service; its menu ends the service.
    /// </summary>
    public sealed class ServiceNotifyIcon : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;

        public ServiceNotifyIcon()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Exit", null, (sender, args) => Application.Exit());
            using (var stream = typeof(ServiceNotifyIcon).Assembly.GetManifestResourceStream("printdistributor.ico"))
            {
                _notifyIcon = new NotifyIcon
                {
                    Icon = new Icon(stream),
                    Text = "Print Distributor Foreground Service",
                    ContextMenuStrip = menu,
                    Visible = true
                };
            }
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
