/*
 * Watches a telephone line through an FTDI USB-serial adapter, speaks each caller's number or
 * phone-book name and logs it in a list box. A UI timer retries opening the adapter every 4 s, and
 * once it opens at 1200 baud a background worker runs ReadData forever, counting ring edges from
 * the modem status and decoding the caller-ID frame sent after the first ring. Results reach
 * MessaggioCLIArrivato on the UI thread through BeginInvoke, and it looks the number up in the
 * phone book loaded from rubrica.txt. A timer restarted at every ring marks the end of a call,
 * reports the ring count and resets the state. Fields such as nSquilli, RxMsg and ChiamataAnonima
 * are read and written by the worker, the timer thread and the UI thread.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Speech.Synthesis;
using FTD2XX_NET;


namespace CLI_GUI
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Created in Form1_Load and opened by tmrFTDI_Tick; every handler below assumes it exists.
        /// </summary>
        private FTDI myFtdiDevice;
        /// <summary>
        /// Holds the status of the most recent open or configuration call.
        /// </summary>
        FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
        /// <summary>
        /// The FTDI driver sets this event for the event kinds enabled by SetEventNotification, and
        /// ReadData waits on it; auto-reset means each wait consumes one signal.
        /// </summary>
        AutoResetEvent ReceivedDataEvent = new AutoResetEvent(false);
        private System.Windows.Forms.Timer tmrFTDI;
        /// <summary>
        /// End-of-call timer: stopped and restarted at each ring, so it elapses only after 7 s (10
        /// s once an anonymous call reaches its fourth ring) without a new ring.
        /// </summary>
        private System.Timers.Timer tmrSquilli;

        SpeechSynthesizer synth = new SpeechSynthesizer();

        uint     nSquilli = 0; // mantiene il conto degli squilli
        /// <summary>
        /// Payload of the last frame, or the one-byte ring count built by tmrSquilli_Tick.
        /// </summary>
        byte[]   RxMsg = null;
        /// <summary>
        /// Last spoken announcement, repeated on even rings by ReadData.
        /// </summary>
        string   Annuncio = null;
        /// <summary>
        /// Set on the UI thread when a frame marks the caller as anonymous, read by the worker at
        /// each ring and cleared when the call ends.
        /// </summary>
        Boolean ChiamataAnonima = false;
        /// <summary>
        /// Maps caller number to name, as read from rubrica.txt.
        /// </summary>
        Dictionary<string, string> rubrica = new Dictionary<string, string>();

        /// <summary>
        /// Signature of MessaggioCLIArrivato, used to post results to the UI thread.
        /// </summary>
        delegate void MyDelegate(int StatoMsg, byte[] MsgCLI);

        public Form1()
        {
            InitializeComponent();
            tmrSquilli = new System.Timers.Timer();
            // Not started here; the first ring in ReadData starts it.
            tmrSquilli.Interval = 7000;
            tmrSquilli.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrSquilli_Tick);
        }

        // Rotina per la lettura dei dati provenienti dall'FTDI
        // Serve a seguire lo stato della macchina a stati che deve ricevere il TLV dalla CLI
        // I 4 stati della macchina sono :
        //                      0 -> Attesa dell'inizio del TLV
        //                      1 -> Lettura della lunghezza msg
        //                      2 -> Lettura del messaggio
        //                      3 -> Lettura del chek
        private void ReadData(object pSender, DoWorkEventArgs pEventArgs)
        {
            // Locals that persist for the worker's lifetime, so the frame state machine keeps its
            // position across reads and across events.
            uint RxBytes = 0,
                 BytesRead = 0,
                 msgstate = 0,
                 msglen = 0,
                 index = 0,
                 CheckSum = 0,
                 EventType = 0;

            bool TlVconCLI = false;            // Serve per distinguere chiamata con e senza CLI
            byte Modemstatus = 0;

            // Only modem-status events are enabled at first, so serial bytes are not signalled
            // until the first ring enables RXCHAR.
            myFtdiDevice.SetEventNotification((uint)FTDI.FT_EVENTS.FT_EVENT_MODEM_STATUS, ReceivedDataEvent);
 	        // Never returns, so the worker thread runs for the life of the process.
 	        while(true) {
                ReceivedDataEvent.WaitOne();         // Aspettiamo di ricevere dati
                // One wait can cover several event kinds; only the modem-status and RX-character
                // kinds are handled.
                myFtdiDevice.GetEventType(ref EventType);
                if(EventType == (uint)FTDI.FT_EVENTS.FT_EVENT_MODEM_STATUS) {
                    myFtdiDevice.GetModemStatus(ref Modemstatus);
                    // A ring edge is taken when bit 0x10 of the modem status reads 0; when it
                    // reads 1 the event is ignored.
                    if ((Modemstatus & 0x10) == 0) {
                        tmrSquilli.Stop();
                        // First ring of a call: the caller-ID frame comes before the second ring,
                        // so RXCHAR is enabled and the parser reset.
                        if (nSquilli == 0)
                        {
                            myFtdiDevice.SetDTR(true);           // Sgancia la linea
                            // abilitiamo la ricezione dal FTDI
                            myFtdiDevice.SetEventNotification((uint)(FTDI.FT_EVENTS.FT_EVENT_RXCHAR | FTDI.FT_EVENTS.FT_EVENT_MODEM_STATUS), ReceivedDataEvent);
                            // Cleared so a call that sends no frame is reported as missing CLI on
                            // its later rings.
                            TlVconCLI = false;
                            msgstate = 0;
                        }
                        else
                        {
                            // Later rings: serial reception is turned off again, leaving only ring
                            // detection.
                            myFtdiDevice.SetDTR(false);
                            // abilitiamo la ricezione dal FTDI
                            myFtdiDevice.SetEventNotification((uint)FTDI.FT_EVENTS.FT_EVENT_MODEM_STATUS, ReceivedDataEvent);
                            myFtdiDevice.Purge((uint)FTDI.FT_PURGE.FT_PURGE_RX);          // Cancella le evenutali istruzioni AT

                            // With a frame received the announcement or countdown is spoken;
                            // without one, state 2 is posted at each later ring.
                            if (TlVconCLI == true)
                            {                                
                                if (ChiamataAnonima)
                                {
                                    // Countdown of rings left before rejection: nSquilli 1, 2, 3
                                    // speak "3", "2", "1".
                                    synth.SpeakAsync(Convert.ToString(4 - nSquilli));
                                    // True while handling the 4th ring edge. The relay line is
                                    // raised and the timeout is stretched to 10 s so the relay is
                                    // held on until the caller gives up; the tick lowers it again.
                                    if (nSquilli == 3)
                                    {
                                        myFtdiDevice.SetRTS(true);           // Linea per comando relay
                                        tmrSquilli.Interval = 10000;
                                    }  
                                }
                                else
                                {
                                    // Repeats the caller announcement on rings 3, 5 and so on
                                    // (nSquilli 2, 4).
                                    if (nSquilli % 2 == 0)                   // Ripeto annuncio solo se squillo pari
                                        synth.SpeakAsync(Annuncio);
                                }
                            }
                                
                            else
                                this.BeginInvoke(new MyDelegate(MessaggioCLIArrivato), new object[] {2, RxMsg});  // Mancanza di CLI
                        }
                        // Counts rings in the current call; tmrSquilli_Tick resets it to 0.
                        nSquilli++;
                        myFtdiDevice.Purge((uint)FTDI.FT_PURGE.FT_PURGE_RX);               // Per ripulire da eventuali rumori
                        // Restart makes the timer measure from this ring, so it fires only after
                        // the rings stop.
                        tmrSquilli.Start(); 
                    }
                }
                else if(EventType == (uint)FTDI.FT_EVENTS.FT_EVENT_RXCHAR)
                {
                    // Loops until the driver reports nothing left, since more bytes may arrive
                    // while a block is parsed.
                    myFtdiDevice.GetRxBytesAvailable(ref RxBytes);
                    while (RxBytes != 0)
                    {
                        // The array is sized to the available count, but only BytesRead entries
                        // are parsed.
                        byte[] readData = new byte[RxBytes];
                        myFtdiDevice.Read(readData, RxBytes, ref BytesRead);
                        for (int i = 0; i < BytesRead; i++)        // Analizza il flusso di caratteri CLI
                        {
                            // msgstate is kept between blocks, so a frame split over several reads
                            // is still assembled.
                            switch (msgstate)
                            {
                                case 0:
                                    // Any byte other than 0x80 is skipped while waiting for a
                                    // frame start.
                                    if (readData[i] == 0x80)
                                    {
                                        msgstate++;
                                        CheckSum = readData[i];      // somma per il checksum
                                    }
                                    break;
                                case 1:
                                    msglen = readData[i];
                                    msgstate++;
                                    // A zero length skips state 2, so the next byte is read as the
                                    // check byte.
                                    if (msglen == 0)             // Messaggio vuoto, si passa al check
                                        msgstate++;
                                    index = 0;
                                    // A new array per frame, so a frame already posted to the UI
                                    // thread is not overwritten.
                                    RxMsg = new byte[msglen];
                                    CheckSum = CheckSum + readData[i];
                                    break;
                                case 2:
                                    // Fills RxMsg up to msglen bytes, then moves to the check
                                    // byte.
                                    RxMsg[index++] = readData[i];
                                    if (index == msglen)
                                        msgstate++;
                                    CheckSum = CheckSum + readData[i];
                                    break;
                                case 3:
                                    CheckSum = CheckSum + readData[i];  // Ultimo valore del CLI - Verifica checksum
                                    // The frame is valid when start, length, payload and check
                                    // bytes sum to a multiple of 256; for 80 02 01 02 the sum is
                                    // 0x85, so the check byte must be 0x7B to reach 0x100.
                                    if ((CheckSum & 0xff) == 0)
                                    {                                         
                                       this.BeginInvoke(new MyDelegate(MessaggioCLIArrivato), new object[] {0, RxMsg});
                                    }
                                    else
                                    {
                                       this.BeginInvoke(new MyDelegate(MessaggioCLIArrivato), new object[] {1, RxMsg});
                                    }
                                    // Back to waiting for 0x80 whether the checksum passed or not.
                                    msgstate = 0;
                                    // Set even on a bad checksum, so later rings take the
                                    // announcement path rather than posting missing CLI.
                                    TlVconCLI = true;
                                    // Clears the driver's receive buffer only; bytes already
                                    // copied into readData are still parsed by this loop.
                                    myFtdiDevice.Purge((uint)FTDI.FT_PURGE.FT_PURGE_RX);         // Per assicurare di ricevere TLV puliti
                                    break;
                            }
                        }
                        myFtdiDevice.GetRxBytesAvailable(ref RxBytes);
                    }
                 }
             }

        }
        public void tmrSquilli_Tick(Object sender, System.Timers.ElapsedEventArgs arg)
        {
            // Runs on a thread-pool thread 7 s after the last ring, or 10 s after the fourth ring
            // of an anonymous call.
            tmrSquilli.Stop();
            RxMsg = new byte[1];
            // The ring count is cast to a byte for the UI message, e.g. 5 rings give MsgCLI[0] =
            // 5.
            RxMsg[0] = (byte)nSquilli;
            this.BeginInvoke(new MyDelegate(MessaggioCLIArrivato), new object[] {3, RxMsg});
            myFtdiDevice.SetDTR(false);                 // Riaggancia
            if (ChiamataAnonima == true)
            {
                // Rejection is spoken only if the call reached its fourth ring, i.e. nSquilli at
                // least 4.
                if (nSquilli >= 4)
                synth.SpeakAsync("Chiamata rifiutata"); 
                ChiamataAnonima = false;
                myFtdiDevice.SetRTS(false);           // Linea per comando relay
                // Restores the normal timeout that ReadData raised to 10 s at the fourth anonymous
                // ring.
                tmrSquilli.Interval = 7000;           // Torna all'attesa normale di fine chiamata
            }
            // abilitiamo la ricezione dal FTDI
            myFtdiDevice.SetEventNotification((uint)FTDI.FT_EVENTS.FT_EVENT_MODEM_STATUS, ReceivedDataEvent);
            // Resetting the count makes the next ring be treated as the first of a new call.
            nSquilli = 0;
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke. StatoMsg is 0 for a good frame, 1 for a bad
        /// checksum, 2 for a call with no frame, and 3 for the ring total of a finished call, which
        /// is in MsgCLI[0].
        /// </summary>
        private void MessaggioCLIArrivato(int StatoMsg, byte[] MsgCLI)
        {
           // k walks the payload as type, length, value groups; len is the length byte of the
           // current group.
           uint k = 0,
                len = 0;
           string PrtMsg = DateTime.Now.ToString("HH:mm:ss");

            // Called on every message, including the end-of-call count.
            myFtdiDevice.SetDTR(false);          // Per caso io non lo avevo attivato, ma VSCOM lo attiva

           switch (StatoMsg)
           {
               case 0:              // Esito positivo della lettura, abbiamo quindi messaggio CLI
                   k = 0;
                   // Continues while at least a type and a length byte remain; a group whose
                   // length runs past the end leaves k beyond the array and ends the loop.
                   while (k + 1 < MsgCLI.Length)
                   {
                       switch (MsgCLI[k++])
                       {
                           case 0x01:                    // Completano date e ora non utilizzati
                           default:                      // Altri parametri (es. nome) saltati per intero
                               {
                                   // Skips the whole value of groups that are not used, e.g. type
                                   // 0x01 with length 8 moves k past its 8 bytes.
                                   len = MsgCLI[k++];
                                   k = k + len;
                                   break;
                               }
                           case 0x02:
                               {
                                   len = MsgCLI[k++];
                                   // A number whose length exceeds the remaining bytes ends
                                   // parsing without announcing.
                                   if (k + len > MsgCLI.Length)
                                   {
                                       k = (uint)MsgCLI.Length;
                                       break;
                                   }
                                   char[] messg = new char[len];
                                   // Each byte becomes one character, e.g. 02 03 31 32 33 gives
                                   // the number "123".
                                   for (int i = 0; i < len; i++)        // Recupero del numero del chiamante
                                       messg[i] = (char)MsgCLI[k++];
                                   string strMessg = new string(messg);                         // Creaizone stringa con numero telefonico
                                   string nomeAbbinato = "";
                                   // Numbers are matched exactly as received against the keys read
                                   // from rubrica.txt.
                                   if (rubrica.TryGetValue(strMessg, out nomeAbbinato))
                                   {
                                       // Announcement is stored so ReadData can repeat it on even
                                       // rings.
                                       Annuncio = "Chiamata in arrivo da,, " + nomeAbbinato;
                                       synth.SpeakAsync(Annuncio);
                                       ScriviSuMonitor("Ore: " + PrtMsg);
                                       ScriviSuMonitor("Numero chiamante: " + strMessg + " : " + nomeAbbinato);
                                   }
                                   else
                                   {
                                       Annuncio = "Chiamata dal numero " + strMessg;
                                       synth.SpeakAsync(Annuncio);
                                       ScriviSuMonitor("Ore: " + PrtMsg);
                                       ScriviSuMonitor("Numero chiamante: " + strMessg);
                                   }
                                   break;
                               }
                           case 0x04:           // Anonimata numero chiamante o fuori area
                               {
                                   // The length byte is read, but only the first value byte is
                                   // checked.
                                   len = MsgCLI[k++];
                                   // A first value byte of 0x50 sets ChiamataAnonima, which starts
                                   // the countdown in ReadData and the rejection in
                                   // tmrSquilli_Tick.
                                   if (k < MsgCLI.Length && MsgCLI[k++] == 0x50)
                                   {
                                       synth.SpeakAsync("Chiamata in arrivo da numero anonimo, al quarto squillo verrà rifiutata"); 
                                       ScriviSuMonitor("Ore: " + PrtMsg);
                                       ScriviSuMonitor("Chiamata in arrivo da numero anonimo"); 
                                       ChiamataAnonima = true;
                                   }
                                   break;
                               }
                       }
                   }
                   break;
               case 1:             // Ha ricevuto TLV ma Checksum errato
                   ScriviSuMonitor("Ore: " + PrtMsg);
                   ScriviSuMonitor("Errore di CheckSum sui dati CLI");
                   synth.SpeakAsync("Errore di lettura dei dati del chiamante");
                   break;
               case 2:
                   ScriviSuMonitor("Ore: " + PrtMsg);
                   ScriviSuMonitor("Mancanza di CLI");
                   synth.SpeakAsync("Errore di lettura dei dati del chiamante");
                   break;
               case 3:

                   // The total ring count of the finished call, set by tmrSquilli_Tick.
                   ScriviSuMonitor("Numero squilli: " + MsgCLI[0]);
                   break;
           }
        }
        public void tmrFTDI_Tick(object sender, EventArgs e)
        {
            // Disabled while trying, so a slow open does not queue another tick.
            tmrFTDI.Enabled = false;
            // OpenFTDI() attenzione nome adattatore USB - seriale ( FT - xxx officina, FT - yyyy casa )
            string Descrizione = "FT232R USB UART";        // Adattatore di officina
            // The adapter is matched by this exact USB description string.
            if ((ftStatus = OpenFTDI_dsc(Descrizione)) == FTDI.FT_STATUS.FT_OK)
            {
                synth.SpeakAsync("FTDI Collegato");
                ScriviSuMonitor(Descrizione + " Collegato");
            }
            else
            {
                synth.SpeakAsync("Collegare FTDI");
                ScriviSuMonitor("Collegare FTDI con descrizione " + Descrizione);
                // Re-enabled only on failure, so another attempt follows 4 s later; after success
                // the timer stays off.
                tmrFTDI.Enabled = true;
            }
        }

        private FTDI.FT_STATUS OpenFTDI_dsc(string Descrizione)
        {

            // Any failing step returns its status at once and leaves the worker unstarted, so
            // tmrFTDI_Tick retries.
            ftStatus = myFtdiDevice.OpenByDescription(Descrizione);

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                // DTR starts low; ReadData raises it at the first ring.
                myFtdiDevice.SetDTR(false);
                // Abilita la ricezione a 1200 Bout, 8 bit dati, nessuna parità, 1 bit di stop
                ftStatus = myFtdiDevice.SetBaudRate(1200);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                ftStatus = myFtdiDevice.SetDataCharacteristics(
                    FTDI.FT_DATA_BITS.FT_BITS_8,
                    FTDI.FT_STOP_BITS.FT_STOP_BITS_1,
                    FTDI.FT_PARITY.FT_PARITY_NONE);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                // Setta il controllo di flusso
                ftStatus = myFtdiDevice.SetFlowControl(
                    FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x11, 0x13);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                // Setta i timeouts
                ftStatus = myFtdiDevice.SetTimeouts(5000, 0);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                // ReadData is started only after every setting succeeds, and then runs for the
                // life of the process.
                BackgroundWorker worker = new BackgroundWorker();

                // what to do in the background thread
                worker.DoWork += new DoWorkEventHandler(this.ReadData);
                if (!worker.IsBusy)
                   worker.RunWorkerAsync();

            }
            return ftStatus;


        }

        /// <summary>
        /// Same setup as OpenFTDI_dsc, but the adapter is chosen by its USB location ID.
        /// </summary>
        private FTDI.FT_STATUS OpenFTDI_port(uint LocPortaUSB)
        {

            ftStatus = myFtdiDevice.OpenByLocation(LocPortaUSB);

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                myFtdiDevice.SetDTR(false);
                // Abilita la ricezione a 1200 Bout, 8 bit dati, nessuna parità, 1 bit di stop
                ftStatus = myFtdiDevice.SetBaudRate(1200);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                ftStatus = myFtdiDevice.SetDataCharacteristics(
                    FTDI.FT_DATA_BITS.FT_BITS_8,
                    FTDI.FT_STOP_BITS.FT_STOP_BITS_1,
                    FTDI.FT_PARITY.FT_PARITY_NONE);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                // Setta il controllo di flusso
                ftStatus = myFtdiDevice.SetFlowControl(
                    FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x11, 0x13);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                // Setta i timeouts
                ftStatus = myFtdiDevice.SetTimeouts(5000, 0);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;

                BackgroundWorker worker = new BackgroundWorker();

                // what to do in the background thread
                worker.DoWork += new DoWorkEventHandler(this.ReadData);
                if (!worker.IsBusy)
                    worker.RunWorkerAsync();

            }
            return ftStatus;


        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The synthesizer is ready before the first SpeakAsync below.
            synth.SetOutputToDefaultAudioDevice();         // Attivazione sintesi vocale
            synth.Volume = 50;                             // Regolazione volume sito a 50
            synth.SpeakAsync("Rilevatore Chiamata Avviato");

            try
            {
                // Each line is "name,number", e.g. "Casa,0123456" stores key "0123456" with value
                // "Casa"; reading stops at the first empty line or at end of file.
                using (System.IO.StreamReader rubricaFile = new System.IO.StreamReader("rubrica.txt"))
                {
                    while (true)
                    {
                        string inRec = rubricaFile.ReadLine();
                        if (inRec == null || inRec == "")
                            break;
                        // A line with no comma makes IndexOf return -1 and Substring throw; a
                        // repeated number makes Add throw. Either exception ends loading, keeps
                        // the entries read so far and shows the message below.
                        string strNome = inRec.Substring(0, inRec.IndexOf(','));
                        string strNumero = inRec.Substring(inRec.IndexOf(',') + 1);
                        rubrica.Add(strNumero, strNome);
                    }

                }

            }
            catch (Exception rubricaError)
            {
                MessageBox.Show("Errore lettura file rubrica: " + rubricaError.Message);
            }
            
            // A Windows Forms timer ticks on the UI thread, so its first tick cannot run before
            // this method ends and myFtdiDevice below is created.
            tmrFTDI = new System.Windows.Forms.Timer();
            tmrFTDI.Interval = 4000;
            tmrFTDI.Tick += new EventHandler(this.tmrFTDI_Tick);
            tmrFTDI.Start();                   // Attivazione timer per rilevamento FTDI
            
            myFtdiDevice = new FTDI();
        }
        /// <summary>
        /// Called only on the UI thread, directly or through BeginInvoke, since it touches the list
        /// box.
        /// </summary>
        private void ScriviSuMonitor(string inMsg)
        {
                lboxMonitor.Items.Add(inMsg);
                // Once the count reaches 50 the oldest line is removed, keeping the log at 49
                // entries.
                if (lboxMonitor.Items.Count == 50)
                    lboxMonitor.Items.RemoveAt(0);
                // Selecting the last item scrolls the list so the newest line is visible.
                lboxMonitor.SelectedIndex = lboxMonitor.Items.Count - 1;
                lboxMonitor.Refresh();
        }
    }
}
