/*
 * Lists, for two types, the COM interfaces they expose through ComWrappers. Each entry pairs an
 * interface IID with the vtable that maps ABI calls onto the managed implementation.
 */
using ABI.System;
using ABI.System.ComponentModel;
using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.ComWrappers;

namespace WinRT.GarreRa_OverlayRuntime_WindowsVtableClasses
{
    internal sealed class GarreRa_Desktop_NativeInformationOverlayRuntimeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Exposes only IDisposable, as a single IID and vtable pair.
        /// </summary>
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new ComInterfaceEntry { IID = global::ABI.System.IDisposableMethods.IID, Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr },
            ];
        }
    }

    internal sealed class GarreRa_Desktop_OverlayViewModelWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Exposes only INotifyPropertyChanged, so COM callers can subscribe to property change
        /// events.
        /// </summary>
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new ComInterfaceEntry { IID = global::ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID, Vtable = global::ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr },
            ];
        }
    }
}
