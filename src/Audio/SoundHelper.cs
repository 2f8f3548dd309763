/*
 * Plays a two-tone approval or decline cue on a thread-pool task, so the caller returns at once.
 * If console beeping throws, it plays a system sound instead, and any failure of that is
 * swallowed.
 */
using System;
using System.Threading.Tasks;
using System.Media;
using NLog;

namespace PaymentTerminal.Audio
{
    public static class SoundHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static void PlayApprovalChime()
        {
            // The task is not awaited, so the two blocking Beep calls, which take 100 + 150 = 250
            // ms, never delay the caller.
            Task.Run(() =>
            {
                try
                {
                    Console.Beep(587, 100); // D5
                    Console.Beep(880, 150); // A5
                }
                catch
                {
                    try { SystemSounds.Asterisk.Play(); } catch { }
                }
            });
        }

        public static void PlayDeclineAlert()
        {
            Task.Run(() =>
            {
                try
                {
                    Console.Beep(440, 120); // A4
                    Console.Beep(220, 200); // A3
                }
                catch
                {
                    try { SystemSounds.Hand.Play(); } catch { }
                }
            });
        }
    }
}
