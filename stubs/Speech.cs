// Stand-in for System.Speech.Synthesis (the Windows speech engine), which Mono lacks. There is no audio
// device here: it keeps what it was asked to speak and what was cancelled, for the page side to read.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        public string Name { get; internal set; }
        public CultureInfo Culture { get; internal set; }
    }

    public class InstalledVoice
    {
        public VoiceInfo VoiceInfo { get; internal set; }
    }

    public class SpeechSynthesizer : IDisposable
    {
        private static readonly List<string> Speaking = new List<string>();
        private static readonly List<string> Cancelled = new List<string>();

        /// <summary>page side: texts asked for and not cancelled, oldest first</summary>
        public static IReadOnlyList<string> SpeakingTexts
        {
            get { lock (Speaking) return Speaking.ToArray(); }
        }

        /// <summary>page side: texts cancelled before they were done, oldest first</summary>
        public static IReadOnlyList<string> CancelledTexts
        {
            get { lock (Speaking) return Cancelled.ToArray(); }
        }

        public string SelectedVoice { get; private set; }

        public void SetOutputToDefaultAudioDevice()
        {
        }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return new ReadOnlyCollection<InstalledVoice>(new List<InstalledVoice>());
        }

        public void SelectVoice(string name)
        {
            SelectedVoice = name;
        }

        public void SpeakAsync(string textToSpeak)
        {
            lock (Speaking) Speaking.Add(textToSpeak);
        }

        public void SpeakAsyncCancelAll()
        {
            lock (Speaking)
            {
                Cancelled.AddRange(Speaking);
                Speaking.Clear();
            }
        }

        public void Dispose()
        {
        }
    }
}
