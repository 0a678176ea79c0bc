using System;
using System.Windows.Forms;

namespace CLI_GUI
{
    static class Program
    {
        /// <summary>
        /// Punto di ingresso del programma: apre la finestra del rilevatore.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
