/*
 * Holds the data types used when asking for driver offers. RelayNode builds a key from its Id and
 * Revision, and DownloadTransportException wraps any exception as an IOException. SearchSession
 * runs a caller-supplied search delegate, keeps the offers it returns and stops trying after it
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Management;
using System.Windows.Forms;

namespace DriverBox
{
    internal static partial class WindowsUpdates
    {
        /// <summary>
        /// Key joins Id and Revision, so Id "a" with Revision 3 gives "a.r3".
        /// </summary>
        internal sealed class RelayNode { public string Id; public int Revision; public string Key { get { return Id + ".r" + Revision.ToString(); } } public List<string> Files = new List<string>(); }

        internal sealed class DownloadTransportException : IOException
        {
            /// <summary>
            /// inner must not be null, because its Message is read before the base constructor
            /// runs.
            /// </summary>
            public DownloadTransportException(Exception inner)
                : base(inner.Message, inner) { }
        }

        internal sealed class Offer
        {
            public string Id;
            public string Title;
            public string HardwareId;
            public string Provider;
            public string Class;
            public DateTime Date;
        }

        // A search is attempted at most twice; a failed attempt leaves an empty offer list and
        // records the error message with its HRESULT.
        internal sealed class SearchSession
        {
            public List<Offer> Offers = new List<Offer>();
            public bool Completed;
            public int Attempts;
            public string Error;

            public void Ensure(Func<List<Offer>> search, Action<string> log)
            {
                // Later calls do nothing, so Ensure can be called repeatedly: after two failures a
                // third call leaves Offers empty.
                if (Completed || Attempts >= 2) return;
                Attempts++;
                try
                {
                    // A null result counts as success with no offers.
                    Offers = search() ?? new List<Offer>();
                    Completed = true;
                    Error = null;
                    if (log != null) log("Windows Update: найдено предложений драйверов — " + Offers.Count.ToString());
                }
                catch (Exception ex)
                {
                    Offers = new List<Offer>();
                    // HResult prints as eight uppercase hex digits, so 5 gives "(0x00000005)".
                    Error = ex.Message + " (0x" + ex.HResult.ToString("X8") + ")";
                    if (log != null) log("Windows Update: поиск не завершён — " + Error);
                }
            }
        }
    }
}
