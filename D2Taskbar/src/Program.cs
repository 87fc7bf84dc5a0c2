/*
 * Enables visual styles before any control is created, then runs D2TaskbarApplicationContext's
 * message loop on an STA thread, as Windows Forms requires.
 */
[assembly: AssemblyProductFullName("DMan Data Management")]

namespace D2_Taskbar
{
    using System;
    using System.Windows.Forms;

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new D2TaskbarApplicationContext());
        }
    }
}
