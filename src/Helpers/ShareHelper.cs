/*
 * Opens the Windows share sheet for a given window with a piece of text. It gets the
 * DataTransferManager for that window handle through a COM interop interface. It registers a
 * handler that supplies the text once the share UI asks for it, and then shows the UI.
 */
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;

namespace BellaLio.App.Helpers;

/// <summary>
/// Share text via WinRT DataTransferManager.
/// </summary>
public static class ShareHelper
{
    [ComImport]
    [Guid("4530D4F1-2086-4750-8C14-EA6F67EE025B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        nint GetForWindow(nint appWindow, ref Guid riid);
        void ShowShareUIForWindow(nint appWindow);
    }

    private static readonly Guid DataTransferManagerClsid =
        new("A5CAEE9B-8708-49d1-8CCC-8368BA50ADA5");

    public static void ShareText(string text, nint windowHandle)
    {
        var iid = new Guid(0xa5caee9b, 0x8708, 0x49d1, 0x8d, 0x36, 0x67, 0xd2, 0x5a, 0x8d, 0xa0, 0x0c);
        var interop = (IDataTransferManagerInterop)Activator.CreateInstance(Type.GetTypeFromCLSID(DataTransferManagerClsid)!)!;
        // Requests the DataTransferManager for this window, using the IDataTransferManager
        // interface id.
        var dtm = Marshal.GetObjectForIUnknown(interop.GetForWindow(windowHandle, ref iid)) as DataTransferManager;
        // If the returned object is not a DataTransferManager, nothing is shown.
        if (dtm == null)
            return;

        void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            // The handler unsubscribes itself, so it answers one request per call and repeated
            // calls don't stack handlers.
            sender.DataRequested -= OnDataRequested;
            args.Request.Data.SetText(text);
        }

        // Subscribes before showing the UI, so the handler is in place when the data request is
        // raised.
        dtm.DataRequested += OnDataRequested;
        interop.ShowShareUIForWindow(windowHandle);
    }
}
