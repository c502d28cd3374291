/*
 * Turns a Windows error code into its system message text. FormatMessage is asked to take the text
 * from the system message table and to allocate the buffer itself. The string is then copied out
 * and the buffer freed. A languageId of 0 lets Windows pick the language.
 */
using System;
using System.Runtime.InteropServices;


namespace SetupServerBootsrapGui.Helpers
{
    static class WinError
    {
        [DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal extern static int FormatMessage(
            int dwFlags,
            IntPtr lpSource,
            int dwMessageId,
            int dwLanguageId,
            out IntPtr lpBuffer,
            int nSize,
            IntPtr Arguments);


        internal static string FormatMessage(int languageId, int messageId)
        {
            const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
            const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

            IntPtr msgPtr;

            var dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM;
            FormatMessage(dwFlags, IntPtr.Zero, messageId, languageId, out msgPtr, 0, IntPtr.Zero);

            string message = Marshal.PtrToStringUni(msgPtr);
            // The buffer was allocated by FormatMessage with LocalAlloc, and FreeHGlobal releases
            // it through LocalFree.
            Marshal.FreeHGlobal(msgPtr);

            return message;
        }
    }
}
