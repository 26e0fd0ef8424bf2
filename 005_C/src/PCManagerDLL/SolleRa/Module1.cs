/*
 * Connects native callbacks to managed UI listeners, and supplies the pointer-level helpers that
 * native container code calls. Each notification method fetches a singleton wrapper's listener
 * list, or its single listener. It turns any native text argument into a managed string through
 * gow or gpl, casts native enums to the wrapper enums by numeric value, and then invokes the
 * matching handler on the listeners in list order. The iterator helpers treat each iterator as one
 * 64-bit address held in its first 8 bytes: construction stores the element pointer, increment
 * adds a fixed byte step, dereference reads the address back, and equality compares the stored
 * addresses. The node helpers initialise, release, free, copy and swap such addresses, and every
 * AllocatePlacement overload returns the location it is given.
 */
using smart_share;
using std;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security;
using System.Collections.Generic;
using SolleRa;
using miracast;

internal partial class Module1
{

	/// <summary>
	/// The method is declared extern with no managed body, so its implementation is bound outside
	/// this class. FreeNodePtrA through FreeNodePtrD call it with a block pointer and a fixed byte
	/// count. SuppressUnmanagedCodeSecurity skips the runtime's permission stack walk for this
	/// call.
	/// </summary>
	[MethodImpl( MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig ), SuppressUnmanagedCodeSecurity( )]
	internal extern static unsafe void delete(void * pointer, ulong size );

	/// <summary>
	/// Forwards to the one UI object held by the Miracast wrapper singleton. If GetUI() returns
	/// null, the call throws NullReferenceException.
	/// </summary>
	internal static unsafe void MiracastShowList ( SolleRa.MiracastUI * c ) {
		MiracastWrapper.GetInstance().GetUI().OnShowMiracastList();
}

	/// <summary>
	/// The U1 attribute marks is_switchmode as a one-byte boolean at the native boundary. Any
	/// nonzero byte arrives as true and is passed on unchanged.
	/// </summary>
	internal static unsafe void MiracastFirstPicture ( SolleRa.MiracastUI * c , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool is_switchmode ) {
		MiracastWrapper.GetInstance().GetUI().OnFirstPictureEvent(is_switchmode);
}

	internal static unsafe void ReleaseMiracastUI ( SolleRa.MiracastUI * c ) { }

	internal static unsafe void ReleaseIMiracastUI ( miracast.IMiracastUI * c ) { }

