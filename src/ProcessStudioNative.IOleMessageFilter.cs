/*
 * Declares a private COM import of the standard OLE message-filter interface, whose callbacks
 * handle incoming calls, retries of rejected calls and pending messages.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public static partial class ProcessStudioNative
{
    /// <summary>
    /// Method order sets the vtable slots, so reordering breaks calls.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig returns the raw integer codes instead of throwing exceptions.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int HandleInComingCall(int callType, IntPtr caller, int ticks, IntPtr info);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int RetryRejectedCall(IntPtr callee, int ticks, int rejectType);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int MessagePending(IntPtr callee, int ticks, int pendingType);
    }
}
