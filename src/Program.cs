/*
 * Shows the connect window, or with the argument --self-test runs Policy.SelfTest and returns its
 * result as the exit code.
 */
using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        if (args.Length > 0 && args[0] == "--self-test") return Policy.SelfTest();
        Application.EnableVisualStyles();
        Application.Run(new ConnectWindow());
        return 0;
    }
}
