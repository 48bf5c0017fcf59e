/*
 * Stand-in for the Windows Forms members that the launcher calls: the three setup calls do
 * nothing here, and a message box is written to standard output as "caption: text".
 */
namespace System.Windows.Forms;

public enum HighDpiMode { SystemAware }

public static class Application
{
    public static void EnableVisualStyles() { }
    public static void SetCompatibleTextRenderingDefault(bool defaultValue) { }
    public static void SetHighDpiMode(HighDpiMode highDpiMode) { }
}

public static class MessageBox
{
    public static void Show(string text, string caption) => Console.WriteLine(caption + ": " + text);
}
