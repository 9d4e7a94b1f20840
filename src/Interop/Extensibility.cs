/*
 * Declares the COM interfaces and enums through which a host application drives an add-in:
 * connection and shutdown events, a request for custom ribbon markup, and delivery of a task pane
 * factory. Each interface is an imported dual dispatch interface identified by its GUID, so member
 * order and DispId values must match the host's definition.
 */
using System;
using System.Runtime.InteropServices;

namespace DraroLio.Interop
{
    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Members keep this order because a dual interface is also called through its vtable. The
        /// custom argument is a SAFEARRAY of VARIANTs passed by reference.
        /// </summary>
        [DispId(1)]
        void OnConnection([In, MarshalAs(UnmanagedType.IDispatch)] object application,
                          [In] ext_ConnectMode connectMode,
                          [In, MarshalAs(UnmanagedType.IDispatch)] object addInInst,
                          [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(2)]
        void OnDisconnection([In] ext_DisconnectMode removeMode,
                             [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(3)]
        void OnAddInsUpdate([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(4)]
        void OnStartupComplete([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(5)]
        void OnBeginShutdown([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
    }

    [ComImport]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// Both the ribbon identifier and the returned UI markup cross the boundary as BSTRs.
        /// </summary>
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCustomUI([In, MarshalAs(UnmanagedType.BStr)] string ribbonID);
    }

    [ComImport]
    [Guid("000C033E-0000-0000-C000-000000000046")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface ICustomTaskPaneConsumer
    {
        [DispId(1)]
        void CTPFactoryAvailable([In, MarshalAs(UnmanagedType.IDispatch)] object factory);
    }

    /// <summary>
    /// The int values are the codes the host passes in, so renumbering them would misread
    /// connectMode.
    /// </summary>
    public enum ext_ConnectMode : int
    {
        AfterStartup = 0,
        Startup = 1,
        External = 2,
        CommandLine = 3,
        Solution = 4,
        UISetup = 5
    }

    /// <summary>
    /// The same rule holds for removeMode: each value must stay equal to the host's code.
    /// </summary>
    public enum ext_DisconnectMode : int
    {
        HostShutdown = 0,
        UserClosed = 1,
        UISetupComplete = 2,
        SolutionClosed = 3
    }
}
