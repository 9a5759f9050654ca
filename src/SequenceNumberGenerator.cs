/*
 * Hands out increasing long numbers from one process-wide instance and persists the last issued
 * value to the file named by the SequenceSaveFilePath app setting, so a restart continues above
 * it. BlockAndSave stops issuing numbers and writes the file; after that, every NextLongNumber
 * read throws.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SequenceNumberGenerator : ISequenceNumberGenerator
    {
        private long _currentNumber = 0;
        private readonly string _sequenceSaveFilePath;
        private static volatile bool _sequencerBlocked;
        private readonly object syncRoot = new object();
        
        private SequenceNumberGenerator()
        {
            _sequencerBlocked = false;
            _sequenceSaveFilePath = ConfigurationManager.AppSettings["SequenceSaveFilePath"];

            if (!File.Exists(_sequenceSaveFilePath))
            {
                _currentNumber = 0;
            }
            else
            {
                var savedNumberStr = File.ReadAllText(_sequenceSaveFilePath);
                // Resumes one above the saved value, and NextLongNumber increments before
                // returning. A file holding 41 sets 42, and the first number issued is 43; with no
                // file the first is 1.
                _currentNumber = long.Parse(savedNumberStr) + 1;
            }
        }

        private static readonly Lazy<ISequenceNumberGenerator> lazy = new Lazy<ISequenceNumberGenerator>(() => new SequenceNumberGenerator());

        public static ISequenceNumberGenerator Sequencer
        {
            get { return lazy.Value; }
        }

        public long NextLongNumber
        {
            get
            {
                // The lock keeps the check and the increment together, so no number is handed out
                // after BlockAndSave has written the saved value.
                lock (syncRoot)
                {
                    if (!_sequencerBlocked)
                    {
                        return Interlocked.Increment(ref _currentNumber);
                    }
                }

                throw new Exception("The current state of the sequencer is closed.");
            }
        }

        public void BlockAndSave()
        {
            lock (syncRoot)
            {
                // Nothing in this class clears the flag, so blocking lasts for the rest of the
                // process.
                _sequencerBlocked = true;
                File.WriteAllText(_sequenceSaveFilePath, _currentNumber.ToString());
            }
        }
    }
}
