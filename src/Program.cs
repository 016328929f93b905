using System;
using System.Windows;

namespace Obnotia.Driver {
static class Program {
    // Starts the driver window with the real vault and Desktop shortcut, then runs the WPF loop.
    [STAThread]
    static void Main() {
        var app = new Application();
        var shell = new Shell(new Vault(), DesktopShortcut.Current());
        shell.WatchReleases();
        shell.Boot();
        app.Run(shell);
    }
}
}
