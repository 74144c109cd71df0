/*
 * Runs Form1 in a Windows Forms message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace _quateVel
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
