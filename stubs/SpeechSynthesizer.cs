// Stand-in per System.Speech.Synthesis.SpeechSynthesizer, la sintesi vocale di Windows,
// che qui non c'è (né il motore vocale né la scheda audio). Al posto di parlare scrive
// su standard output il testo che riceve, una riga per frase, così che si possa leggere
// cosa direbbe il programma. Contiene solo i membri che Form1 usa.
using System;

namespace System.Speech.Synthesis
{
    public class SpeechSynthesizer
    {
        // Volume richiesto dal programma (0 - 100); qui non c'è audio da regolare.
        public int Volume { get; set; }

        // Non c'è alcun dispositivo audio: l'uscita resta lo standard output.
        public void SetOutputToDefaultAudioDevice()
        {
        }

        public void SpeakAsync(string textToSpeak)
        {
            Console.WriteLine(textToSpeak);
        }
    }
}
