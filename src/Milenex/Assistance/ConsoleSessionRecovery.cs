/*
 * Reconnects the calling process's own Windows session to the console, but only when authorised
 * and when the console holds no account. Recover runs its checks in a fixed order through
 * IConsoleSessionApi, asks for the connect, then polls until the console id points at the current
 * session. WindowsConsoleSessionApi implements those queries with WTS calls. Its LastError keeps
 * the error code from the latest ConnectOwn, which Recover uses to build a Win32Exception. The
 * two-argument overload accepts any other IConsoleSessionApi.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Milenex.Assistance {
    internal interface IConsoleSessionApi {
        int CurrentSession { get; }
        string CurrentAccount { get; }
        uint ConsoleSession { get; }
        int State(int id);
        string Account(int id);
        bool ConnectOwn(int source, int target);
        int LastError { get; }
    }

    internal static class ConsoleSessionRecovery {
        internal static bool Recover(bool authorised) {
            return Recover(authorised, new WindowsConsoleSessionApi());
        }

        internal static bool Recover(bool authorised, IConsoleSessionApi api) {
            // An unauthorised call returns false before any Windows query is made.
            if (!authorised) {
                return false;
            }

            int current = api.CurrentSession;
            // Session ids of 0 or below are refused outright.
            if (current <= 0) {
                throw new InvalidOperationException("Il componente non si trova in una sessione utente.");
            }

            int currentState = api.State(current);
            // State 0 is the same state the final poll treats as done, so it returns false without
            // attempting a connect.
            if (currentState == 0) {
                return false;
            }
            // Only state 4 may go on; any state other than 0 or 4 throws.
            if (currentState != 4) {
                throw new InvalidOperationException("La sessione Windows non e disponibile per il desktop remoto.");
            }
            if (!string.Equals(api.Account(current), api.CurrentAccount, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("La sessione Windows non appartiene al componente corrente.");
            }

            uint consoleValue = api.ConsoleSession;
            // Values above int.MaxValue are rejected so the cast below cannot go negative; for
            // example, 0x80000000 would become int.MinValue.
            if (consoleValue == uint.MaxValue || (int)consoleValue == current || consoleValue > int.MaxValue) {
                throw new InvalidOperationException("La console Windows non e pronta.");
            }

            int console = (int)consoleValue;
            int consoleState = api.State(console);
            // A console with any account, or in a state other than 0 or 1, is left alone so that
            // no other user is disconnected.
            if (!string.IsNullOrEmpty(api.Account(console)) || (consoleState != 0 && consoleState != 1)) {
                throw new InvalidOperationException("La console Windows e occupata: nessun altro utente viene disconnesso.");
            }
            if (!api.ConnectOwn(current, console)) {
                // LastError is read right after ConnectOwn, which sets it on each call.
                throw new Win32Exception(api.LastError, "Windows non ha consentito di riprendere la sessione corrente sulla console.");
            }

            // The loop waits at most 10 × 200 ms, about two seconds, for the console id to equal
            // the current session and for its state to reach 0.
            for (int attempt = 0; attempt < 10; attempt++) {
                if ((int)api.ConsoleSession == current && api.State(current) == 0) {
                    return true;
                }
                System.Threading.Thread.Sleep(200);
            }
            throw new InvalidOperationException("Windows non ha ancora completato il ripristino della sessione sulla console.");
        }
    }

    internal sealed class WindowsConsoleSessionApi : IConsoleSessionApi {
        /// <summary>
        /// Written only by ConnectOwn: 0 on success, otherwise the Win32 error code.
        /// </summary>
        private int lastError;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSConnectSessionW(uint source, uint target, string password, bool wait);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(
            IntPtr server, int session, int info, out IntPtr buffer, out int bytes);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr buffer);

        public int CurrentSession {
            get { return System.Diagnostics.Process.GetCurrentProcess().SessionId; }
        }

        public string CurrentAccount {
            get { return WindowsIdentity.GetCurrent().Name; }
        }

        public uint ConsoleSession {
            get { return WTSGetActiveConsoleSessionId(); }
        }

        public int LastError {
            get { return lastError; }
        }

        /// <summary>
        /// A failed query throws. A null string becomes "", and the buffer is freed in finally,
        /// even when reading it throws.
        /// </summary>
        private string Info(int id, int kind) {
            IntPtr buffer;
            int bytes;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, id, kind, out buffer, out bytes)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                return Marshal.PtrToStringUni(buffer) ?? "";
            } finally {
                WTSFreeMemory(buffer);
            }
        }

        public string Account(int id) {
            const int WTSDomainName = 7;
            const int WTSUserName = 5;
            string user = Info(id, WTSUserName);
            // With no user name, the domain is not queried and "" means no account.
            if (user.Length == 0) {
                return "";
            }
            string domain = Info(id, WTSDomainName);
            return domain.Length == 0 ? user : domain + "\\" + user;
        }

        public int State(int id) {
            const int WTSConnectState = 8;
            IntPtr buffer;
            int bytes;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, id, WTSConnectState, out buffer, out bytes)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                // ReadInt32 needs four bytes, so a shorter buffer throws rather than being read
                // past its end.
                if (bytes < 4) {
                    throw new InvalidOperationException("Stato sessione Windows incompleto.");
                }
                return Marshal.ReadInt32(buffer);
            } finally {
                WTSFreeMemory(buffer);
            }
        }

        public bool ConnectOwn(int source, int target) {
            // The password is empty and wait is true.
            bool ok = WTSConnectSessionW((uint)source, (uint)target, string.Empty, true);
            lastError = ok ? 0 : Marshal.GetLastWin32Error();
            return ok;
        }
    }
}
