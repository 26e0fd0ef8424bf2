/*
 * Relays native UI events to managed listeners and provides the pointer-level helpers that native
 * lists and vectors call for nodes, iterators and allocators. Each event handler ignores its
 * native self pointer. It fetches the current listener list from a wrapper singleton, or for
 * Miracast a single UI object. Where needed it converts native text to a string and casts native
 * enums to wrapper enums by numeric value, then calls each listener in index order. The container
 * helpers treat an iterator as one element or node pointer held in its first field, and an
 * allocator as stateless storage that shares its owner's address. Allocation sizes come from fixed
 * per-element byte counts and take one of three paths chosen by total size.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Declared extern with no managed body, so the block and its byte size go to a routine outside
	/// this class; TextNodeDeallocate passes 48, the same per-node size that TextNodeAllocate
	/// multiplies by.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void* block, ulong size);

	/// <summary>
	/// The listener list is fetched fresh from the business wrapper singleton on every event, so
	/// listeners registered since the last event are included. The device name is converted inside
	/// the loop, so each listener gets its own new string and no conversion happens when the list
	/// is empty.
	/// </summary>
	internal static unsafe void LowPowerOnPowerSavingModeActivated(SolleRa.LowPowerNotificationUI* self, std.DeviceNameText* device_name)
	{
		int index;
		List<SolleRa.LowPowerNotificationUICLRWrapper> listeners = SolleRa.LowPowerNotificationBusinessCLRWrapper.GetInstance().GetLowPowerNotificationUICLRWrapperPtr();
		index = 0;
		// The count check before the do-while stops an empty list from being indexed at 0. Count
		// is read again after each call, so the loop ends at whatever size the list has at that
		// moment.
		if (0 < listeners.Count)
		{
			do
			{
				SolleRa.LowPowerNotificationUICLRWrapper listener = listeners[index];
				string text = new string(GetWideChars((std.NativeWChars*)device_name));
				listener.OnPowerSavingModeActivated(text);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Uses the same dispatch loop with no payload. No call is wrapped in a try, so an exception
	/// thrown by one listener propagates out and the listeners after it are not called.
	/// </summary>
	internal static unsafe void LowPowerOnLyraChannelDisconnected(SolleRa.LowPowerNotificationUI* self)
	{
		int index;
		List<SolleRa.LowPowerNotificationUICLRWrapper> listeners = SolleRa.LowPowerNotificationBusinessCLRWrapper.GetInstance().GetLowPowerNotificationUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnLyraChannelDisconnected();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Reports the login-expose event to each BrivaTro UI wrapper from the BrivaTro business
	/// singleton. The three handlers below use the same list and loop and differ only in the
	/// listener method they call.
	/// </summary>
	internal static unsafe void BrivaTroOnLoginExpose(SolleRa.BrivaTroUI* self)
	{
		int index;
		List<SolleRa.BrivaTroUICLRWrapper> listeners = SolleRa.BrivaTroBusinessCLRWrapper.GetInstance().GetBrivaTroUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnLoginExpose();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Carries no data; only the event itself reaches the listeners.
	/// </summary>
	internal static unsafe void BrivaTroOnShowDisconnectWarning(SolleRa.BrivaTroUI* self)
	{
		int index;
		List<SolleRa.BrivaTroUICLRWrapper> listeners = SolleRa.BrivaTroBusinessCLRWrapper.GetInstance().GetBrivaTroUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnShowDisconnectWarning();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Uses the same list source and loop as BrivaTroOnLoginExpose.
	/// </summary>
	internal static unsafe void BrivaTroOnLogout(SolleRa.BrivaTroUI* self)
	{
		int index;
		List<SolleRa.BrivaTroUICLRWrapper> listeners = SolleRa.BrivaTroBusinessCLRWrapper.GetInstance().GetBrivaTroUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnLogout();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Carries no failure detail; listeners only learn that the login failed.
	/// </summary>
	internal static unsafe void BrivaTroOnLoginFailed(SolleRa.BrivaTroUI* self)
	{
		int index;
		List<SolleRa.BrivaTroUICLRWrapper> listeners = SolleRa.BrivaTroBusinessCLRWrapper.GetInstance().GetBrivaTroUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnLoginFailed();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The device_id is forwarded unchanged as a 32-bit value.
	/// </summary>
	internal static unsafe void LanviRaOnDeviceRemoved(SolleRa.LanviRaUI* self, uint device_id)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnDeviceRemoved(device_id);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Here device_id arrives as a ushort, while OnDeviceRemoved takes a uint. Each value is
	/// forwarded exactly as given, and rssi keeps its sign, so a reading of -60 reaches listeners
	/// as -60.
	/// </summary>
	internal static unsafe void LanviRaOnDeviceRssiChanged(SolleRa.LanviRaUI* self, ushort device_id, int rssi)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnDeviceRssiChanged(device_id, rssi);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Sends a refresh signal with no payload to each LanviRa UI wrapper.
	/// </summary>
	internal static unsafe void LanviRaOnRefreshDeviceDiscoveryPage(SolleRa.LanviRaUI* self)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnRefreshDeviceDiscoveryPage();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The on flag is marshalled as a one-byte bool to match a single-byte native flag: 0 reads as
	/// false and any other value as true.
	/// </summary>
	internal static unsafe void LanviRaOnHWRadioStateChanged(SolleRa.LanviRaUI* self, [MarshalAs(UnmanagedType.U1)] bool on)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnHWRadioStateChanged(on);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Unlike LowPowerOnPowerSavingModeActivated, the file name is converted once, before the
	/// listeners are fetched. All listeners therefore share one string, and the conversion runs
	/// even when the list is empty.
	/// </summary>
	internal static unsafe void LanviRaOnShowFromMenuWindow(SolleRa.LanviRaUI* self, std.DeviceNameText* file_name, uint file_count, [MarshalAs(UnmanagedType.U1)] bool folder)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners;
		string text = new string(GetWideChars((std.NativeWChars*)file_name));
		listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnShowFromMenuWindow(text, file_count, folder);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The native enums are cast directly to the wrapper enums and keep their numeric value.
	/// TaskStateWrapper and TaskTypeWrapper must therefore number their members the same way as
	/// TaskState and TaskType. A native value with no matching wrapper member still passes through
	/// as that number.
	/// </summary>
	internal static unsafe void LanviRaOnTaskStateChanged(SolleRa.LanviRaUI* self, TaskState state, TaskType type, ushort task_id, uint device_id)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnTaskStateChanged((SolleRa.TaskStateWrapper)state, (SolleRa.TaskTypeWrapper)type, task_id, device_id);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The recv flag uses the same one-byte marshalling as LanviRaOnHWRadioStateChanged.
	/// </summary>
	internal static unsafe void LanviRaOnChangeTaskReceivingStatus(SolleRa.LanviRaUI* self, [MarshalAs(UnmanagedType.U1)] bool recv)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnChangeTaskReceivingStatus(recv);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The arguments are forwarded in the order device, task, receive flag, error. The error cast
	/// keeps its number in the same way as the task enum casts.
	/// </summary>
	internal static unsafe void LanviRaOnTaskFailed(SolleRa.LanviRaUI* self, uint device_id, ushort task_id, [MarshalAs(UnmanagedType.U1)] bool receive, LanviRaError error)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnTaskFailed(device_id, task_id, receive, (SolleRa.LanviRaErrorWrapper)error);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The progress values are forwarded unchanged as 64-bit counts and no ratio is computed here.
	/// For example, 512 out of 2048 reaches listeners as those two numbers, not as 25 percent.
	/// </summary>
	internal static unsafe void LanviRaOnUpdateProgress(SolleRa.LanviRaUI* self, uint device_id, ushort task_id, ulong current_progress, ulong total_progress, uint remained_seconds)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnUpdateProgress(device_id, task_id, current_progress, total_progress, remained_seconds);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The DialogType value is cast by number to DialogTypeWrapper, so the two enums must stay
	/// aligned.
	/// </summary>
	internal static unsafe void LanviRaOnShowPopDialog(SolleRa.LanviRaUI* self, lanvira.DialogType type, uint device_id)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnShowPopDialog((SolleRa.DialogTypeWrapper)type, device_id);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Uses the same dispatch loop with no payload.
	/// </summary>
	internal static unsafe void LanviRaOnHideAllTips(SolleRa.LanviRaUI* self)
	{
		int index;
		List<SolleRa.LanviRaUICLRWrapper> listeners = SolleRa.LanviRaBusinessCLRWrapper.GetInstance().GetLanviRaUICLRWrapperPtr();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnHideAllTips();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The body is empty, so calling this releases nothing and leaves the listener lists untouched.
	/// </summary>
	internal static unsafe void DestroyLanviRaUI(SolleRa.LanviRaUI* self)
	{
	}

	/// <summary>
	/// The body is empty, like DestroyLanviRaUI.
	/// </summary>
	internal static unsafe void DestroyLanviRaUIInterface(lanvira.ILanviRaUI* self)
	{
	}

	/// <summary>
	/// Inserts at the node stored in the list's first field. TextListEndIterator reports that same
	/// node as the end position, so the new text is placed at the end position.
	/// </summary>
	internal static unsafe void TextListPushBack(std.TextList* self, std.DeviceNameText* _Val)
	{
		InsertTextNode(self, *(std.TextListNode**)self, _Val);
	}

	/// <summary>
	/// All node cleanup for the list is done by TidyTextList.
	/// </summary>
	internal static unsafe void TextListDestroy(std.TextList* self)
	{
		TidyTextList(self);
	}

	/// <summary>
	/// The iterator's first field is the FileInfo pointer itself, so dereferencing just reads that
	/// pointer back.
	/// </summary>
	internal static unsafe lanvira.FileInfo* FileInfoIteratorDeref(std.FileInfoIterator* self)
	{
		return *(lanvira.FileInfo**)self;
	}

	/// <summary>
	/// The allocator has no state of its own, so the list's own address serves as its allocator.
	/// The const variant below does the same.
	/// </summary>
	internal static unsafe std.TextNodeAllocator* TextListGetAllocator(std.TextList* self)
	{
		return (std.TextNodeAllocator*)self;
	}

	internal static unsafe std.TextNodeAllocator* TextListGetAllocatorConst(std.TextList* self)
	{
		return (std.TextNodeAllocator*)self;
	}

	/// <summary>
	/// Writes the node from the list's first field into the caller-supplied result and returns
	/// result, so no new iterator storage is created.
	/// </summary>
	internal static unsafe std.TextListIterator* TextListEndIterator(std.TextList* self, std.TextListIterator* result)
	{
		*(std.TextListNode**)result = *(std.TextListNode**)self;
		return result;
	}

	/// <summary>
	/// Returns self without reading _Al, because there is no allocator state to copy.
	/// </summary>
	internal static unsafe std.TextNodeAllocator* TextNodeAllocatorCopy(std.TextNodeAllocator* self, std.TextNodeAllocator* _Al)
	{
		return self;
	}

	/// <summary>
	/// Assignment likewise leaves self unchanged and ignores other.
	/// </summary>
	[SpecialName]
	internal static unsafe std.TextNodeAllocator* TextNodeAllocatorAssign(std.TextNodeAllocator* self, std.TextNodeAllocator* other)
	{
		return self;
	}

	/// <summary>
	/// Stores only the node pointer and ignores _Plist, so the iterator keeps no link back to its
	/// list.
	/// </summary>
	internal static unsafe std.TextListIterator* TextListIteratorInit(std.TextListIterator* self, std.TextListNode* _Pnode, std.TextListData* _Plist)
	{
		*(std.TextListNode**)self = _Pnode;
		return self;
	}

	/// <summary>
	/// Buffer16D's address is reused as a text node allocator, the same stateless cast that
	/// TextListGetAllocator uses.
	/// </summary>
	internal static unsafe std.TextNodeAllocator* Buffer16DGetAllocator(std.Buffer16D* self)
	{
		return (std.TextNodeAllocator*)self;
	}

	internal static unsafe std.TextNodeAllocator* Buffer16DGetAllocatorConst(std.Buffer16D* self)
	{
		return (std.TextNodeAllocator*)self;
	}

	/// <summary>
	/// The cap of 384307168202282325 is the largest count whose size in 48-byte nodes fits in a
	/// ulong: 384307168202282325 × 48 = 18446744073709551600, so one more node would overflow the
	/// multiplication.
	/// </summary>
	internal static unsafe std.TextListNode* TextNodeAllocate(std.TextNodeAllocator* self, ulong _Count)
	{
		if (_Count > 384307168202282325ul)
		{
			ThrowBadArrayLength();
		}
		ulong bytes = _Count * 48ul;
		void* block;
		// Zero bytes yields null with no allocation call. Blocks of 4096 bytes or more go to
		// AllocateAligned and smaller ones to AllocateMemory. For example, 85 nodes take 4080
		// bytes and use AllocateMemory, while 86 nodes take 4128 bytes and use AllocateAligned.
		if (bytes == 0ul)
		{
			block = null;
		}
		else if (bytes >= 4096ul)
		{
			block = AllocateAligned(bytes);
		}
		else
		{
			block = AllocateMemory(bytes);
		}
		return (std.TextListNode*)block;
	}

	/// <summary>
	/// The iterator's first field holds the element pointer, so dereferencing returns it directly.
	/// </summary>
	internal static unsafe ble._BleDevieInfo* BleDeviceIteratorDeref(std.BleDeviceIterator* self)
	{
		return *(ble._BleDevieInfo**)self;
	}

	/// <summary>
	/// Returns its argument unchanged. The other Forward and Move helpers in this class work the
	/// same way.
	/// </summary>
	internal static unsafe std.TextNodeAllocator* ForwardTextNodeAllocator(std.TextNodeAllocator* _Arg)
	{
		return _Arg;
	}

	internal static unsafe lanvira.FileInfo* UnfancyFileInfo(lanvira.FileInfo* _Ptr)
	{
		return _Ptr;
	}

	/// <summary>
	/// Copies the node pointer value into *_Obj. The source still holds the same pointer
	/// afterwards.
	/// </summary>
	internal static unsafe void ConstructNodePointer(std.TextListNode** _Obj, std.TextListNode** source)
	{
		*_Obj = *source;
	}

	/// <summary>
	/// Frees exactly one node's worth, 48 bytes. The allocator argument is not read.
	/// </summary>
	internal static unsafe void TextNodeDeallocate(std.TextNodeAllocator* _Al, std.TextListNode* _Ptr)
	{
		delete((void*)_Ptr, 48ul);
	}

	/// <summary>
	/// Swaps the two pointers through a temporary so that neither value is lost. For example, left
	/// A and right B become left B and right A.
	/// </summary>
	internal static unsafe void SwapNodePointers(std.TextListNode** _Left, std.TextListNode** _Right)
	{
		std.TextListNode* held = *_Left;
		*_Left = *_Right;
		*_Right = held;
	}

	/// <summary>
	/// Returns the same cap that TextNodeAllocate enforces, so a size check against this value
	/// matches the allocator's own limit.
	/// </summary>
	internal static unsafe ulong TextListMaxSize(std.TextList* self)
	{
		return 384307168202282325ul;
	}

	internal static unsafe std.TextNodeAllocator* TextNodeAllocatorInit(std.TextNodeAllocator* self)
	{
		return self;
	}

	internal static unsafe ble._BleDevieInfo* BleDeviceConstIteratorDeref(std.BleDeviceConstIterator* self)
	{
		return *(ble._BleDevieInfo**)self;
	}

	/// <summary>
	/// Gives the same limit as TextListMaxSize. The allocator argument is not read.
	/// </summary>
	internal static unsafe ulong TextNodeAllocatorMaxSize(std.TextNodeAllocator* allocator)
	{
		return 384307168202282325ul;
	}

	internal static unsafe std.TextNodeAllocator* MoveTextNodeAllocator(std.TextNodeAllocator* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.TextListIterator* ForwardTextListIterator(std.TextListIterator* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.TextListNode** AddressOfNodePointer(std.TextListNode** _Val)
	{
		return _Val;
	}

	internal static unsafe std.TextListNode** ForwardNodePointer(std.TextListNode** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// A raw node pointer needs no teardown, so this does nothing.
	/// </summary>
	internal static unsafe void DestroyNodePointer(std.TextListNode** _Obj)
	{
	}

	internal static unsafe std.TextListNode** MoveNodePointer(std.TextListNode** _Arg)
	{
		return _Arg;
	}

	internal static unsafe void ConstructNodePointerCopy(std.TextListNode** _Obj, std.TextListNode** source)
	{
		*_Obj = *source;
	}

	/// <summary>
	/// Returns the old value after storing the new one. For example, if *_Val is node A and
	/// *_New_val is node B, the call returns A and leaves B in *_Val.
	/// </summary>
	internal static unsafe std.TextListNode* ExchangeNodePointer(std.TextListNode** _Val, std.TextListNode** _New_val)
	{
		std.TextListNode* old = *_Val;
		*_Val = *_New_val;
		return old;
	}

	internal static unsafe void ConstructNodePointerMove(std.TextListNode** _Obj, std.TextListNode** source)
	{
		*_Obj = *source;
	}

	/// <summary>
	/// Two iterators differ exactly when they hold different node pointers. Which list they belong
	/// to is not checked.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TextListIteratorNotEqual(std.TextListIterator* self, std.TextListIterator* _Right)
	{
		return *(std.TextListNode**)self != *(std.TextListNode**)_Right;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TextListIteratorEqual(std.TextListIterator* self, std.TextListIterator* _Right)
	{
		return *(std.TextListNode**)self == *(std.TextListNode**)_Right;
	}

	/// <summary>
	/// The stored text lies 16 bytes into each 48-byte node, so the byte pointer is moved by 16
	/// before the cast.
	/// </summary>
	internal static unsafe std.DeviceNameText* TextListIteratorDeref(std.TextListIterator* self)
	{
		return (std.DeviceNameText*)(*(byte**)self + 16);
	}

	/// <summary>
	/// Constructs the text in place at _Ptr by copying from source. The allocator argument is not
	/// used.
	/// </summary>
	internal static unsafe void TextNodeAllocatorConstruct(std.TextNodeAllocator* allocator, std.DeviceNameText* _Ptr, std.DeviceNameText* source)
	{
		ConstructDeviceNameText(_Ptr, source);
	}

	internal static unsafe std.TextListNode* ExchangeNodePointerRef(std.TextListNode** _Val, std.TextListNode** _New_val)
	{
		std.TextListNode* old = *_Val;
		*_Val = *_New_val;
		return old;
	}

	/// <summary>
	/// Works like ExchangeNodePointer but on a count. For example, *_Val 3 and *_New_val 0 make the
	/// call return 3 and leave 0 stored.
	/// </summary>
	internal static unsafe ulong ExchangeCount(ulong* _Val, ulong* _New_val)
	{
		ulong old = *_Val;
		*_Val = *_New_val;
		return old;
	}

	internal static unsafe std.TextListNode** ForwardNodePointerRef(std.TextListNode** _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.TextListNode** MoveNodePointerRef(std.TextListNode** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Reinterprets the void* as a node pointer before storing it. A null in *_New_val therefore
	/// clears the slot and returns the previous node.
	/// </summary>
	internal static unsafe std.TextListNode* ExchangeNodePointerFromVoid(std.TextListNode** _Val, void** _New_val)
	{
		std.TextListNode* old = *_Val;
		*_Val = (std.TextListNode*)*_New_val;
		return old;
	}

	/// <summary>
	/// This placement delete has an empty body. Memory passed to placement allocation is never
	/// released through it.
	/// </summary>
	internal static unsafe void delete(void* block, void* place, ClrPlacementA.__clr_placement_new_t tag)
	{
	}

	/// <summary>
	/// Returns _Where as given and ignores size. The caller must already own storage large enough
	/// for the object.
	/// </summary>
	internal static unsafe void* AllocatePlacement(ulong size, void* _Where, ClrPlacementA.__clr_placement_new_t tag)
	{
		return _Where;
	}

	/// <summary>
	/// Listeners come from HwRadioWrapper.GetUI(), a separate singleton from the LanviRa lists. The
	/// radio type is cast by number to HWRadioTypeWrapper.
	/// </summary>
	internal static unsafe void HwRadioOnStateChange(SolleRa.CommonSpace.HwRadioUI* self, smart_share.HWRadioType type, [MarshalAs(UnmanagedType.U1)] bool state)
	{
		int index;
		List<SolleRa.CommonSpace.IHwRadioWrapperUI> listeners = SolleRa.CommonSpace.HwRadioWrapper.GetInstance().GetUI();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnHWRadioStateChange((SolleRa.CommonSpace.HWRadioTypeWrapper)type, state);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Uses the same list and type cast as HwRadioOnStateChange.
	/// </summary>
	internal static unsafe void HwRadioOnRepairFailed(SolleRa.CommonSpace.HwRadioUI* self, smart_share.HWRadioType type)
	{
		int index;
		List<SolleRa.CommonSpace.IHwRadioWrapperUI> listeners = SolleRa.CommonSpace.HwRadioWrapper.GetInstance().GetUI();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnRepairHWRadioFailed((SolleRa.CommonSpace.HWRadioTypeWrapper)type);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The signed lengths are cast to ulong. A non-negative value keeps its number, while -1 would
	/// arrive as 18446744073709551615.
	/// </summary>
	internal static unsafe void ClipboardOnTransferProgress(SolleRa.ClipboardSyncUI* self, long total_len, long transferred_len, [MarshalAs(UnmanagedType.U1)] bool text_show)
	{
		int index;
		List<SolleRa.ClrClipboardSyncWrapperUI> listeners = SolleRa.ClrClipboardSyncWrapper.GetInstance().GetUI();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnTransferProgress((ulong)total_len, (ulong)transferred_len, text_show);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The device name is converted once before dispatch, and the dialog type and data source are
	/// cast by number to their wrapper enums.
	/// </summary>
	internal static unsafe void ClipboardOnPopUpDialog(SolleRa.ClipboardSyncUI* self, smart_share.clipboard_sync.PopUpDialogType type, std.DeviceNameText* device_name, smart_share.clipboard_sync.ClipboardSyncDataSource source, [MarshalAs(UnmanagedType.U1)] bool text_show)
	{
		int index;
		List<SolleRa.ClrClipboardSyncWrapperUI> listeners;
		string text = new string(GetWideChars((std.NativeWChars*)device_name));
		listeners = SolleRa.ClrClipboardSyncWrapper.GetInstance().GetUI();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnPopUpClipboardSyncDialog((SolleRa.PopUpDialogTypeWrapper)type, text, (SolleRa.ClipboardSyncDataSourceWrapper)source, text_show);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	internal static unsafe void ClipboardOnCloseDialog(SolleRa.ClipboardSyncUI* self, smart_share.clipboard_sync.PopUpDialogType type)
	{
		int index;
		List<SolleRa.ClrClipboardSyncWrapperUI> listeners = SolleRa.ClrClipboardSyncWrapper.GetInstance().GetUI();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnCloseClipboardSyncDialog((SolleRa.PopUpDialogTypeWrapper)type);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The device id is narrow text, so it is read through GetNarrowChars, unlike the wide device
	/// names that the other handlers convert.
	/// </summary>
	internal static unsafe void ClipboardOnSyncRequestResult(SolleRa.ClipboardSyncUI* self, int seq_id, std.DeviceIdText* device_id, smart_share.clipboard_sync.ClipboradSyncErrorType err_type)
	{
		int index;
		List<SolleRa.ClrClipboardSyncWrapperUI> listeners;
		string text = new string(GetNarrowChars((std.NarrowTextSource*)device_id));
		listeners = SolleRa.ClrClipboardSyncWrapper.GetInstance().GetUI();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnClipboardSyncRequestResult(seq_id, text, (SolleRa.ClipboradSyncErrorTypeWrapper)err_type);
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// Sends a show-window signal with no payload to each clipboard UI listener.
	/// </summary>
	internal static unsafe void ClipboardOnShowWindow(SolleRa.ClipboardSyncUI* self)
	{
		int index;
		List<SolleRa.ClrClipboardSyncWrapperUI> listeners = SolleRa.ClrClipboardSyncWrapper.GetInstance().GetUI();
		index = 0;
		if (0 < listeners.Count)
		{
			do
			{
				listeners[index].OnShowClipboardWindow();
				index = index + 1;
			} while (index < listeners.Count);
		}
	}

	/// <summary>
	/// The append is delegated entirely to AppendThumbnailEntry.
	/// </summary>
	internal static unsafe void ThumbnailEntryListPushBack(std.ThumbnailEntryList* self, std.ThumbnailEntry* _Val)
	{
		AppendThumbnailEntry(self, _Val);
	}

	internal static unsafe void ThumbnailEntryListDestroy(std.ThumbnailEntryList* self)
	{
		TidyThumbnailEntryList(self);
	}

	/// <summary>
	/// Compares the raw element pointers of the two iterators.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ThumbnailDataIteratorNotEqual(std.ThumbnailDataIterator* self, std.ThumbnailDataIterator* _Right)
	{
		return *(byte**)self != *(byte**)_Right;
	}

	/// <summary>
	/// Moves forward one element by adding 120 bytes to the stored pointer. Starting at offset 0,
	/// the next element is at 120 and the third at 240, so the stride must match the
	/// ThumbnailDataToUI element size.
	/// </summary>
	internal static unsafe std.ThumbnailDataIterator* ThumbnailDataIteratorIncrement(std.ThumbnailDataIterator* self)
	{
		*(byte**)self = *(byte**)self + 120;
		return self;
	}

	internal static unsafe smart_share.clipboard_sync.ThumbnailDataToUI* ThumbnailDataIteratorDeref(std.ThumbnailDataIterator* self)
	{
		return *(smart_share.clipboard_sync.ThumbnailDataToUI**)self;
	}

	/// <summary>
	/// The vector's first field is its first element, which is copied into result as the begin
	/// position.
	/// </summary>
	internal static unsafe std.ThumbnailDataIterator* ThumbnailDataVectorBegin(std.ThumbnailDataVector* self, std.ThumbnailDataIterator* result)
	{
		*(smart_share.clipboard_sync.ThumbnailDataToUI**)result = *(smart_share.clipboard_sync.ThumbnailDataToUI**)self;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ClipboardThumbnailIteratorNotEqual(std.ClipboardThumbnailIterator* self, std.ClipboardThumbnailIterator* _Right)
	{
		return *(byte**)self != *(byte**)_Right;
	}

	/// <summary>
	/// The 88-byte stride matches the per-element size used by ClipboardThumbnailAllocate and
	/// ClipboardThumbnailByteSize.
	/// </summary>
	internal static unsafe std.ClipboardThumbnailIterator* ClipboardThumbnailIteratorIncrement(std.ClipboardThumbnailIterator* self)
	{
		*(byte**)self = *(byte**)self + 88;
		return self;
	}

	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData* ClipboardThumbnailIteratorDeref(std.ClipboardThumbnailIterator* self)
	{
		return *(smart_share.clipboard_sync.ClipboardThumbnailData**)self;
	}

	internal static unsafe std.ClipboardThumbnailIterator* ClipboardThumbnailVectorBegin(std.ClipboardThumbnailVector* self, std.ClipboardThumbnailIterator* result)
	{
		*(smart_share.clipboard_sync.ClipboardThumbnailData**)result = *(smart_share.clipboard_sync.ClipboardThumbnailData**)self;
		return result;
	}

	/// <summary>
	/// All element and storage cleanup for the vector is done by TidyClipboardThumbnailVector.
	/// </summary>
	internal static unsafe void ClipboardThumbnailVectorDestroy(std.ClipboardThumbnailVector* self)
	{
		TidyClipboardThumbnailVector(self);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ThumbnailDataIteratorEqual(std.ThumbnailDataIterator* self, std.ThumbnailDataIterator* _Right)
	{
		return *(byte**)self == *(byte**)_Right;
	}

	/// <summary>
	/// Stores only the element pointer and ignores _Pvector.
	/// </summary>
	internal static unsafe std.ThumbnailDataIterator* ThumbnailDataIteratorInit(std.ThumbnailDataIterator* self, smart_share.clipboard_sync.ThumbnailDataToUI* _Parg, std._Container_base0* _Pvector)
	{
		*(smart_share.clipboard_sync.ThumbnailDataToUI**)self = _Parg;
		return self;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ClipboardThumbnailIteratorEqual(std.ClipboardThumbnailIterator* self, std.ClipboardThumbnailIterator* _Right)
	{
		return *(byte**)self == *(byte**)_Right;
	}

	internal static unsafe std.ClipboardThumbnailIterator* ClipboardThumbnailIteratorInit(std.ClipboardThumbnailIterator* self, smart_share.clipboard_sync.ClipboardThumbnailData* _Parg, std._Container_base0* _Pvector)
	{
		*(smart_share.clipboard_sync.ClipboardThumbnailData**)self = _Parg;
		return self;
	}

	/// <summary>
	/// The vector's address is reused as its allocator because the allocator is stateless.
	/// </summary>
	internal static unsafe std.ClipboardThumbnailAllocator* ClipboardThumbnailVectorGetAllocator(std.ClipboardThumbnailVector* self)
	{
		return (std.ClipboardThumbnailAllocator*)self;
	}

	/// <summary>
	/// Returns self without reading _Al, because there is no state to copy.
	/// </summary>
	internal static unsafe std.ClipboardThumbnailAllocator* ClipboardThumbnailAllocatorCopy(std.ClipboardThumbnailAllocator* self, std.ClipboardThumbnailAllocator* _Al)
	{
		return self;
	}

	[SpecialName]
	internal static unsafe std.ClipboardThumbnailAllocator* ClipboardThumbnailAllocatorAssign(std.ClipboardThumbnailAllocator* self, std.ClipboardThumbnailAllocator* other)
	{
		return self;
	}

	internal static unsafe std.ThumbnailEntryAllocator* ThumbnailEntryListGetAllocator(std.ThumbnailEntryList* self)
	{
		return (std.ThumbnailEntryAllocator*)self;
	}

	/// <summary>
	/// The compatibility check between iterators is empty, so any two iterators pass.
	/// </summary>
	internal static unsafe void ThumbnailDataIteratorCompat(std.ThumbnailDataIterator* self, std.ThumbnailDataIterator* _Right)
	{
	}

	internal static unsafe void ClipboardThumbnailIteratorCompat(std.ClipboardThumbnailIterator* self, std.ClipboardThumbnailIterator* _Right)
	{
	}

	internal static unsafe std.ClipboardThumbnailAllocator* Buffer24HGetAllocator(std.Buffer24H* self)
	{
		return (std.ClipboardThumbnailAllocator*)self;
	}

	internal static unsafe std.ClipboardThumbnailAllocator* ClipboardThumbnailVectorGetAllocatorConst(std.ClipboardThumbnailVector* self)
	{
		return (std.ClipboardThumbnailAllocator*)self;
	}

	internal static unsafe std.ThumbnailEntryAllocator* Buffer24NGetAllocator(std.Buffer24N* self)
	{
		return (std.ThumbnailEntryAllocator*)self;
	}

	internal static unsafe std.ClipboardThumbnailAllocator* Buffer24HGetAllocatorConst(std.Buffer24H* self)
	{
		return (std.ClipboardThumbnailAllocator*)self;
	}

	internal static unsafe std.ThumbnailEntry* ForwardThumbnailEntry(std.ThumbnailEntry* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.MoveSourceA* ForwardMoveSourceA(std.MoveSourceA* _Val)
	{
		return _Val;
	}

	internal static unsafe std.MoveSourceB* ForwardMoveSourceB(std.MoveSourceB* _Val)
	{
		return _Val;
	}

	/// <summary>
	/// The guard's first field points to the vector it protects. A null pointer means there is
	/// nothing to tidy, and the call returns without effect.
	/// </summary>
	internal static unsafe void ClipboardThumbnailVectorGuardRelease(std.ClipboardThumbnailVectorGuard* self)
	{
		std.ClipboardThumbnailVector* target = *(std.ClipboardThumbnailVector**)self;
		if (target != null)
		{
			TidyClipboardThumbnailVector(target);
		}
	}

	internal static unsafe std.ThumbnailEntryAllocator* ThumbnailEntryAllocatorSelf(std.ThumbnailEntryAllocator* self)
	{
		return self;
	}

	/// <summary>
	/// Checks the requested capacity against ClipboardThumbnailVectorMaxSize before calling
	/// ReallocateClipboardThumbnails, so too large a request reaches ThrowVectorTooLong first.
	/// </summary>
	internal static unsafe void ClipboardThumbnailVectorReserve(std.ClipboardThumbnailVector* self, ulong _Newcapacity)
	{
		if (_Newcapacity > ClipboardThumbnailVectorMaxSize(self))
		{
			ThrowVectorTooLong();
		}
		ReallocateClipboardThumbnails(self, _Newcapacity);
	}

	/// <summary>
	/// This cap times 88 bytes equals 18446744073709551600, which is the largest total that fits in
	/// a ulong.
	/// </summary>
	internal static unsafe ulong ClipboardThumbnailVectorMaxSize(std.ClipboardThumbnailVector* self)
	{
		return 209622091746699450ul;
	}

	internal static unsafe ulong ClipboardThumbnailAllocatorMaxSize(std.ClipboardThumbnailAllocator* allocator)
	{
		return 209622091746699450ul;
	}

	internal static unsafe int* ForwardInt(int* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.ThumbnailEntry* ForwardThumbnailEntryRef(std.ThumbnailEntry* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.ClipboardThumbnailAllocator* ForwardClipboardThumbnailAllocator(std.ClipboardThumbnailAllocator* _Arg)
	{
		return _Arg;
	}

	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData** ForwardClipboardThumbnailPointer(smart_share.clipboard_sync.ClipboardThumbnailData** _Arg)
	{
		return _Arg;
	}

	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData* DerefClipboardThumbnailPointer(smart_share.clipboard_sync.ClipboardThumbnailData** _It)
	{
		return *_It;
	}

	internal static unsafe std.ThumbnailEntry* UnfancyThumbnailEntry(std.ThumbnailEntry* _Ptr)
	{
		return _Ptr;
	}

	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData* UnfancyClipboardThumbnail(smart_share.clipboard_sync.ClipboardThumbnailData* _Ptr)
	{
		return _Ptr;
	}

	/// <summary>
	/// Runs DestructClipboardThumbnail on the single element at _Ptr, passing 0u. The allocator
	/// argument is not read.
	/// </summary>
	internal static unsafe void ClipboardThumbnailAllocatorDestroy(std.ClipboardThumbnailAllocator* allocator, smart_share.clipboard_sync.ClipboardThumbnailData* _Ptr)
	{
		DestructClipboardThumbnail(_Ptr, 0u);
	}

	/// <summary>
	/// Reads the count through the pointer and passes it on, so any cap or zero handling comes from
	/// ClipboardThumbnailAllocate.
	/// </summary>
	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData* ClipboardThumbnailAllocateCount(std.ClipboardThumbnailAllocator* _Al, ulong* _Count)
	{
		return ClipboardThumbnailAllocate(_Al, *_Count);
	}

	internal static unsafe void ThumbnailEntryListOrphanRange(std.ThumbnailEntryList* self, std.ThumbnailEntry* first, std.ThumbnailEntry* last)
	{
	}

	/// <summary>
	/// This cap times the 40-byte entry size equals 18446744073709551600, which fits in a ulong.
	/// </summary>
	internal static unsafe ulong ThumbnailEntryListMaxSize(std.ThumbnailEntryList* self)
	{
		return 461168601842738790ul;
	}

	/// <summary>
	/// Uses the same three-way choice as TextNodeAllocate with 88-byte elements. For example, 46
	/// elements take 4048 bytes and use AllocateMemory, while 47 elements take 4136 bytes and use
	/// AllocateAligned. A count of 0 returns null.
	/// </summary>
	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData* ClipboardThumbnailAllocate(std.ClipboardThumbnailAllocator* self, ulong _Count)
	{
		if (_Count > 209622091746699450ul)
		{
			ThrowBadArrayLength();
		}
		ulong bytes = _Count * 88ul;
		void* block;
		if (bytes == 0ul)
		{
			block = null;
		}
		else if (bytes >= 4096ul)
		{
			block = AllocateAligned(bytes);
		}
		else
		{
			block = AllocateMemory(bytes);
		}
		return (smart_share.clipboard_sync.ClipboardThumbnailData*)block;
	}

	internal static unsafe std.ThumbnailEntryAllocator* ThumbnailEntryListGetAllocatorConst(std.ThumbnailEntryList* self)
	{
		return (std.ThumbnailEntryAllocator*)self;
	}

	internal static unsafe ulong ThumbnailEntryAllocatorMaxSize(std.ThumbnailEntryAllocator* allocator)
	{
		return 461168601842738790ul;
	}

	internal static unsafe std.ThumbnailEntryAllocator* Buffer24NGetAllocatorConst(std.Buffer24N* self)
	{
		return (std.ThumbnailEntryAllocator*)self;
	}

	/// <summary>
	/// Reads the count through the pointer and defers to ThumbnailEntryAllocate.
	/// </summary>
	internal static unsafe std.ThumbnailEntry* ThumbnailEntryAllocateCount(std.ThumbnailEntryAllocator* _Al, ulong* _Count)
	{
		return ThumbnailEntryAllocate(_Al, *_Count);
	}

	internal static unsafe std.ThumbnailEntry* DerefThumbnailEntryPointer(std.ThumbnailEntry** _It)
	{
		return *_It;
	}

	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData** MoveClipboardThumbnailPointer(smart_share.clipboard_sync.ClipboardThumbnailData** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Applies the same cap check and multiplication as ClipboardThumbnailAllocate but allocates
	/// nothing. For example, a count of 3 returns 264.
	/// </summary>
	internal static ulong ClipboardThumbnailByteSize(ulong _Count)
	{
		if (_Count > 209622091746699450ul)
		{
			ThrowBadArrayLength();
		}
		return _Count * 88ul;
	}

	/// <summary>
	/// Uses 40-byte entries with the same size thresholds as the other allocators. For example, 102
	/// entries take 4080 bytes and use AllocateMemory, while 103 entries take 4120 bytes and use
	/// AllocateAligned.
	/// </summary>
	internal static unsafe std.ThumbnailEntry* ThumbnailEntryAllocate(std.ThumbnailEntryAllocator* self, ulong _Count)
	{
		if (_Count > 461168601842738790ul)
		{
			ThrowBadArrayLength();
		}
		ulong bytes = _Count * 40ul;
		void* block;
		if (bytes == 0ul)
		{
			block = null;
		}
		else if (bytes >= 4096ul)
		{
			block = AllocateAligned(bytes);
		}
		else
		{
			block = AllocateMemory(bytes);
		}
		return (std.ThumbnailEntry*)block;
	}

	internal static unsafe std.ThumbnailEntry* MoveThumbnailEntry(std.ThumbnailEntry* _Val)
	{
		return _Val;
	}

	internal static unsafe smart_share.clipboard_sync.ClipboardThumbnailData* ForwardClipboardThumbnail(smart_share.clipboard_sync.ClipboardThumbnailData* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void ClipboardThumbnailAllocatorConstruct(std.ClipboardThumbnailAllocator* allocator, smart_share.clipboard_sync.ClipboardThumbnailData* _Ptr, smart_share.clipboard_sync.ClipboardThumbnailData* source)
	{
		ConstructClipboardThumbnail(_Ptr, source);
	}

	/// <summary>
	/// Mirrors ThumbnailEntryAllocate's check and size without allocating. For example, a count of
	/// 5 returns 200.
	/// </summary>
	internal static ulong ThumbnailEntryByteSize(ulong _Count)
	{
		if (_Count > 461168601842738790ul)
		{
			ThrowBadArrayLength();
		}
		return _Count * 40ul;
	}

	/// <summary>
	/// This overload differs from the other AllocatePlacement only in its tag type and likewise
	/// returns _Where unchanged.
	/// </summary>
	internal static unsafe void* AllocatePlacement(ulong size, void* _Where, ClrPlacementB.__clr_placement_new_t tag)
	{
		return _Where;
	}

	/// <summary>
	/// Passes a managed function pointer to CleanupAtExit to _atexit_m. Each call to this method
	/// registers it again.
	/// </summary>
	internal static unsafe void RegisterStaticCleanup()
	{
		_atexit_m((delegate*<void>)(&CleanupAtExit));
	}

	/// <summary>
	/// Treats the base pointer as a full RangeIterator, so self must point at one for
	/// DestroyRangeIterator to act on the right object.
	/// </summary>
	internal static unsafe void RangeIteratorBaseDestroy(std.RangeIteratorBase* self)
	{
		DestroyRangeIterator((std.RangeIterator*)self);
	}

	/// <summary>
	/// Miracast events go to the single UI object returned by GetUI rather than a list, so exactly
	/// one listener is called per event.
	/// </summary>
	internal static unsafe void MiracastOnDeviceRemoved(SolleRa.MiracastUI* self, std.DeviceIdText* idhash)
	{
		SolleRa.IMiracastWrapperUI listener = SolleRa.MiracastWrapper.GetInstance().GetUI();
		string text = new string(GetNarrowChars((std.NarrowTextSource*)idhash));
		listener.OnDeviceRemoved(text);
	}

	internal static unsafe void MiracastOnDeviceCleared(SolleRa.MiracastUI* self)
	{
		SolleRa.MiracastWrapper.GetInstance().GetUI().OnDeviceCleared();
	}

	/// <summary>
	/// The is_maf_running flag is forwarded using the same one-byte bool marshalling as the other
	/// handlers.
	/// </summary>
	internal static unsafe void MiracastOnMafSvrError(SolleRa.MiracastUI* self, [MarshalAs(UnmanagedType.U1)] bool is_maf_running)
	{
		SolleRa.MiracastWrapper.GetInstance().GetUI().OnMafSvrError(is_maf_running);
	}

	internal static unsafe void MiracastOnWifiBtNotOpen(SolleRa.MiracastUI* self, [MarshalAs(UnmanagedType.U1)] bool is_open)
	{
		SolleRa.MiracastWrapper.GetInstance().GetUI().OnWifiBtNotOpen(is_open);
	}

	/// <summary>
	/// The monitor position is cast by number to MonitorPositionWrapper before it reaches the UI.
	/// </summary>
	internal static unsafe void MiracastOnMonitorPositionChanged(SolleRa.MiracastUI* self, miracast.MonitorPosition pos)
	{
		SolleRa.MiracastWrapper.GetInstance().GetUI().OnMonitorPositionChanage((SolleRa.MonitorPositionWrapper)pos);
	}
}