	/// <summary>
	/// Compares only the first 8 bytes of each iterator, which is the stored element address. Two
	/// iterators holding the same address are not-equal false, whatever container they were built
	/// from.
	/// </summary>
	[return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool WindowCaptureIteratorNotEqual ( std.WindowCaptureIterator * c , std.WindowCaptureIterator * _Right ) { return *(long*)c != *(long*)_Right; }

	/// <summary>
	/// Moves the stored address forward by 88 bytes in place and returns the same iterator, so
	/// calls can be chained. Starting at 0x1000, two increments leave 0x10B0 (0x1000 + 176). No end
	/// check is made, so the caller must test against an end iterator before dereferencing.
	/// </summary>
	internal static unsafe std.WindowCaptureIterator * WindowCaptureIteratorIncrement ( std.WindowCaptureIterator * c ) { *(long*)c = *(long*)c+ 88; return c; }

	/// <summary>
	/// Returns the stored address itself as the element pointer, so the result stays valid only
	/// while the storage it points into does.
	/// </summary>
	internal static unsafe miracast._WindowCaptureInfo * WindowCaptureIteratorDereference ( std.WindowCaptureIterator * c ) { return *(miracast._WindowCaptureInfo **)c; }

	/// <summary>
	/// Copies the first 8 bytes of the base object into s and returns s. The cursor therefore
	/// starts at whatever address the base holds in its leading field.
	/// </summary>
	internal static unsafe std.WindowCaptureCursor * GetWindowCaptureCursor ( std.IteratorBase * c , std.WindowCaptureCursor * s ) { *(long*)s = *(long*)c; return s; }

	/// <summary>
	/// All cleanup is handed to jrd with the same pointer.
	/// </summary>
	internal static unsafe void DestroyIteratorBase ( std.IteratorBase * c ) { jrd(c); }

	[return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TvDeviceIteratorNotEqual ( std.TvDeviceIterator * c , std.TvDeviceIterator * _Right ) { return *(long*)c != *(long*)_Right; }

	/// <summary>
	/// Uses the same in-place scheme as the window capture iterator, but with a 248-byte step. From
	/// 0x2000, one increment gives 0x20F8.
	/// </summary>
	internal static unsafe std.TvDeviceIterator * TvDeviceIteratorIncrement ( std.TvDeviceIterator * c ) { *(long*)c = *(long*)c + 248 ; return c ; }

	/// <summary>
	/// Reads the stored address back as the device record pointer, without copying the record.
	/// </summary>
	internal static unsafe miracast._TVDevieInfo * TvDeviceIteratorDereference ( std.TvDeviceIterator * c ) { return *(miracast._TVDevieInfo **)c ; }

	/// <summary>
	/// Seeds s from the first 8 bytes of the base, so iteration begins at the address the base
	/// holds first.
	/// </summary>
	internal static unsafe std.TvDeviceIterator * GetTvDeviceIterator ( std.TvIteratorBase * c , std.TvDeviceIterator * s ) { *(long*)s = *(long*)c ; return s ; }

	/// <summary>
	/// Release is handed to jri with the same pointer.
	/// </summary>
	internal static unsafe void DestroyRangeIterator ( std.RangeIterator * c ) { jri(c); }

	/// <summary>
	/// Stores _Parg as the cursor's address. _Pvector is not recorded, so the cursor carries no
	/// link back to its container.
	/// </summary>
	internal static unsafe std.WindowCaptureCursor * ConstructWindowCaptureCursor ( std.WindowCaptureCursor * c , miracast._WindowCaptureInfo * _Parg , std._Container_base0 * _Pvector ) { *(long*)c = (long)_Parg ; return c ; }

	[return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool WindowCaptureIteratorEqual ( std.WindowCaptureIterator * c , std.WindowCaptureIterator * _Right ) { return *(long*)c == *(long*)_Right; }

	/// <summary>
	/// A null _Parg gives an iterator holding 0. That iterator compares equal to any other iterator
	/// built from null.
	/// </summary>
	internal static unsafe std.WindowCaptureIterator * ConstructWindowCaptureIterator ( std.WindowCaptureIterator * c , miracast._WindowCaptureInfo * _Parg , std._Container_base0 * _Pvector ) { *(long*)c = (long)_Parg ; return c ; }

	[return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TvDeviceIteratorEqual ( std.TvDeviceIterator * c , std.TvDeviceIterator * _Right ) { return *(long*)c == *(long*)_Right; }

	/// <summary>
	/// Stores _Parg as the address, so later increments step 248 bytes at a time from this starting
	/// point.
	/// </summary>
	internal static unsafe std.TvDeviceIterator * ConstructTvDeviceIterator ( std.TvDeviceIterator * c , miracast._TVDevieInfo * _Parg , std._Container_base0 * _Pvector ) { *(long*)c = (long)_Parg ; return c ; }

	/// <summary>
	/// Retypes both bases as range iterators and passes c first and _Right second to jrr.
	/// </summary>
	internal static unsafe void CopyRangeIteratorBase ( std.RangeIteratorBase * c , std.RangeIteratorBase * _Right ) { jrr((std.RangeIterator *)c, (std.RangeIterator *)_Right); }

	internal static unsafe void VerifyWindowCaptureIterators ( std.WindowCaptureIterator * c , std.WindowCaptureIterator * _Right ) { }

	/// <summary>
	/// Returns the same address retyped, with no offset applied. The node base is therefore read
	/// from offset zero of the iterator.
	/// </summary>
	internal static unsafe std.NodeBase * GetIteratorNode ( std.IteratorBase * c ) { return (std.NodeBase *)c ; }

	internal static unsafe void VerifyTvDeviceIterators ( std.TvDeviceIterator * c , std.TvDeviceIterator * _Right ) { }

	internal static unsafe std.NodeBase * GetBufferNode ( std.Buffer24F * c ) { return (std.NodeBase *)c ; }

	/// <summary>
	/// This helper and the pass-through helpers after it return their argument unchanged, with no
	/// copy or conversion.
	/// </summary>
	internal static unsafe std.NodeHandle * ForwardNodeHandle ( std.NodeHandle * _Val ) { return _Val ; }

	internal static unsafe std.NodeValue * ForwardNodeValue ( std.NodeValue * _Val ) { return _Val ; }

	internal static unsafe std.RangeIterator * ForwardRangeIterator ( std.RangeIterator * _Arg ) { return _Arg ; }

	internal static unsafe std.NodeBase * GetNodeBase ( std.NodeBase * c ) { return c ; }

	internal static unsafe miracast._WindowCaptureInfo * UnfancyWindowCapture ( miracast._WindowCaptureInfo * _Ptr ) { return _Ptr ; }

	/// <summary>
	/// _Al is not read. Destroying the element at _Ptr is handed to jse, with 0 as its second
	/// argument.
	/// </summary>
	internal static unsafe void DestroyWindowCapture ( std.NodeBase * _Al , miracast._WindowCaptureInfo * _Ptr ) { jse(_Ptr, 0u); }

	/// <summary>
	/// Returns _Where unchanged and ignores _Size, so the caller must supply storage at least _Size
	/// bytes long. The other AllocatePlacement overloads differ only in the tag type and return the
	/// same way.
	/// </summary>
	internal static unsafe void * AllocatePlacement ( ulong _Size , void * _Where , ab.__clr_placement_new_t _Tag ) { return _Where; }

	/// <summary>
	/// Broadcasts to every registered NorsaFen UI wrapper in list order. The name conversion runs
	/// again on each pass, so with three listeners the native name is read three times.
	/// </summary>
	internal static unsafe void ShowPermissionAuthenticationToast(SolleRa.NorsaFenUI *c, std.DeviceNameText * device_name, smart_share.DialogType type)
	{
		List<SolleRa.NorsaFenUICLRWrapper> mis = NorsaFenBusinessCLRWrapper.GetInstance().GetNorsaFenUICLRWrapperPtr();
		int i = 0;
		for (; i < mis.Count; i++)
		{
			NorsaFenUICLRWrapper uw = mis[i];
			// The cast copies the native enum value as it is, so the wrapper enum's members must
			// keep the same numbers as the native ones.
			uw.OnShowPermissionAuthenticationToast(new string(gow((std.NativeWChars *)device_name)), (NorsaFenDialogTypeWrapper)type);
		}
	}

	/// <summary>
	/// Uses the same listener list and enum conversion as ShowPermissionAuthenticationToast, but
	/// carries no name argument.
	/// </summary>
	internal static unsafe void ClosePermissionAuthenticationToast(SolleRa.NorsaFenUI *c, smart_share.DialogType type)
	{
		List<SolleRa.NorsaFenUICLRWrapper> mis = NorsaFenBusinessCLRWrapper.GetInstance().GetNorsaFenUICLRWrapperPtr();
		int i = 0;
		for (; i < mis.Count; i++)
		{
			NorsaFenUICLRWrapper uw = mis[i];
			uw.OnClosePermissionAuthenticationToast((NorsaFenDialogTypeWrapper)type);
		}
	}

	internal static unsafe void * AllocatePlacement ( ulong _Size , void * _Where , o.__clr_placement_new_t _Tag ) { return _Where;  }

	/// <summary>
	/// The NetCollab callbacks count with a ulong and narrow it back to int for indexing. Count is
	/// never negative, so the range is unchanged: a Count of 2 visits indexes 0 and 1. Device ids
	/// are read through gpl after a cast to NarrowTextSource, while names elsewhere go through gow
	/// as NativeWChars.
	/// </summary>
	internal static unsafe void NotifyDeviceRemove ( SolleRa.NetCollabShareUI * c , std.DeviceIdText * dev_id ) {
		List<SolleRa.NetCollabUICLRWrapper> lists = SolleRa.NetCollabBusinessCLRWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			NetCollabUICLRWrapper ui = lists [ (int)i ];
			ui.OnDeviceRemove(new string(gpl((std.NarrowTextSource *)dev_id)));
		}
	}

	/// <summary>
	/// Converts both the device id and the error text with gpl on every pass. It casts status and
	/// error to their wrapper enums by numeric value.
	/// </summary>
	internal static unsafe void NotifyNetCollabStatus ( SolleRa.NetCollabShareUI * c , std.DeviceIdText * dev_id , smart_share.NetCollabStatus status , smart_share.NetCollabError error , std.DeviceIdText * error_string ) {
		List<SolleRa.NetCollabUICLRWrapper> lists = SolleRa.NetCollabBusinessCLRWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			NetCollabUICLRWrapper ui = lists [ (int)i ];
			ui.OnNetCollabStatus(new string(gpl((std.NarrowTextSource *)dev_id)), (NetCollabStatusWrapper)status, (NetCollabErrorWrapper)error, new string(gpl((std.NarrowTextSource *)error_string)));
		}
	}

	/// <summary>
	/// Notifies every NetCollab listener with a freshly converted device id.
	/// </summary>
	internal static unsafe void NotifyInitiateConnect ( SolleRa.NetCollabShareUI * c , std.DeviceIdText * dev_id ) {
		List<SolleRa.NetCollabUICLRWrapper> lists = SolleRa.NetCollabBusinessCLRWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			NetCollabUICLRWrapper ui = lists [ (int)i ];
			ui.OnInitiateConnect(new string(gpl((std.NarrowTextSource *)dev_id)));
		}
	}

	/// <summary>
	/// The one-byte set_time flag reaches OnTerminateConnect unchanged.
	/// </summary>
	internal static unsafe void NotifyTerminateConnect ( SolleRa.NetCollabShareUI * c , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool set_time ) {
		List<SolleRa.NetCollabUICLRWrapper> lists = SolleRa.NetCollabBusinessCLRWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			NetCollabUICLRWrapper ui = lists [ (int)i ];
			ui.OnTerminateConnect(set_time);
		}
	}

