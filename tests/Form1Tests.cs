/*
 * Tests that drive the real Form1 through Programma: each test starts the program, plays the phone
 * line by appending lines to the FTDI_LINE file, then checks the monitor list and the printed
 * output (spoken phrases and DTR and RTS changes). A ring is two modem status lines written by
 * Squillo. A CLI frame is a "D" line, sent only after Collegato and the first ring. Timing rests
 * on Programma's pauses and on bounded waits with Attendi.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace CLI_GUI.Tests
{
    public class AvvioTests
    {
        [Fact]
        public void Avvio_SalutaECaricaLaRubrica()
        {
            using (Programma programma = new Programma())
            {
                // The greeting must be spoken exactly once within 5 seconds.
                programma.Attendi(() => programma.Conta("Rilevatore Chiamata Avviato") == 1, 5);
                Assert.Equal("Call Line Identifier GUI - Ver. 1.0", programma.Finestra.Text);
                // A single open form means no message box appeared at startup.
                Assert.Single(Application.OpenForms.Cast<Form>());
            }
        }

        [Fact]
        public void Avvio_SenzaRubrica_MostraErrore()
        {
            // A fresh, empty temporary folder becomes the working directory, so nothing the
            // program looks for there exists.
            string vuota = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(vuota);
            using (Programma programma = new Programma(cartella: vuota))
            {
                // The second open form is the message box shown at startup.
                programma.Attendi(() => Application.OpenForms.Count == 2, 5);
                // Chiuso il messaggio, il programma prosegue e mostra la finestra.
                Form messaggio = Application.OpenForms[1];
                // Close is marshalled through Invoke because the message form belongs to the
                // program's own UI thread.
                messaggio.Invoke(new Action(messaggio.Close));
                programma.Attendi(() => Application.OpenForms.Count == 1 && programma.Finestra.Visible, 5);
            }
        }

        [Fact]
        public void Collegamento_RiprovaOgni4sFinoAllAdattatore()
        {
            // With adattatore false the line file is not created, so the stub's OpenByDescription
            // returns FT_DEVICE_NOT_FOUND.
            using (Programma programma = new Programma(adattatore: false))
            {
                // Exactly two prompts must reach the monitor within 10 seconds.
                programma.Attendi(() => programma.Monitor.Count(r => r == "Collegare FTDI con descrizione FT232R USB UART") == 2, 10);
                Assert.Equal(2, programma.Conta("Collegare FTDI"));
                // Creating the file lets the next attempt find the adapter.
                File.WriteAllText(programma.Linea, "");
                programma.Collegato();
                Assert.Equal(1, programma.Conta("FTDI Collegato"));
            }
        }
    }

    public class ChiamataTests
    {
        [Fact]
        public void ChiamataDaRubrica_MostraEAnnunciaIlNome()
        {
            using (Programma programma = new Programma())
            {
                programma.Collegato();
                // The frame must follow the first ring.
                programma.Squillo();
                // La trama arriva in due letture: il parser riprende da dove era rimasto.
                string[] trama = Programma.Numero("0612345678").Split(' ');
                // Taking 6 tokens sends "D 80 0C 02 0A 30": header, length 12, number type, length
                // 10 and the first digit; the remaining digits and the check follow with a new
                // "D".
                programma.Scrivi(string.Join(" ", trama.Take(6)), "D " + string.Join(" ", trama.Skip(6)));
                programma.Attendi(() => programma.Monitor.Contains("Numero chiamante: 0612345678 : Mario Rossi"), 3);
                // The line just before the number holds the time, so the number line is the last
                // one.
                Assert.Matches(new Regex(@"^Ore: \d\d:\d\d:\d\d$"), programma.Monitor[programma.Monitor.Length - 2]);
                Assert.Equal(1, programma.Conta("Chiamata in arrivo da,, Mario Rossi"));
                // The name is spoken on the first ring, not on the second, and again on the third.
                programma.Squillo();
                Assert.Equal(1, programma.Conta("Chiamata in arrivo da,, Mario Rossi"));
                programma.Squillo();
                Assert.Equal(2, programma.Conta("Chiamata in arrivo da,, Mario Rossi"));
            }
        }

        [Fact]
        public void ChiamataFuoriRubrica_MostraEAnnunciaIlNumero()
        {
            using (Programma programma = new Programma())
            {
                programma.Collegato();
                programma.Squillo();
                // Il nome (tipo 0x07, lunghezza 2), che il programma non usa, precede il numero.
                programma.Scrivi(Programma.Numero("0555111222", 0x07, 0x02, (byte)'E', (byte)'d'));
                programma.Attendi(() => programma.Monitor.Contains("Numero chiamante: 0555111222"), 3);
                Assert.Equal(1, programma.Conta("Chiamata dal numero 0555111222"));
            }
        }

        [Fact]
        public void ChiamataAnonima_ContaGliSquilliERifiutaAlQuarto()
        {
            using (Programma programma = new Programma())
            {
                programma.Collegato();
                programma.Squillo();
                // The frame carries only a parameter of type 0x04 with one byte and no number
                // parameter.
                programma.Scrivi(Programma.Trama(0x04, 0x01, 0x50));
                programma.Attendi(() => programma.Monitor.Contains("Chiamata in arrivo da numero anonimo"), 3);
                Assert.Equal(1, programma.Conta("Chiamata in arrivo da numero anonimo, al quarto squillo verrà rifiutata"));
                programma.Squillo();
                programma.Squillo();
                programma.Squillo();
                // After the fourth ring the last printed lines are a 3, 2, 1 countdown followed by
                // RTS being raised.
                Assert.Equal(new[] { "3", "2", "1", "FTDI: RTS on" }, programma.Stampato.Skip(programma.Stampato.Length - 4));
                // RTS must drop again within 12 seconds.
                programma.Attendi(() => programma.Conta("FTDI: RTS off") == 1, 12);
                Assert.Equal(1, programma.Conta("Chiamata rifiutata"));
                Assert.Contains("Numero squilli: 4", programma.Monitor);
            }
        }

        [Fact]
        public void ChecksumErrato_SegnalaErrore()
        {
            using (Programma programma = new Programma())
            {
                programma.Collegato();
                programma.Squillo();
                string trama = Programma.Numero("0612345678");
                // For this number the bytes sum to 674, which is 162 modulo 256, so the check is
                // 0x5E; replacing it with 00 breaks the zero sum.
                programma.Scrivi(trama.Substring(0, trama.Length - 2) + "00");
                programma.Attendi(() => programma.Monitor.Contains("Errore di CheckSum sui dati CLI"), 3);
                Assert.Equal(1, programma.Conta("Errore di lettura dei dati del chiamante"));
                Assert.DoesNotContain(programma.Monitor, r => r.StartsWith("Numero chiamante"));
            }
        }

        [Fact]
        public void ChiamataSenzaCLI_SegnalaMancanzaDalSecondoSquillo()
        {
            using (Programma programma = new Programma())
            {
                programma.Collegato();
                programma.Squillo();
                // With a single ring and no frame, no missing-CLI error is reported yet.
                Assert.DoesNotContain("Mancanza di CLI", programma.Monitor);
                programma.Squillo();
                programma.Attendi(() => programma.Monitor.Contains("Mancanza di CLI"), 3);
                Assert.Equal(1, programma.Conta("Errore di lettura dei dati del chiamante"));
            }
        }

        [Fact]
        public void FineChiamata_ContaGliSquilliERiparteDalPrimo()
        {
            using (Programma programma = new Programma())
            {
                programma.Collegato();
                programma.Squillo();
                // The first ring raises DTR.
                Assert.Equal(new[] { "FTDI: DTR on" }, programma.Stampato.Skip(programma.Stampato.Length - 1));
                // With no further rings the call ends: the monitor records one ring and DTR drops.
                programma.Attendi(() => programma.Monitor.Contains("Numero squilli: 1"), 9);
                Assert.Equal(1, programma.Conta("FTDI: DTR off"));
                // La chiamata seguente riparte dal primo squillo: DTR di nuovo attivo e trama letta.
                programma.Squillo();
                Assert.Equal(2, programma.Conta("FTDI: DTR on"));
                programma.Scrivi(Programma.Numero("0555111222"));
                programma.Attendi(() => programma.Monitor.Contains("Numero chiamante: 0555111222"), 3);
            }
        }
    }
}
