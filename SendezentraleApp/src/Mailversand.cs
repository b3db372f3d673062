/*
 * Opens a prepared e-mail with one recipient and one attachment through Simple MAPI's own send
 * dialog, run on a dedicated STA thread so the caller can await it. A result of zero means the
 * dialog ran and one means the user cancelled. Any other code, or a missing or failing MAPI
 * library, falls back to a mailto link without the attachment plus an Explorer window that
 * highlights the file. The private structs mirror the Unicode MAPI descriptors handed to
 * MAPISendMailW.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Sendezentrale.App;

/// <summary>
/// E-Mail-Versand — per MAPI, mit MAPIs eigenem Dialog: Absender-Konto wählen,
/// Empfänger in «An» überprüfen, Text ansehen, dann «Senden» klicken.
/// Gibt es keinen MAPI-Client, öffnet die Sendezentrale eine mailto-Nachricht ohne Anhang
/// und den Explorer mit angewähltem Anhang.
/// </summary>
public static class Mailversand
{
    /// <summary>
    /// Simple MAPI success and user-abort codes, plus the flags 0x1 (allow a logon prompt) and 0x8
    /// (show the send dialog), combined as 0x9 in the call.
    /// </summary>
    private const int ErfolgOk = 0, AbbruchDurchNutzer = 1, MapiLogonUi = 0x1, MapiDialog = 0x8;

    public static async Task<Mailergebnis> OeffnenAsync(string an, string betreff, string text, string anhang)
    {
        int ergebnis;
        // -1 stands for an absent or crashing MAPI client, so it takes the same fallback path as
        // any other code that is neither success nor abort.
        try { ergebnis = await MapiAsync(an, betreff, text, anhang); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException or SEHException)
        { ergebnis = -1; }

        if (ergebnis == ErfolgOk) return Mailergebnis.Geoeffnet;
        if (ergebnis == AbbruchDurchNutzer) return Mailergebnis.Abgebrochen;

        // The address goes in as is, while subject and body are percent-encoded; mailto cannot
        // carry a file, which is why the attachment is shown separately.
        var mailto = $"mailto:{an}?subject={Uri.EscapeDataString(betreff)}&body={Uri.EscapeDataString(text)}";
        // Failures of either shell start are swallowed, and the result is OhneAnhang whether or
        // not they worked.
        try { Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true }); } catch (Exception) { }
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{anhang}\"") { UseShellExecute = true }); }
        catch (Exception) { }
        return Mailergebnis.OhneAnhang;
    }

    private static Task<int> MapiAsync(string an, string betreff, string text, string anhang)
    {
        // The worker thread completes this source, so the blocking MAPI call does not hold the
        // caller's thread; exceptions reach the awaiter through SetException.
        var fertig = new TaskCompletionSource<int>();
        var bahn = new Thread(() =>
        {
            try { fertig.SetResult(Mapi(an, betreff, text, anhang)); }
            catch (Exception ex) { fertig.SetException(ex); }
        })
        { IsBackground = true, Name = "Mailversand" };
        // MAPI clients expect a single-threaded apartment; as a background thread it does not keep
        // the process alive if the app exits while the dialog is open.
        bahn.SetApartmentState(ApartmentState.STA);
        bahn.Start();
        return fertig.Task;
    }

    private static int Mapi(string an, string betreff, string text, string anhang)
    {
        // Recipient class 1 is the To field, and the SMTP: prefix marks a plain address rather
        // than an address-book entry.
        var empfaenger = new MapiRecipDescW
        {
            ulRecipClass = 1,
            lpszName = an,
            lpszAddress = "SMTP:" + an,
        };
        // Position -1 keeps the attachment out of the message body text.
        var datei = new MapiFileDescW { nPosition = -1, lpszPathName = anhang, lpszFileName = Path.GetFileName(anhang) };

        var empfaengerPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDescW>());
        var dateiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
        try
        {
            // Copies the descriptors into the fresh unmanaged blocks, turning their strings into
            // native copies that DestroyStructure frees before FreeHGlobal releases the blocks.
            Marshal.StructureToPtr(empfaenger, empfaengerPtr, false);
            Marshal.StructureToPtr(datei, dateiPtr, false);
            var nachricht = new MapiMessageW
            {
                lpszSubject = betreff,
                lpszNoteText = text,
                nRecipCount = 1,
                lpRecips = empfaengerPtr,
                nFileCount = 1,
                lpFiles = dateiPtr,
            };
            // No session and no parent window are passed; the call blocks this thread while the
            // MAPI dialog is shown.
            return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, ref nachricht, MapiDialog | MapiLogonUi, 0);
        }
        finally
        {
            Marshal.DestroyStructure<MapiRecipDescW>(empfaengerPtr);
            Marshal.DestroyStructure<MapiFileDescW>(dateiPtr);
            Marshal.FreeHGlobal(empfaengerPtr);
            Marshal.FreeHGlobal(dateiPtr);
        }
    }

    /// <summary>
    /// Field order and types must match the native MAPI layout exactly, or the marshalled data is
    /// misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public int ulReserved;
        public int flFlags;
        public int nPosition;
        public string lpszPathName;
        public string lpszFileName;
        public nint lpFileType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessageW
    {
        public int ulReserved;
        public string? lpszSubject;
        public string? lpszNoteText;
        public string? lpszMessageType;
        public string? lpszDateReceived;
        public string? lpszConversationID;
        public int flFlags;
        public nint lpOriginator;
        public int nRecipCount;
        public nint lpRecips;
        public int nFileCount;
        public nint lpFiles;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiRecipDescW
    {
        public int ulReserved;
        public int ulRecipClass;
        public string? lpszName;
        public string? lpszAddress;
        public int ulEIDSize;
        public nint lpEntryID;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MAPISendMailW(nint sitzung, nint fenster, ref MapiMessageW nachricht, int schalter, int reserviert);
}