	/// <summary>
	/// The native toast value is cast by number to NetCollab_ToastWrapper for each listener.
	/// </summary>
	internal static unsafe void NotifyToast ( SolleRa.NetCollabShareUI * c , smart_share.NetCollab_Toast toast ) {
		List<SolleRa.NetCollabUICLRWrapper> lists = SolleRa.NetCollabBusinessCLRWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			NetCollabUICLRWrapper ui = lists [ (int)i ];
			ui.OnToast((NetCollab_ToastWrapper)toast);
		}
	}

	/// <summary>
	/// Passes the auto-connect flag to every listener as it arrived.
	/// </summary>
	internal static unsafe void NotifyAutoConnectCarChanged ( SolleRa.NetCollabShareUI * c , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool auto_connected ) {
		List<SolleRa.NetCollabUICLRWrapper> lists = SolleRa.NetCollabBusinessCLRWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			NetCollabUICLRWrapper ui = lists [ (int)i ];
			ui.OnAutoConnectCarChanged(auto_connected);
		}
	}

	/// <summary>
	/// count and device_id pass through unchanged. device_id is an unsigned 16-bit value, so it
	/// ranges from 0 to 65535. The device name is converted with gow for each listener.
	/// </summary>
	internal static unsafe void NFCShareStarted ( SolleRa.NFCShareUI * c , int count , System.UInt16 device_id , std.DeviceNameText * device_name , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool auto_start ) {
		List<SolleRa.NFCShareUICLRWrapper> mis = SolleRa.NFCShareBusinessCLRWrapper.GetInstance().GetNFCShareUICLRWrapperPtr();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			NFCShareUICLRWrapper uw = mis [ i ];
			uw.OnNFCShareStarted(count , device_id , new string(gow((std.NativeWChars *)device_name)) , auto_start);
		}
	}

	/// <summary>
	/// Both values pass through as raw 64-bit counts and no ratio is computed here, so a total of 0
	/// reaches listeners unchanged.
	/// </summary>
	internal static unsafe void NFCShareProgressUpdated ( SolleRa.NFCShareUI * c , ulong current_progress , ulong total_progress ) {
		List<SolleRa.NFCShareUICLRWrapper> mis = SolleRa.NFCShareBusinessCLRWrapper.GetInstance().GetNFCShareUICLRWrapperPtr();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			NFCShareUICLRWrapper uw = mis [ i ];
			uw.OnNFCShareProgressUpdated(current_progress , total_progress);
		}
	}

	/// <summary>
	/// Succeeded, failed and canceled share this shape: the same listener list, device_id passed as
	/// it is, and the name converted per listener.
	/// </summary>
	internal static unsafe void NFCShareSucceeded ( SolleRa.NFCShareUI * c , System.UInt16 device_id , std.DeviceNameText * device_name ) {
		List<SolleRa.NFCShareUICLRWrapper> mis = SolleRa.NFCShareBusinessCLRWrapper.GetInstance().GetNFCShareUICLRWrapperPtr();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			NFCShareUICLRWrapper uw = mis [ i ];
			uw.OnNFCShareSucceeded(device_id , new string(gow((std.NativeWChars *)device_name)));
		}
	}

	internal static unsafe void NFCShareFailed ( SolleRa.NFCShareUI * c , System.UInt16 device_id , std.DeviceNameText * device_name ) {
		List<SolleRa.NFCShareUICLRWrapper> mis = SolleRa.NFCShareBusinessCLRWrapper.GetInstance().GetNFCShareUICLRWrapperPtr();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			NFCShareUICLRWrapper uw = mis [ i ];
			uw.OnNFCShareFailed(device_id , new string(gow((std.NativeWChars *)device_name)));
		}
	}

	internal static unsafe void NFCShareCanceled ( SolleRa.NFCShareUI * c , System.UInt16 device_id , std.DeviceNameText * device_name ) {
		List<SolleRa.NFCShareUICLRWrapper> mis = SolleRa.NFCShareBusinessCLRWrapper.GetInstance().GetNFCShareUICLRWrapperPtr();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			NFCShareUICLRWrapper uw = mis [ i ];
			uw.OnNFCShareCanceled(device_id , new string(gow((std.NativeWChars *)device_name)));
		}
	}

	/// <summary>
	/// Like NFCShareStarted, but with no auto_start flag.
	/// </summary>
	internal static unsafe void NFCShareArrived ( SolleRa.NFCShareUI * c , int count , System.UInt16 device_id , std.DeviceNameText * device_name ) {
		List<SolleRa.NFCShareUICLRWrapper> mis = SolleRa.NFCShareBusinessCLRWrapper.GetInstance().GetNFCShareUICLRWrapperPtr();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			NFCShareUICLRWrapper uw = mis [ i ];
			uw.OnNFCShareArrived(count , device_id , new string(gow((std.NativeWChars *)device_name)));
		}
	}
	
	/// <summary>
	/// Calls HandleCloseToReceiveWindow on each listener and passes no arguments.
	/// </summary>
	internal static unsafe void NFCShareCloseToReceiveWindow ( SolleRa.NFCShareUI * c ) {
		List<SolleRa.NFCShareUICLRWrapper> mis = SolleRa.NFCShareBusinessCLRWrapper.GetInstance().GetNFCShareUICLRWrapperPtr();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			NFCShareUICLRWrapper uw = mis [ i ];
			uw.HandleCloseToReceiveWindow();
		}
	}

	/// <summary>
	/// Each holder is retyped as its block at the same address and released through the matching
	/// ReleaseNodeBlock, pairing A with A through D with D.
	/// </summary>
	internal static unsafe void ReleaseNodeHolderA ( std.NodeHolderA * c ) { ReleaseNodeBlockA((std.NodeBlockA *)c); }

	internal static unsafe void ReleaseNodeHolderB ( std.NodeHolderB * c ) { ReleaseNodeBlockB((std.NodeBlockB *)c); }

	internal static unsafe void ReleaseNodeHolderC ( std.NodeHolderC * c ) { ReleaseNodeBlockC((std.NodeBlockC *)c); }

	internal static unsafe void ReleaseNodeHolderD ( std.NodeHolderD * c ) { ReleaseNodeBlockD((std.NodeBlockD *)c); }

	/// <summary>
	/// Passes the same address twice, retyped as two link views, to jug. Blocks C, B and A follow
	/// this pattern with juh, jui and juj. The pairings follow link types, not letters: NodeLinkA
	/// goes with block D and FreeNodePtrA, while NodeLinkG goes with block A and FreeNodePtrD.
	/// </summary>
	internal static unsafe void ReleaseNodeBlockD ( std.NodeBlockD * c ) { jug((std.NodeLinkBase *)c, (std.NodeLinkA *)c); }
	
	internal static unsafe void ReleaseNodeBlockC ( std.NodeBlockC * c ) { juh((std.NodeLinkB *)c, (std.NodeLinkC *)c); }
	
	internal static unsafe void ReleaseNodeBlockB ( std.NodeBlockB * c ) { jui((std.NodeLinkD *)c, (std.NodeLinkE *)c); }
	
	internal static unsafe void ReleaseNodeBlockA ( std.NodeBlockA * c ) { juj((std.NodeLinkF *)c, (std.NodeLinkG *)c); }

	/// <summary>
	/// Writes the address returned by juo into the block's first 8 bytes. The other InitNodeBlock
	/// methods do the same with jup, juq and jur.
	/// </summary>
	internal static unsafe void InitNodeBlockD ( std.NodeBlockD * c ) { *(long*)c= (long)juo((std.NodeLinkA *)c); }
	
	internal static unsafe void InitNodeBlockC ( std.NodeBlockC * c ) { *(long*)c= (long)jup((std.NodeLinkC *)c); }
	
	internal static unsafe void InitNodeBlockB ( std.NodeBlockB * c ) { *(long*)c= (long)juq((std.NodeLinkE *)c); }
	
	internal static unsafe void InitNodeBlockA ( std.NodeBlockA * c ) { *(long*)c= (long)jur((std.NodeLinkG *)c); }

	/// <summary>
	/// Frees _Ptr through delete with a byte count of sizeof(long)*9, which is 8*9 = 72.
	/// FreeNodePtrB and FreeNodePtrC use the same 72, while FreeNodePtrD passes 8*12 = 96.
	/// </summary>
	internal static unsafe void FreeNodePtrA ( std.NodeLinkA * _Al , std.NodePtrA * _Ptr ) { delete(_Ptr, sizeof(long)*9); }
	
	internal static unsafe void FreeNodePtrB ( std.NodeLinkC * _Al , std.NodePtrB * _Ptr ) { delete(_Ptr, sizeof(long)*9); }
	
	internal static unsafe void FreeNodePtrC ( std.NodeLinkE * _Al , std.NodePtrC * _Ptr ) { delete(_Ptr, sizeof(long)*9); }
	
	internal static unsafe void FreeNodePtrD ( std.NodeLinkG * _Al , std.NodePtrD * _Ptr ) { delete(_Ptr, sizeof(long)*12); }

	internal static unsafe std.ZeroTagA * ForwardZeroTag ( std.ZeroTagA * _Arg ) { return _Arg ; }

	internal static unsafe std._Zero_then_variadic_args_t * ForwardVariadicTag ( std._Zero_then_variadic_args_t * _Arg ) { return _Arg ; }

	/// <summary>
	/// Copies the 8-byte pointer value from *_Src into *_Obj. The node itself is not duplicated, so
	/// both slots then refer to one node.
	/// </summary>
	internal static unsafe void CopyNodePtrA ( std.NodePtrA ** _Obj , std.NodePtrA ** _Src ) { *(long*)_Obj = *(long*)_Src; }

	internal static unsafe void CopyNodePtrB ( std.NodePtrB ** _Obj , std.NodePtrB ** _Src ) { *(long*)_Obj = *(long*)_Src; }

	internal static unsafe void CopyNodePtrC ( std.NodePtrC ** _Obj , std.NodePtrC ** _Src ) { *(long*)_Obj = *(long*)_Src; }

	internal static unsafe void CopyNodePtrD ( std.NodePtrD ** _Obj , std.NodePtrD ** _Src ) { *(long*)_Obj = *(long*)_Src; }

	/// <summary>
	/// These accessors return the link pointer unchanged.
	/// </summary>
	internal static unsafe std.NodeLinkA * GetNodeLinkA ( std.NodeLinkA * c ) { return c ; }

	internal static unsafe std.NodeLinkC * GetNodeLinkC ( std.NodeLinkC * c ) { return c ; }

	internal static unsafe std.NodeLinkE * GetNodeLinkE ( std.NodeLinkE * c ) { return c ; }

	internal static unsafe std.NodeLinkG * GetNodeLinkG ( std.NodeLinkG * c ) { return c ; }

	/// <summary>
	/// Reads the old pointer from *_Val, writes *_New_val in its place and returns the old one. For
	/// example, with *_Val holding 0xA0 and *_New_val holding 0xB0, the slot ends at 0xB0 and 0xA0
	/// is returned. The swap is two plain memory operations, not an atomic exchange.
	/// </summary>
	internal static unsafe std.NodePtrA * ExchangeNodePtrA ( std.NodePtrA ** _Val , std.NodePtrA ** _New_val ) { std.NodePtrA * v = (std.NodePtrA *)*(long*)_Val ; *(long*)_Val = *(long*)_New_val ; return v ; }

	internal static unsafe std.NodePtrB * ExchangeNodePtrB ( std.NodePtrB ** _Val , std.NodePtrB ** _New_val ) { std.NodePtrB * v = (std.NodePtrB *)*(long*)_Val ; *(long*)_Val = *(long*)_New_val ; return v ; }

	internal static unsafe std.NodePtrC * ExchangeNodePtrC ( std.NodePtrC ** _Val , std.NodePtrC ** _New_val ) { std.NodePtrC * v = (std.NodePtrC *)*(long*)_Val ; *(long*)_Val = *(long*)_New_val ; return v ; }

	internal static unsafe std.NodePtrD * ExchangeNodePtrD ( std.NodePtrD ** _Val , std.NodePtrD ** _New_val ) { std.NodePtrD * v = (std.NodePtrD *)*(long*)_Val ; *(long*)_Val = *(long*)_New_val ; return v ; }

	internal static unsafe void * AllocatePlacement ( ulong _Size , void * _Where , i.__clr_placement_new_t _Tag ) { return _Where;  }

	/// <summary>
	/// Pad callbacks use the same loop as the NetCollab ones, over the PadShareWrapper listener
	/// list, with device ids converted through gpl.
	/// </summary>
	internal static unsafe void PadStartShareMode ( SolleRa.PadShareUI * c , std.DeviceIdText * device_id )
	{
		List<SolleRa.PadShareWrapperUI> lists = SolleRa.PadShareWrapper.GetInstance().GetUI();
		ulong i = 0;
		for (; i < (ulong)(long)lists.Count; i++)
		{
			PadShareWrapperUI ui = lists[(int)i];
			ui.OnStartShareMode(new string(gpl((std.NarrowTextSource *)device_id)));
		}
	}

	internal static unsafe void PadShareModeOn ( SolleRa.PadShareUI * c , std.DeviceIdText * device_id ) {
		List<SolleRa.PadShareWrapperUI> lists = SolleRa.PadShareWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			PadShareWrapperUI ui = lists [ (int)i ];
			ui.OnShareModeOn(new string(gpl((std.NarrowTextSource *)device_id)));
		}
	}

	internal static unsafe void PadShareModeExit ( SolleRa.PadShareUI * c , std.DeviceIdText * device_id ) {
		List<SolleRa.PadShareWrapperUI> lists = SolleRa.PadShareWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			PadShareWrapperUI ui = lists [ (int)i ];
			ui.OnShareModeExit(new string(gpl((std.NarrowTextSource *)device_id)));
		}
	}

	/// <summary>
	/// The one-byte is_enable flag is passed to each listener with the converted id.
	/// </summary>
	internal static unsafe void PadShareModeStatus ( SolleRa.PadShareUI * c , std.DeviceIdText * device_id , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool is_enable ) {
		List<SolleRa.PadShareWrapperUI> lists = SolleRa.PadShareWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			PadShareWrapperUI ui = lists [ (int)i ];
			ui.OnShareModeStatus(new string(gpl((std.NarrowTextSource *)device_id)), is_enable);
		}
	}

	/// <summary>
	/// The exception kind is cast by number to PadCoopExceptionWrapper, and error_code reaches
	/// listeners as the raw int.
	/// </summary>
	internal static unsafe void PadExceptionToast ( SolleRa.PadShareUI * c , std.DeviceIdText * device_id , smart_share.PadCoopException exception , int error_code ) {
		List<SolleRa.PadShareWrapperUI> lists = SolleRa.PadShareWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			PadShareWrapperUI ui = lists [ (int)i ];
			ui.OnExceptionToast(new string(gpl((std.NarrowTextSource *)device_id)), (PadCoopExceptionWrapper)exception, error_code);
		}
	}

	/// <summary>
	/// The native MonitorPosition is cast by number to PadPositionWrapper, the same conversion that
	/// MouseTriggerPromptWindowShow uses.
	/// </summary>
	internal static unsafe void PadSharePositionChange ( SolleRa.PadShareUI * c , smart_share.MonitorPosition pos ) {
		List<SolleRa.PadShareWrapperUI> lists = SolleRa.PadShareWrapper.GetInstance().GetUI();
		ulong i = 0;
		for ( ; i < (ulong)(long)lists.Count ; i++ )
		{
			PadShareWrapperUI ui = lists [ (int)i ];
			ui.OnSharePositionChanage((PadPositionWrapper)pos);
		}
	}

	/// <summary>
	/// The drag-drop callbacks target the single UI from DragDropWrapper and do not loop.
	/// </summary>
	internal static unsafe void ShowDragDropProgressPage ( SolleRa.DragDropUI * c ) { DragDropWrapper.GetInstance().GetUI().OnShowDragDropProgressPage(); }

	internal static unsafe void CloseDragDropProgressPage ( SolleRa.DragDropUI * c ) { DragDropWrapper.GetInstance().GetUI().OnCloseDragDropProgressPage(); }

	/// <summary>
	/// The handler receives total_len before transferred_len, the same order as the native
	/// arguments.
	/// </summary>
	internal static unsafe void UpdateDragDropProgress ( SolleRa.DragDropUI * c , ulong total_len , ulong transferred_len ) { DragDropWrapper.GetInstance().GetUI().OnUpdateDragDropProgress(total_len, transferred_len); }

	internal static unsafe void DragDropResult ( SolleRa.DragDropUI * c , smart_share.DragDropError result ) { DragDropWrapper.GetInstance().GetUI().OnDragDropResult((DragDropErrorWrapper)result); }

	/// <summary>
	/// Converts the device id once and hands it to the single mouse-trigger UI together with the
	/// flag.
	/// </summary>
	internal static unsafe void MouseTriggerConfirmResult ( SolleRa.MouseTriggerPadShareUI * c , std.DeviceIdText * device_id , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool can_start ) {
		MouseTriggerPadShareWrapperUI mis = SolleRa.MouseTriggerPadShareWrapper.GetInstance().GetUI();
		string str = new string(gpl((std.NarrowTextSource *)device_id));
		mis.OnConfirmResult(str, can_start);
	}

	internal static unsafe void MouseTriggerWindowClose ( SolleRa.MouseTriggerPadShareUI * c ) { SolleRa.MouseTriggerPadShareWrapper.GetInstance().GetUI().OnTriggerWindowClose(); }

	internal static unsafe void MouseTriggerConnectResult ( SolleRa.MouseTriggerPadShareUI * c , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool success ) { SolleRa.MouseTriggerPadShareWrapper.GetInstance().GetUI().OnConnectResult(success); }

	/// <summary>
	/// direction is cast to PadPositionWrapper, and pos_x is passed as the raw 64-bit value.
	/// </summary>
	internal static unsafe void MouseTriggerPromptWindowShow ( SolleRa.MouseTriggerPadShareUI * c , smart_share.MonitorPosition direction , long pos_x ) { SolleRa.MouseTriggerPadShareWrapper.GetInstance().GetUI().OnPromptWindowShow((PadPositionWrapper)direction, pos_x); }

	[return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool DeviceInfoIteratorNotEqual ( std.DeviceInfoIterator * c , std.DeviceInfoIterator * _Right ) { return *(long*)c != *(long*)_Right; }

	/// <summary>
	/// Steps the stored address by 136 bytes in place. From 0x3000, one increment gives 0x3088.
	/// </summary>
	internal static unsafe std.DeviceInfoIterator * DeviceInfoIteratorIncrement ( std.DeviceInfoIterator * c ) { *(long*)c = *(long*)c+ 136 ; return c ; }

	/// <summary>
	/// Returns the stored address as the DeviceInfo pointer, without copying the record.
	/// </summary>
	internal static unsafe smart_share.DeviceInfo * DeviceInfoIteratorDereference ( std.DeviceInfoIterator * c ) { return *(smart_share.DeviceInfo **)c ; }

	/// <summary>
	/// Seeds s from the base's leading 8 bytes.
	/// </summary>
	internal static unsafe std.DeviceInfoIterator * GetDeviceInfoIterator ( std.DeviceInfoBase * c , std.DeviceInfoIterator * s ) { *(long*)s = *(long*)c ; return s ; }

	[return: System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool DeviceInfoIteratorEqual ( std.DeviceInfoIterator * c , std.DeviceInfoIterator * _Right ) { return *(long*)c == *(long*)_Right; }

	/// <summary>
	/// Stores _Parg as the address and ignores _Pvector, the same as the other Construct methods.
	/// </summary>
	internal static unsafe std.DeviceInfoIterator * ConstructDeviceInfoIterator ( std.DeviceInfoIterator * c , smart_share.DeviceInfo * _Parg , std._Container_base0 * _Pvector ) { *(long*)c = (long)_Parg ; return c ; }

	internal static unsafe void VerifyDeviceInfoIterators ( std.DeviceInfoIterator * c , std.DeviceInfoIterator * _Right ) { }

	internal static unsafe std.DeviceInfoValue * ForwardDeviceInfoValue ( std.DeviceInfoValue * _Val ) { return _Val ; }

	internal static unsafe void * AllocatePlacement ( ulong _Size , void * _Where , ao.__clr_placement_new_t _Tag ) { return _Where;  }

	internal static unsafe void * AllocatePlacement ( ulong _Size , void * _Where , r.__clr_placement_new_t _Tag ) { return _Where;  }

	/// <summary>
	/// msg_content is typed as name text but is read as wide characters through gow, then shown on
	/// the single relay UI.
	/// </summary>
	internal static unsafe void RelayShowClipBoardMsg ( SolleRa.RelayBoxUI * c , std.DeviceNameText * msg_content , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool is_pad ) {
	SolleRa.IRelayMessageWrapperUI mis = SolleRa.RelayMessageWrapper.GetInstance().GetRelayMessageUI();
	string str = new string(gow((std.NativeWChars *)msg_content));
	mis.OnShowClipBoardMsg(str, is_pad);
}

	/// <summary>
	/// Uses the same conversion as RelayShowClipBoardMsg but calls the smart clipboard handler.
	/// </summary>
	internal static unsafe void RelayShowSmartClipBoardMsg ( SolleRa.RelayBoxUI * c , std.DeviceNameText * msg_content , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool is_pad ) {
		SolleRa.IRelayMessageWrapperUI mis = SolleRa.RelayMessageWrapper.GetInstance().GetRelayMessageUI();
		string str = new string(gow((std.NativeWChars *)msg_content));
		mis.OnShowSmartClipBoardMsg(str, is_pad);
	}

	/// <summary>
	/// Asks the single relay UI to close all messages.
	/// </summary>
	internal static unsafe void RelayCloseAllMsg ( SolleRa.RelayBoxUI * c ) { SolleRa.RelayMessageWrapper.GetInstance().GetRelayMessageUI().OnCloseAllMsg(); }

	internal static unsafe void delete ( void * pointer , void * place , al.__clr_placement_new_t tag ) { }

	internal static unsafe void * AllocatePlacement ( ulong _Size , void * _Where , al.__clr_placement_new_t _Tag ) { return _Where;  }

	/// <summary>
	/// Broadcasts to every service-checker listener in list order. The one-byte status flag reaches
	/// each one unchanged.
	/// </summary>
	internal static unsafe void ServiceStateChange ( SolleRa.CommonSpace.ServiceCheckerUI * c , [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool service_status ) {
		List<SolleRa.CommonSpace.IServiceCheckerWrapperUI> mis = SolleRa.CommonSpace.ServiceCheckerCLrWrapper.GetInstance().GetUI();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			SolleRa.CommonSpace.IServiceCheckerWrapperUI uw = mis [ i ];
			uw.OnMiServiceStateChange(service_status);
		}
	}
	/// <summary>
	/// Carries no arguments, so each listener only receives the signal.
	/// </summary>
	internal static unsafe void ShowServiceError ( SolleRa.CommonSpace.ServiceCheckerUI * c ) {
		List<SolleRa.CommonSpace.IServiceCheckerWrapperUI> mis = SolleRa.CommonSpace.ServiceCheckerCLrWrapper.GetInstance().GetUI();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			SolleRa.CommonSpace.IServiceCheckerWrapperUI uw = mis [ i ];
			uw.OnShowMiServiceError();
		}
	}

	/// <summary>
	/// The native service type is cast by number to ServiceTypeWrapper for each listener.
	/// </summary>
	internal static unsafe void ShowServerError ( SolleRa.CommonSpace.ServiceCheckerUI * c , smart_share.ServiceType service_name ) {
		List<SolleRa.CommonSpace.IServiceCheckerWrapperUI> mis = SolleRa.CommonSpace.ServiceCheckerCLrWrapper.GetInstance().GetUI();
		int i = 0;
		for ( ; i < mis.Count ; i ++ )
		{
			SolleRa.CommonSpace.IServiceCheckerWrapperUI uw = mis [ i ];
			uw.OnShowSvrError((SolleRa.CommonSpace.ServiceTypeWrapper)service_name);
		}
	}
}
