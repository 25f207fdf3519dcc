/*
 * Finds the radio's DFU bootloader through libusb-1.0 and carries control transfers to it. Open
 * walks libusb's device list, matches vendor and product ids in each device descriptor, and keeps
 * the first device on which it can both open the device and claim interface 0. The libusb context
 * and handle then belong to the returned object until Dispose. When no device qualifies, Open ends
 * the context and throws DfuOpenException with NoLibrary, NotFound, WrongDriver or Busy.
 */
using System.Runtime.InteropServices;

namespace Calrivik.Cps.Radio.Dfu;

/// <summary>Why the bootloader could not be opened; MainWindow.Explain tells the user what to do.</summary>
public sealed class DfuOpenException(DfuOpenProblem problem)
    : IOException($"Загрузчик рации не открылся: {problem}")
{
    public DfuOpenProblem Problem { get; } = problem;
}

/// <summary>The radio's DFU bootloader (USB 0483:DF11) over libusb-1.0.</summary>
public sealed class LibUsbControl : IUsbControl
{
    private const string Lib = "libusb-1.0";
    private const ushort Vid = 0x0483, Pid = 0xDF11;

    /// <summary>
    /// Both come from Open and stay valid until Dispose; Control uses only the handle.
    /// </summary>
    private readonly IntPtr context, handle;

    // Windows finds libusb-1.0.dll by this name; Linux distributions ship only libusb-1.0.so.0.
    static LibUsbControl() => NativeLibrary.SetDllImportResolver(typeof(LibUsbControl).Assembly, (name, _, _) =>
        name == Lib && !OperatingSystem.IsWindows() && NativeLibrary.TryLoad("libusb-1.0.so.0", out var lib) ? lib : IntPtr.Zero);

    private LibUsbControl(IntPtr context, IntPtr handle) => (this.context, this.handle) = (context, handle);

    /// <summary>Opens the first bootloader on USB and claims its DFU interface.</summary>
    public static LibUsbControl Open()
    {
        IntPtr context;
        try
        {
            // A missing native library shows up as DllNotFoundException on this first call, so
            // both that and a failed init report NoLibrary.
            if (libusb_init(out context) != 0) throw new DfuOpenException(DfuOpenProblem.NoLibrary);
        }
        catch (DllNotFoundException) { throw new DfuOpenException(DfuOpenProblem.NoLibrary); }
        // Stays NotFound unless a matching device fails to open; with several failing bootloaders,
        // the last one's error decides.
        var problem = DfuOpenProblem.NotFound;
        // A negative count is a libusb error: the loop then runs zero times and the list is not
        // freed.
        long count = libusb_get_device_list(context, out var list);
        try
        {
            var descriptor = new byte[18];
            for (int i = 0; i < count; i++)
            {
                var device = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                // Bytes 8–9 and 10–11 of the 18-byte device descriptor are idVendor and idProduct,
                // read in host byte order.
                if (libusb_get_device_descriptor(device, descriptor) != 0
                    || BitConverter.ToUInt16(descriptor, 8) != Vid || BitConverter.ToUInt16(descriptor, 10) != Pid) continue;
                // On Windows a device under another driver than WinUSB cannot be opened: NOT_SUPPORTED.
                int error = libusb_open(device, out var handle);
                if (error == 0)
                {
                    if ((error = libusb_claim_interface(handle, 0)) == 0) return new LibUsbControl(context, handle);
                    libusb_close(handle);
                }
                // A -12 from either open or claim counts as WrongDriver; every other error is
                // taken to mean the device is busy.
                problem = error == LibUsbNotSupported ? DfuOpenProblem.WrongDriver : DfuOpenProblem.Busy;
            }
        }
        finally
        {
            // Unref 1 drops the list's references; an opened handle keeps its own reference to its
            // device.
            if (count > 0) libusb_free_device_list(list, 1);
        }
        // Reached only on failure, so the context is ended here, because no object will own it.
        libusb_exit(context);
        throw new DfuOpenException(problem);
    }

    /// <summary>
    /// Returns libusb's result: the bytes transferred, or a negative error code, which callers
    /// comparing it against the expected length treat as a failure.
    /// </summary>
    public int Control(byte requestType, byte request, ushort value, ushort index, Span<byte> data, int timeoutMs) =>
        libusb_control_transfer(handle, requestType, request, value, index, ref MemoryMarshal.GetReference(data),
            (ushort)data.Length, (uint)timeoutMs);

    public void Dispose()
    {
        // Release comes before close, and close before exit, since each step needs what the next
        // one ends.
        libusb_release_interface(handle, 0);
        libusb_close(handle);
        libusb_exit(context);
    }

    private const int LibUsbNotSupported = -12;

    [DllImport(Lib)] private static extern int libusb_init(out IntPtr context);
    [DllImport(Lib)] private static extern void libusb_exit(IntPtr context);
    [DllImport(Lib)] private static extern nint libusb_get_device_list(IntPtr context, out IntPtr list);
    [DllImport(Lib)] private static extern void libusb_free_device_list(IntPtr list, int unref);
    [DllImport(Lib)] private static extern int libusb_get_device_descriptor(IntPtr device, byte[] descriptor);
    [DllImport(Lib)] private static extern int libusb_open(IntPtr device, out IntPtr handle);
    [DllImport(Lib)] private static extern void libusb_close(IntPtr handle);
    [DllImport(Lib)] private static extern int libusb_claim_interface(IntPtr handle, int number);
    [DllImport(Lib)] private static extern int libusb_release_interface(IntPtr handle, int number);
    [DllImport(Lib)] private static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request,
        ushort value, ushort index, ref byte data, ushort length, uint timeout);
}
