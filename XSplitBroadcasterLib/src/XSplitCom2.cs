/*
 * Declares the COM interfaces through which managed code reaches a native component, plus two
 * parameterless event handler shapes. None of these members has a managed body: the runtime builds
 * wrappers that marshal each call, passing strings as BSTRs and object references as raw IUnknown
 * pointers.
 */
namespace XSplitBroadcasterLib
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// IUnknown-only binding means calls go through the vtable in declared member order, so
  /// reordering members here would call the wrong native slot.
  /// </summary>
  [ComImport, Guid("18424E8C-7FD1-4CEB-A5C6-CBB093A3A9BE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IXSplitBroadcasterDuplication
  {
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    void Update([In, MarshalAs(UnmanagedType.BStr)] string DupId);

    /// <summary>
    /// The value arrives as a plain integer, and nothing here wraps or closes it.
    /// </summary>
    [DispId(0x60010001), ComAliasName("XSplitBroadcasterLib.UINT_PTR")]
    ulong SharedHandle { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: ComAliasName("XSplitBroadcasterLib.UINT_PTR")] get; }

    [DispId(0x60010002), ComAliasName("XSplitBroadcasterLib.UINT_PTR")]
    ulong SharedHandleNT { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: ComAliasName("XSplitBroadcasterLib.UINT_PTR")] get; }
  }

  [ComImport, Guid("4A05B64D-4158-48D9-B84B-8567A43DD50C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IXSplitBroadcasterScriptDllContext
  {
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    void Callback([In, MarshalAs(UnmanagedType.BStr)] string bstrFunc, [In] Array Params);
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
    void IsValid([Out, ComAliasName("XSplitBroadcasterLib.INT_PTR")] out long pEvBreak);
  }

  /// <summary>
  /// Dual interface: vtable order and the DispIds both matter, the latter for late-bound callers.
  /// </summary>
  [ComImport, Guid("6598E8C6-CE22-45D7-B592-41BB55A9C5E3"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
  public interface IXSplitBroadcasterVideoItem
  {
    /// <summary>
    /// C# callers write item["name"], while COM clients see a property named Property under DispId
    /// 1.
    /// </summary>
    [IndexerName("Property"), DispId(1)]
    string this[[In, MarshalAs(UnmanagedType.BStr)] string prop] { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    /// <summary>
    /// This pair shares DispId 2 and forms a second parameterized property, which C# can only
    /// expose as methods; callers cast the returned object to the interface they need.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(2)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object get_Interface([In, MarshalAs(UnmanagedType.BStr)] string Id);
    [SpecialName, MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)]
    void set_Interface([In, MarshalAs(UnmanagedType.BStr)] string Id, [In, MarshalAs(UnmanagedType.IUnknown)] object pVal);
  }

  /// <summary>
  /// Not exported to COM; these delegates only give managed subscribers a handler signature.
  /// </summary>
  [ComVisible(false)]
  public delegate void _IXSplitBroadcasterEvents_OnCloseEventHandler();

  [ComVisible(false)]
  public delegate void _IXSplitBroadcasterEvents_OnShowSourceSettingsEventHandler();
}
