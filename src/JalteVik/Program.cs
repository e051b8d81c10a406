namespace JalteVik;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Form1());
        // Under Mono, Application.Exit ends the loop without FormClosed, and Environment.Exit waits
        // seconds for the threads blocked in sockets, while the copy that Restart starts binds the
        // same ports a second later.
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }
}

public static class ControlExtensions
{
    /// <summary>The generic Control.Invoke of newer frameworks: runs the function on the control's thread.</summary>
    public static T Invoke<T>(this Control control, Func<T> method) => (T)control.Invoke(method);
}
