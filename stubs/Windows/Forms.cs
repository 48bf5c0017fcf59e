/*
 * Stand-in for the Windows Forms members that the launcher calls: ApplicationConfiguration, which
 * the Windows Forms SDK generates for a Windows build, does nothing here, and a message box is
 * written to standard output as "caption: text".
 */
static class ApplicationConfiguration
{
    public static void Initialize() { }
}

namespace System.Windows.Forms
{
    public static class MessageBox
    {
        public static void Show(string text, string caption) => Console.WriteLine(caption + ": " + text);
    }
}
