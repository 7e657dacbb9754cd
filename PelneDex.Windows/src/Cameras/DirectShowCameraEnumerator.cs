using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using PelneDex.Core.Platform;

namespace PelneDex.Windows.Cameras;

/// <summary>
/// Lists DirectShow video input devices in the system device enumerator's order, which is the
/// order OpenCV's DSHOW backend numbers them, so <see cref="CameraDevice.Index"/> opens the same
/// device there. The id is the device path, stable across runs and ports' re-enumeration; devices
/// without one (virtual cameras) fall back to their friendly name.
/// </summary>
public sealed class DirectShowCameraEnumerator : ICameraDeviceEnumerator
{
    private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");

    public IReadOnlyList<CameraDevice> Enumerate()
    {
        var devices = new List<CameraDevice>();
        var deviceEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum, throwOnError: true)!)!;
        IEnumMoniker? monikers = null;
        try
        {
            var category = VideoInputDeviceCategory;
            // S_FALSE with no enumerator means the category is empty.
            if (deviceEnum.CreateClassEnumerator(ref category, out monikers, 0) != 0 || monikers is null)
                return devices;

            var moniker = new IMoniker[1];
            // The index counts every moniker, as OpenCV's device lookup does, even one whose
            // properties cannot be read and that is left out of the list.
            for (var index = 0; monikers.Next(1, moniker, IntPtr.Zero) == 0; index++)
            {
                try
                {
                    if (ReadNames(moniker[0]) is (string path, string name))
                        devices.Add(new CameraDevice(path, name, index));
                }
                finally
                {
                    Marshal.ReleaseComObject(moniker[0]);
                }
            }
        }
        finally
        {
            if (monikers is not null) Marshal.ReleaseComObject(monikers);
            Marshal.ReleaseComObject(deviceEnum);
        }

        return devices;
    }

    /// <summary>Returns the device id and friendly name, or null when the device has no name.</summary>
    private static (string Id, string Name)? ReadNames(IMoniker moniker)
    {
        var bagId = typeof(IPropertyBag).GUID;
        object bagObject;
        try
        {
            moniker.BindToStorage(null!, null, ref bagId, out bagObject);
        }
        catch (COMException)
        {
            return null;
        }

        var bag = (IPropertyBag)bagObject;
        try
        {
            if (Read(bag, "FriendlyName") is not string name) return null;
            return (Read(bag, "DevicePath") ?? name, name);
        }
        finally
        {
            Marshal.ReleaseComObject(bag);
        }
    }

    private static string? Read(IPropertyBag bag, string property)
        => bag.Read(property, out var value, IntPtr.Zero) == 0 ? value as string : null;

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator(ref Guid category, out IEnumMoniker? enumerator, int flags);
    }

    /// <summary>Only Read is declared; Write follows it in the vtable and is never called.</summary>
    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object? value, IntPtr errorLog);
    }
}
