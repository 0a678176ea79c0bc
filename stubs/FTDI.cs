// Stand-in per FTD2XX_NET.FTDI, il driver D2XX dell'adattatore USB - seriale FTDI, che
// qui non c'è. Simula un FT232R ("FT232R USB UART") collegato alla linea telefonica:
// l'adattatore è inserito quando la variabile d'ambiente FTDI_LINE indica un file che
// esiste. Una volta aperto, un thread legge quel file dall'inizio e lo segue mentre gli
// si aggiungono righe, come la linea porta i suoi eventi nel tempo:
//     S hh          stato del modem = hh (esadecimale), evento FT_EVENT_MODEM_STATUS
//     D hh hh ...   byte ricevuti sulla seriale, evento FT_EVENT_RXCHAR
// SetDTR e SetRTS scrivono ogni cambio su standard output (per esempio "FTDI: RTS on").
// Contiene solo i membri che Form1 usa.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3 }
        public enum FT_EVENTS : uint { FT_EVENT_RXCHAR = 1, FT_EVENT_MODEM_STATUS = 2 }
        public enum FT_PURGE : uint { FT_PURGE_RX = 1 }
        public enum FT_DATA_BITS : byte { FT_BITS_8 = 8 }
        public enum FT_STOP_BITS : byte { FT_STOP_BITS_1 = 0 }
        public enum FT_PARITY : byte { FT_PARITY_NONE = 0 }
        public enum FT_FLOW_CONTROL : ushort { FT_FLOW_NONE = 0 }

        const string Descrizione = "FT232R USB UART";

        readonly object blocco = new object();
        readonly Queue<byte> ricevuti = new Queue<byte>();
        bool aperto, dtr, rts;
        byte statoModem;
        uint maschera, eventi;
        EventWaitHandle notifica;

        public FT_STATUS OpenByDescription(string description)
        {
            string linea = Environment.GetEnvironmentVariable("FTDI_LINE");
            if (description != Descrizione || linea == null || !File.Exists(linea))
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            aperto = true;
            new Thread(() => SeguiLinea(linea)) { IsBackground = true }.Start();
            return FT_STATUS.FT_OK;
        }

        // L'adattatore simulato non ha una posizione USB.
        public FT_STATUS OpenByLocation(uint location)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS SetDTR(bool enable)
        {
            return Linea("DTR", ref dtr, enable);
        }

        public FT_STATUS SetRTS(bool enable)
        {
            return Linea("RTS", ref rts, enable);
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return Stato();
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS dataBits, FT_STOP_BITS stopBits, FT_PARITY parity)
        {
            return Stato();
        }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flowControl, byte xon, byte xoff)
        {
            return Stato();
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            return Stato();
        }

        public FT_STATUS SetEventNotification(uint eventMask, EventWaitHandle eventHandle)
        {
            lock (blocco)
            {
                maschera = eventMask;
                notifica = eventHandle;
            }
            return Stato();
        }

        // Restituisce gli eventi notificati dall'ultima chiamata e li azzera.
        public FT_STATUS GetEventType(ref uint eventType)
        {
            lock (blocco)
            {
                eventType = eventi;
                eventi = 0;
            }
            return Stato();
        }

        public FT_STATUS GetModemStatus(ref byte modemStatus)
        {
            lock (blocco)
                modemStatus = statoModem;
            return Stato();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            lock (blocco)
                rxQueue = (uint)ricevuti.Count;
            return Stato();
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            lock (blocco)
            {
                numBytesRead = 0;
                while (numBytesRead < numBytesToRead && ricevuti.Count > 0)
                    dataBuffer[numBytesRead++] = ricevuti.Dequeue();
            }
            return Stato();
        }

        public FT_STATUS Purge(uint purgeMask)
        {
            lock (blocco)
                if ((purgeMask & (uint)FT_PURGE.FT_PURGE_RX) != 0)
                    ricevuti.Clear();
            return Stato();
        }

        FT_STATUS Stato()
        {
            return aperto ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        FT_STATUS Linea(string nome, ref bool stato, bool attiva)
        {
            lock (blocco)
            {
                if (!aperto)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                if (stato != attiva)
                    Console.WriteLine("FTDI: " + nome + (attiva ? " on" : " off"));
                stato = attiva;
            }
            return FT_STATUS.FT_OK;
        }

        // Thread della linea: legge il file riga per riga e aspetta le righe che vi si aggiungono.
        void SeguiLinea(string linea)
        {
            StringBuilder riga = new StringBuilder();
            using (StreamReader file = new StreamReader(new FileStream(linea, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                while (true)
                {
                    int c = file.Read();
                    if (c < 0)
                        Thread.Sleep(50);
                    else if (c != '\n')
                        riga.Append((char)c);
                    else
                    {
                        EventoLinea(riga.ToString().Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                        riga.Clear();
                    }
                }
        }

        void EventoLinea(string[] campi)
        {
            if (campi.Length < 2)
                return;
            lock (blocco)
            {
                FT_EVENTS evento;
                if (campi[0] == "S")
                {
                    statoModem = Convert.ToByte(campi[1], 16);
                    evento = FT_EVENTS.FT_EVENT_MODEM_STATUS;
                }
                else if (campi[0] == "D")
                {
                    for (int i = 1; i < campi.Length; i++)
                        ricevuti.Enqueue(Convert.ToByte(campi[i], 16));
                    evento = FT_EVENTS.FT_EVENT_RXCHAR;
                }
                else
                    return;
                if ((maschera & (uint)evento) != 0)
                {
                    eventi |= (uint)evento;
                    notifica.Set();
                }
            }
        }
    }
}
