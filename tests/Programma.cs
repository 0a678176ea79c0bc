using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Cambiano cartella di lavoro, ambiente e standard output: niente test in parallelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CLI_GUI.Tests
{
    // Avvia il vero Form1 come fa Program, su un thread con il proprio ciclo di messaggi,
    // con FTDI_LINE su un file temporaneo, e raccoglie ciò che il programma stampa.
    sealed class Programma : IDisposable
    {
        public readonly string Linea = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        public volatile Form1 Finestra;
        readonly StringWriter stampato = new StringWriter();
        readonly TextWriter uscita;
        readonly TextWriter console = Console.Out;
        readonly Thread filo;

        public Programma(bool adattatore = true, string cartella = null)
        {
            if (adattatore)
                File.WriteAllText(Linea, "");
            Environment.SetEnvironmentVariable("FTDI_LINE", Linea);
            Directory.SetCurrentDirectory(cartella ?? AppDomain.CurrentDomain.BaseDirectory);
            Console.SetOut(uscita = TextWriter.Synchronized(stampato));
            filo = new Thread(() => Application.Run(Finestra = new Form1()));
            filo.SetApartmentState(ApartmentState.STA);
            filo.Start();
            Attendi(() => Finestra != null && Finestra.IsHandleCreated, 10);
        }

        public string[] Monitor
        {
            get
            {
                ListBox lista = (ListBox)Finestra.Controls["lboxMonitor"];
                return (string[])Finestra.Invoke(new Func<string[]>(() => lista.Items.Cast<object>().Select(o => o.ToString()).ToArray()));
            }
        }

        // Righe stampate: frasi pronunciate e cambi di DTR e RTS.
        public string[] Stampato
        {
            get { lock (uscita) return stampato.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public int Conta(string riga)
        {
            return Stampato.Count(r => r == riga);
        }

        public void Attendi(Func<bool> condizione, int secondi)
        {
            DateTime limite = DateTime.Now.AddSeconds(secondi);
            while (!condizione())
            {
                if (DateTime.Now >= limite)
                    Assert.Fail("Condizione non raggiunta. Stampato:\n" + string.Join("\n", Stampato));
                Thread.Sleep(50);
            }
        }

        public void Collegato()
        {
            Attendi(() => Monitor.Contains("FT232R USB UART Collegato"), 8);
            Thread.Sleep(500);
        }

        // Scrive le righe sulla linea, con una pausa dopo ciascuna come fa la linea telefonica.
        public void Scrivi(params string[] righe)
        {
            foreach (string riga in righe)
            {
                File.AppendAllText(Linea, riga + "\n");
                Thread.Sleep(300);
            }
        }

        public void Squillo()
        {
            Scrivi("S 00", "S 10");
        }

        // Riga "D" con la trama CLI: 0x80, lunghezza, parametri, check che porta la somma a 0.
        public static string Trama(params byte[] parametri)
        {
            byte[] trama = new byte[] { 0x80, (byte)parametri.Length }.Concat(parametri).ToArray();
            int check = -trama.Sum(b => b) & 0xff;
            return "D " + string.Join(" ", trama.Concat(new[] { (byte)check }).Select(b => b.ToString("X2")));
        }

        // Trama con il numero (tipo 0x02), dopo gli eventuali parametri "prima".
        public static string Numero(string cifre, params byte[] prima)
        {
            return Trama(prima.Concat(new byte[] { 0x02, (byte)cifre.Length }).Concat(cifre.Select(c => (byte)c)).ToArray());
        }

        public void Dispose()
        {
            Finestra.Invoke(new Action(Finestra.Close));
            filo.Join(5000);
            Console.SetOut(console);
        }
    }
}
