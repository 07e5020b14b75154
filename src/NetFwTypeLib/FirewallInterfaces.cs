using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [CompilerGenerated]
    [Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
    [GeneratedCode("System.Runtime.InteropServices", "4.0.0.0")]
    [ComImport]
    [TypeIdentifier]
    public interface INetFwAuthorizedApplication
    {
        [DispId(1)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        [DispId(2)]
        string ProcessImageFileName
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(2)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }
    }

    [CompilerGenerated]
    [Guid("644EFD52-CCF9-486C-97A2-39F352570B30")]
    [GeneratedCode("System.Runtime.InteropServices", "4.0.0.0")]
    [ComImport]
    [TypeIdentifier]
    public interface INetFwAuthorizedApplications : IEnumerable
    {
        void _VtblGap1_1();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        void Add([MarshalAs(UnmanagedType.Interface)][In] INetFwAuthorizedApplication app);
    }

    [CompilerGenerated]
    [Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
    [GeneratedCode("System.Runtime.InteropServices", "4.0.0.0")]
    [ComImport]
    [TypeIdentifier]
    public interface INetFwMgr
    {
        [DispId(1)]
        INetFwPolicy LocalPolicy
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [CompilerGenerated]
    [Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
    [GeneratedCode("System.Runtime.InteropServices", "4.0.0.0")]
    [ComImport]
    [TypeIdentifier]
    public interface INetFwPolicy
    {
        [DispId(1)]
        INetFwProfile CurrentProfile
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [CompilerGenerated]
    [Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
    [GeneratedCode("System.Runtime.InteropServices", "4.0.0.0")]
    [ComImport]
    [TypeIdentifier]
    public interface INetFwProfile
    {
        void _VtblGap1_3();

        [DispId(3)]
        bool ExceptionsNotAllowed
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(3)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(3)]
            [param: In]
            set;
        }

        void _VtblGap2_8();

        [DispId(10)]
        INetFwAuthorizedApplications AuthorizedApplications
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
