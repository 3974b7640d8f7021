/*
 * Runs the main player window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;
using MpvNet.Windows.WinForms;

namespace MpvNet.Windows
{
    static class Program
    {
        [STAThread]
        static void Main() => Application.Run(new MainForm());
    }
}
