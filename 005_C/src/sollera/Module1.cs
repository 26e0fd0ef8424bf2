/*
 * Connects native buffers and UI callback structs to managed handler lists. The sizing and
 * allocation helpers check an element count against the largest value that can be multiplied
 * without 64-bit overflow, multiply by a fixed element size, and pick AllocateAligned or
 * AllocateMemory depending on whether the byte total reaches 4096. The iterator helpers treat an
 * iterator as one pointer held in its first 8 bytes, which they compare, load, or step by a fixed
 * byte stride. The Notify methods read the current handler list from a wrapper singleton and pass
 * one native UI event to each handler in list order, turning native text into managed strings on
 * the way.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using audio_share;
using priroto_side_action;
using SolleRa;
using SolleRa.CommonSpace;
using multi_camera;
using smart_share;
using std;
using Concurrency;

internal partial class Module1
{
	/// <summary>
	/// Returns the byte size of _Count elements of 72 bytes. The limit 256204778801521550 is the
	/// largest count whose product with 72 still fits in a ulong, so a larger count throws instead
	/// of wrapping. For example, 3 gives 216.
	/// </summary>
	internal static ulong ByteSize72(ulong _Count)
	{
		if (_Count > 256204778801521550)
		{
			ThrowBadArrayNewLength();
		}
		return (_Count * 72);
	}
	/// <summary>
	/// Same pattern as ByteSize72 for 96-byte elements. 192153584101141162 × 96 =
	/// 18446744073709551552, the largest multiple of 96 that fits in a ulong, so the multiplication
	/// below cannot wrap.
	/// </summary>
	internal static ulong ByteSize96(ulong _Count)
	{
		if (_Count > 192153584101141162)
		{
			ThrowBadArrayNewLength();
		}
		return (_Count * 96);
	}
	/// <summary>
	/// Writes _This_arg into the first pointer-sized field of the tuple and returns the tuple.
	/// LoadFhFromVh reads the same field back. The tag only selects this overload.
	/// </summary>
	internal static unsafe DeviceNameTuple* InitPointerHolder(DeviceNameTuple* self, _Exact_args_t tag, DeviceNameText* _This_arg)
	{
		*(DeviceNameText**)self = _This_arg;
		return self;
	}
	internal static unsafe NodePtrA** PassThroughUfVal(NodePtrA** _Val)
	{
		return _Val;
	}
	internal static unsafe NodePtrA** PassThroughUfArg(NodePtrA** _Arg)
	{
		return _Arg;
	}
	internal static unsafe NodePtrB** PassThroughUcVal(NodePtrB** _Val)
	{
		return _Val;
	}
	internal static unsafe NodePtrB** PassThroughUcArg(NodePtrB** _Arg)
	{
		return _Arg;
	}
	internal static unsafe NodePtrC** PassThroughTzVal(NodePtrC** _Val)
	{
		return _Val;
	}
	internal static unsafe NodePtrC** PassThroughTzArg(NodePtrC** _Arg)
	{
		return _Arg;
	}
	internal static unsafe NodePtrD** PassThroughTwVal(NodePtrD** _Val)
	{
		return _Val;
	}
	internal static unsafe NodePtrD** PassThroughTwArg(NodePtrD** _Arg)
	{
		return _Arg;
	}
	internal static unsafe EmptyTuple* ReturnSelfHc(EmptyTuple* self, _Exact_args_t tag)
	{
		return self;
	}
	/// <summary>
	/// Stores the text pointer in the first field of self. This is the same layout
	/// InitPointerHolder writes into the tuple.
	/// </summary>
	internal static unsafe DeviceNamePointer* StoreFhIntoVy(DeviceNamePointer* self, DeviceNameText* _Arg)
	{
		*(DeviceNameText**)self = _Arg;
		return self;
	}
	/// <summary>
	/// Reads back the pointer that InitPointerHolder placed in the tuple's first field.
	/// </summary>
	internal static unsafe DeviceNameText* LoadFhFromVh(DeviceNameTuple* _Tuple)
	{
		return *(DeviceNameText**)_Tuple;
	}
	internal static unsafe DeviceNameTuple* PassThroughVh(DeviceNameTuple* _Arg)
	{
		return _Arg;
	}
	/// <summary>
	/// Returns self unchanged. Nothing is copied from other, so the object behind self stays as it
	/// was.
	/// </summary>
	internal static unsafe IApplicationSideActionBusiness* PassThroughAppSideAction(IApplicationSideActionBusiness* self, IApplicationSideActionBusiness* other)
	{
		return self;
	}
	internal static unsafe IApplicationSideActionBusiness* ReturnFirstAppSideAction(IApplicationSideActionBusiness* self, IApplicationSideActionBusiness* other)
	{
		return self;
	}
	internal static unsafe void ClearAppSideActionUI(ApplicationSideActionUI* self)
	{
	}
	internal static unsafe void ClearAppSideActionUIOperation(ApplicationSideActionUI* self, OperationInput* operation_input)
	{
	}
	/// <summary>
	/// Forwards straight to EmplaceTargetOutput and returns whatever that call returns for the new
	/// element.
	/// </summary>
	internal static unsafe TargetOutput* ForwardTargetOutput(TargetOutputVector* self, TargetOutput* target)
	{
		return EmplaceTargetOutput(self, target);
	}
	internal static unsafe void ReleaseWuContainer(TargetOutputVector* self)
	{
		TidyTargetOutputVector(self);
	}
	/// <summary>
	/// Two iterators are equal only when the pointers in their first 8 bytes are equal. No check is
	/// made that they belong to the same container.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsIteratorNotEqual(TargetInputIterator* self, TargetInputIterator* _Right)
	{
		return !(*(long*)self == *(long*)_Right);
	}
	/// <summary>
	/// Steps the iterator's pointer forward by 256 bytes, one element of this iterator's stride.
	/// Advancing past the end is not checked, so callers must compare against an end iterator with
	/// IsIteratorNotEqual before dereferencing.
	/// </summary>
	internal static unsafe TargetInputIterator* AdvanceIteratorBy256(TargetInputIterator* self)
	{
		*(long*)self = *(long*)self + 256;
		return self;
	}
	/// <summary>
	/// Dereferences the iterator by returning the element pointer stored in its first field.
	/// </summary>
	internal static unsafe TargetInput* GetIteratorTarget(TargetInputIterator* self)
	{
		return *(TargetInput**)self;
	}
	/// <summary>
	/// Copies the vector's first pointer-sized field into the iterator, giving an iterator at that
	/// position.
	/// </summary>
	internal static unsafe TargetInputIterator* CopyIteratorFromWt(TargetInputVector* self, TargetInputIterator* iterator)
	{
		*(long*)iterator = *(long*)self;
		return iterator;
	}
	/// <summary>
	/// Hands ownership of the buffer to the caller. The stored pointer is returned and the field is
	/// set to null, so a later FreeBuffer on the same holder passes null instead of the detached
	/// pointer.
	/// </summary>
	internal static unsafe sbyte* DetachBuffer(msclr.interop.details.CharBuffer* self)
	{
		sbyte* buffer = *(sbyte**)self;
		*(sbyte**)self = null;
		return buffer;
	}
	/// <summary>
	/// Returns the stored pointer without changing ownership, so the holder still passes it to
	/// FreeBuffer later.
	/// </summary>
	internal static unsafe sbyte* GetBufferPointer(msclr.interop.details.CharBuffer* self)
	{
		return *(sbyte**)self;
	}
	/// <summary>
	/// Passes whatever pointer the holder still stores to ReleaseException. After DetachBuffer,
	/// that pointer is null.
	/// </summary>
	internal static unsafe void FreeBuffer(msclr.interop.details.CharBuffer* self)
	{
		ReleaseException(*(sbyte**)self);
	}
	/// <summary>
	/// Overwrites the holder's pointer with a fresh AllocateCharArray result of _size. Any pointer
	/// already stored is not released first, so call this only on an empty holder.
	/// </summary>
	internal static unsafe msclr.interop.details.CharBuffer* AllocateBuffer(msclr.interop.details.CharBuffer* self, ulong _size)
	{
		*(sbyte**)self = AllocateCharArray(_size);
		return self;
	}
	internal static unsafe void ReleaseWyContainer(ByteVector* self)
	{
		TidyByteVector(self);
	}
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsIteratorEqual(TargetInputIterator* self, TargetInputIterator* _Right)
	{
		return *(long*)self == *(long*)_Right;
	}
	/// <summary>
	/// Builds an iterator by storing the element pointer alone. The container argument is not kept,
	/// so iterators carry no link back to their vector.
	/// </summary>
	internal static unsafe TargetInputIterator* ConstructIteratorFromTarget(TargetInputIterator* self, TargetInput* _Parg, _Container_base0* _Pvector)
	{
		*(TargetInput**)self = _Parg;
		return self;
	}
	/// <summary>
	/// Reinterprets the vector pointer as its allocator. The allocator shares the vector's starting
	/// address.
	/// </summary>
	internal static unsafe ByteAllocator* CastWyToWz(ByteVector* self)
	{
		return (ByteAllocator*)self;
	}
	internal static unsafe ByteAllocator* PassThroughWzAlloc(ByteAllocator* self, ByteAllocator* _Al)
	{
		return self;
	}
	/// <summary>
	/// Assignment for the allocator returns self with nothing copied.
	/// </summary>
	[SpecialName]
	internal static unsafe ByteAllocator* AssignWz(ByteAllocator* self, ByteAllocator* other)
	{
		return self;
	}
	internal static unsafe TargetOutputAllocator* CastWuToXb(TargetOutputVector* self)
	{
		return (TargetOutputAllocator*)self;
	}
	internal static unsafe void ResetIterator(TargetInputIterator* self, TargetInputIterator* _Right)
	{
	}
	internal static unsafe ByteAllocator* CastXcToWz(Buffer24C* self)
	{
		return (ByteAllocator*)self;
	}
	internal static unsafe ByteAllocator* CastWyToWzAlt(ByteVector* self)
	{
		return (ByteAllocator*)self;
	}
	internal static unsafe TargetOutputAllocator* CastXdToXb(Buffer24D* self)
	{
		return (TargetOutputAllocator*)self;
	}
	internal static unsafe ByteAllocator* CastXcToWzAlt(Buffer24C* self)
	{
		return (ByteAllocator*)self;
	}
	internal static unsafe TargetOutput* PassThroughTargetOutput(TargetOutput* _Arg)
	{
		return _Arg;
	}
	internal static unsafe ByteVectorData* PassThroughXe(ByteVectorData* _Val)
	{
		return _Val;
	}
	internal static unsafe void DestroyByteRange(std.@byte* _First, std.@byte* _Last, ByteAllocator* _Al)
	{
	}
	/// <summary>
	/// The guard's first 8 bytes hold a ByteVector pointer. Zero means there is nothing to release;
	/// any other value is tidied through TidyByteVector.
	/// </summary>
	internal static unsafe void FreeXfBuffer(ByteVectorGuard* self)
	{
		ulong storage = *(ulong*)self;
		if (storage != 0)
		{
			TidyByteVector((ByteVector*)storage);
		}
	}
	internal static unsafe TargetOutputAllocator* PassThroughXb(TargetOutputAllocator* self)
	{
		return self;
	}
	/// <summary>
	/// Throws through ThrowByteVectorTooLong when the requested capacity exceeds GetWyMaxSize.
	/// Otherwise it reallocates to exactly _Newcapacity.
	/// </summary>
	internal static unsafe void ReserveWyCapacity(ByteVector* self, ulong _Newcapacity)
	{
		if (_Newcapacity > GetWyMaxSize(self))
		{
			ThrowByteVectorTooLong();
		}
		ReallocateByteVector(self, _Newcapacity);
	}
	internal static unsafe ByteAllocator* ReturnWzAlloc(ByteAllocator* self)
	{
		return self;
	}
	/// <summary>
	/// The limit is a fixed constant equal to long.MaxValue, whatever vector is passed in.
	/// </summary>
	internal static unsafe ulong GetWyMaxSize(ByteVector* self)
	{
		return 9223372036854775807;
	}
	/// <summary>
	/// Reports the whole ulong range as the allocator limit. This is wider than the vector limit
	/// above, so the vector check is the one that applies.
	/// </summary>
	internal static unsafe ulong GetWzMaxSize(ByteAllocator* allocator)
	{
		return ulong.MaxValue;
	}
	internal static unsafe ByteAllocator* PassThroughWzArg(ByteAllocator* _Arg)
	{
		return _Arg;
	}
	internal static unsafe std.@byte** PassThroughByteArg(std.@byte** _Arg)
	{
		return _Arg;
	}
	/// <summary>
	/// Moves the bytes in [_First, _Last) to _Dest and returns the position just past the last byte
	/// written. For example, First 0x1000, Last 0x1010 and Dest 0x2000 return 0x2010. An empty
	/// range returns _Dest.
	/// </summary>
	internal static unsafe std.@byte* CopyByteRange(std.@byte* _First, std.@byte* _Last, std.@byte* _Dest, ByteAllocator* _Al)
	{
		MoveBytes(_First, _Last, _Dest);
		return (std.@byte*)((nint)_Last - (nint)_First + (nint)_Dest);
	}
	internal static unsafe std.@byte* LoadByteIterator(std.@byte** _It)
	{
		return *_It;
	}
	internal static unsafe std.@byte* LoadByteValue(std.@byte** _Val)
	{
		return *_Val;
	}
	internal static unsafe TargetOutput* PassThroughTargetOutputPtr(TargetOutput* _Ptr)
	{
		return _Ptr;
	}
	internal static unsafe void DestroyTargetOutput(TargetOutputAllocator* allocator, TargetOutput* _Ptr)
	{
		DisposeTargetOutput(_Ptr);
	}
	/// <summary>
	/// Reads the count through its pointer and delegates to AllocateRawBytes. A count of zero
	/// therefore gives a null pointer.
	/// </summary>
	internal static unsafe std.@byte* AllocateBytesForCount(ByteAllocator* _Al, ulong* _Count)
	{
		return AllocateRawBytes(_Al, *_Count);
	}
	/// <summary>
	/// Always disposes the element's contents. Only when bit 1 of flags is set is its 208-byte
	/// block also freed. Self is returned in both cases, so after a freeing call the returned
	/// pointer must not be used.
	/// </summary>
	internal static unsafe void* DeleteTargetOutput(TargetOutput* self, uint flags)
	{
		DisposeTargetOutput(self);
		if ((flags & 1) != 0)
		{
			delete((void*)self, 208ul);
		}
		return (void*)self;
	}
	internal static unsafe void ResetXj(TargetOutputGuard* self)
	{
	}
	internal static unsafe void ResetTargetOutputRange(TargetOutputVector* self, TargetOutput* first, TargetOutput* last)
	{
	}
	/// <summary>
	/// Equals the 208-byte overflow limit used by AllocateTargetOutputArray and ByteSize208, so a
	/// vector never grows past what the allocator can size.
	/// </summary>
	internal static unsafe ulong GetWuMaxSize(TargetOutputVector* self)
	{
		return 88686269585142075;
	}
	/// <summary>
	/// Each byte is one element, so _Count is the byte size. Zero yields null without calling an
	/// allocator. Sizes of 4096 and above go to AllocateAligned and smaller ones to AllocateMemory.
	/// For example, 100 uses AllocateMemory and 5000 uses AllocateAligned.
	/// </summary>
	internal static unsafe std.@byte* AllocateRawBytes(ByteAllocator* self, ulong _Count)
	{
		void* storage;
		if (_Count == 0)
		{
			storage = null;
		}
		else
		{
			if (_Count >= 4096)
			{
				storage = AllocateAligned(_Count);
			}
			else
			{
				storage = AllocateMemory(_Count);
			}
		}
		return (std.@byte*)storage;
	}
	internal static unsafe TargetOutputAllocator* CastWuToXbAlt(TargetOutputVector* self)
	{
		return (TargetOutputAllocator*)self;
	}
	internal static unsafe ulong GetXbMaxSize(TargetOutputAllocator* allocator)
	{
		return 88686269585142075;
	}
	internal static unsafe TargetOutputAllocator* CastXdToXbAlt(Buffer24D* self)
	{
		return (TargetOutputAllocator*)self;
	}
	/// <summary>
	/// Constructs a copy of source in place at _Ptr. _Ptr must point to raw storage, such as a slot
	/// from AllocateTargetOutputArray.
	/// </summary>
	internal static unsafe void ConstructTargetOutput(TargetOutputAllocator* allocator, TargetOutput* _Ptr, TargetOutput* source)
	{
		CopyConstructTargetOutput(_Ptr, source);
	}
	internal static unsafe TargetOutput* AllocateTargetOutputs(TargetOutputAllocator* _Al, ulong* _Count)
	{
		return AllocateTargetOutputArray(_Al, *_Count);
	}
	internal static unsafe TargetOutput* LoadTargetOutputIterator(TargetOutput** _It)
	{
		return *_It;
	}
	internal static unsafe std.@byte** PassThroughByteIter(std.@byte** _Arg)
	{
		return _Arg;
	}
	internal static unsafe std.@byte* PassThroughBytePtr(std.@byte* _Ptr)
	{
		return _Ptr;
	}
	/// <summary>
	/// The count check comes before the multiplication so that _Count × 208 cannot wrap. Past the
	/// check, the 4096-byte rule chooses the allocator. For example, 19 elements make 3952 bytes
	/// and use AllocateMemory, while 20 elements make 4160 bytes and use AllocateAligned. A count
	/// of zero returns null.
	/// </summary>
	internal static unsafe TargetOutput* AllocateTargetOutputArray(TargetOutputAllocator* self, ulong _Count)
	{
		if (_Count > 88686269585142075)
		{
			ThrowBadArrayNewLength();
		}
		ulong size = _Count * 208;
		void* storage;
		if (size == 0)
		{
			storage = null;
		}
		else
		{
			if (size >= 4096)
			{
				storage = AllocateAligned(size);
			}
			else
			{
				storage = AllocateMemory(size);
			}
		}
		return (TargetOutput*)storage;
	}
	internal static unsafe TargetOutput* PassThroughTargetOutputArg(TargetOutput* _Arg)
	{
		return _Arg;
	}
	internal static unsafe std.@byte* PassThroughBytePointer(std.@byte* _Arg)
	{
		return _Arg;
	}
	/// <summary>
	/// Copies one byte from source to _Ptr. The allocator is not involved.
	/// </summary>
	internal static unsafe void CopyByte(ByteAllocator* allocator, std.@byte* _Ptr, std.@byte* source)
	{
		*(byte*)_Ptr = *(byte*)source;
	}
	internal static ulong ByteSize208(ulong _Count)
	{
		if (_Count > 88686269585142075)
		{
			ThrowBadArrayNewLength();
		}
		return (_Count * 208);
	}
	internal static unsafe TargetOutput* PassThroughTargetOutputVal(TargetOutput* _Arg)
	{
		return _Arg;
	}
	/// <summary>
	/// Moves source into the uninitialized slot at _Ptr through RelocateTargetOutput. This is the
	/// relocation counterpart of ConstructTargetOutput's copy.
	/// </summary>
	internal static unsafe void MoveConstructTargetOutput(TargetOutputAllocator* allocator, TargetOutput* _Ptr, TargetOutput* source)
	{
		RelocateTargetOutput(_Ptr, source);
	}
	internal static unsafe ByteAllocator* PassThroughWzVal(ByteAllocator* _Arg)
	{
		return _Arg;
	}
	/// <summary>
	/// Stores the new pointer and returns the old one, so the caller takes ownership of whatever
	/// was there before.
	/// </summary>
	internal static unsafe std.@byte* ExchangeBytePointer(std.@byte** _Val, void** _New_val)
	{
		std.@byte* previous = *_Val;
		*_Val = (std.@byte*)*_New_val;
		return previous;
	}
	internal static unsafe std.@byte** PassThroughByteHandle(std.@byte** _Arg)
	{
		return _Arg;
	}
	/// <summary>
	/// Placement form: no memory is allocated, and _Where comes back unchanged as the place to
	/// construct into.
	/// </summary>
	internal static unsafe void* AllocatePlacement(ulong size, void* _Where, ay.__clr_placement_new_t tag)
	{
		return _Where;
	}
	/// <summary>
	/// Re-reads Count after each call, so the loop bound follows the list's current length. An
	/// empty list results in no calls.
	/// </summary>
	internal static unsafe void NotifyShowSettingWindow(AppSettingUI* self)
	{
		int index;
		List<IAppSettingWrapperUI> handlers = AppSettingWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].ShowSettingWindow();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	/// <summary>
	/// Does nothing when the singleton has no UI wrapper. Otherwise the native wide text is turned
	/// into a managed string and passed to that one wrapper.
	/// </summary>
	internal static unsafe void NotifyShowAudioMsg(AudioShareShareUI* self, DeviceNameText* name)
	{
		AudioShareUICLRWrapper wrapper = AudioShareBusinessCLRWrapper.GetInstance().GetAudioShareUICLRWrapperPtr();
		if (wrapper != null)
		{
			char* text = GetWideChars((NativeWChars*)name);
			wrapper.OnShowAudioMsg(new string(text));
		}
	}
	/// <summary>
	/// Like NotifyShowAudioMsg, this skips the call when the UI wrapper pointer is null.
	/// </summary>
	internal static unsafe void NotifyCloseAudioMsg(AudioShareShareUI* self)
	{
		AudioShareUICLRWrapper wrapper = AudioShareBusinessCLRWrapper.GetInstance().GetAudioShareUICLRWrapperPtr();
		if (wrapper != null)
		{
			wrapper.OnCloseAudioMsg();
		}
	}
	internal static unsafe void ResetAudioShareUI(AudioShareShareUI* self)
	{
	}
	internal static unsafe void ClearAudioShareUIInterface(IAudioShareUI* self)
	{
	}
	/// <summary>
	/// Camera handlers are walked with a ulong index cast back to int for the list indexer. The
	/// order and empty-list behaviour match the other Notify loops.
	/// </summary>
	internal static unsafe void NotifyFirstUsedCamera(CameraCooperationUI* self)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				handlers[(int)index].FirstUsedCallback();
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	internal static unsafe void NotifyCloseCameraToast(CameraCooperationUI* self)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				handlers[(int)index].CloseCameraToast();
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	/// <summary>
	/// The app name is converted inside the loop, so each handler receives its own freshly built
	/// string.
	/// </summary>
	internal static unsafe void NotifyShowCombinedPrompt(CameraCooperationUI* self, DeviceNameText* appname)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				ICameraCooperationWrapperUI handler = handlers[(int)index];
				string appName = new string(GetWideChars((NativeWChars*)appname));
				handler.OnShowCombinedPrompt(appName);
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	internal static unsafe void NotifyCloseCombinedPrompt(CameraCooperationUI* self)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				handlers[(int)index].OnCloseCombinedPrompt();
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	/// <summary>
	/// Builds a new managed device id for each handler before calling it, the same way
	/// NotifyShowCombinedPrompt does.
	/// </summary>
	internal static unsafe void NotifyRemoveDistributedCamera(CameraCooperationUI* self, DeviceNameText* device_id)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				ICameraCooperationWrapperUI handler = handlers[(int)index];
				string deviceId = new string(GetWideChars((NativeWChars*)device_id));
				handler.OnRemoveDistributedCamera(deviceId);
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	internal static unsafe void NotifyClearDistributedCamera(CameraCooperationUI* self)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				handlers[(int)index].OnClearDistributedCamera();
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	/// <summary>
	/// Passes the same open flag to every handler in list order.
	/// </summary>
	internal static unsafe void NotifyShowCameraBall(CameraCooperationUI* self, [MarshalAs(UnmanagedType.U1)] bool open)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				handlers[(int)index].OnShowCameraBall(open);
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	/// <summary>
	/// Both native strings are converted again for each handler. facing is read before device_id,
	/// but the two are passed in the order id, facing, flag.
	/// </summary>
	internal static unsafe void NotifyUpdateCameraBallState(CameraCooperationUI* self, DeviceNameText* device_id, DeviceNameText* facing, [MarshalAs(UnmanagedType.U1)] bool isCombined)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				ICameraCooperationWrapperUI handler = handlers[(int)index];
				string deviceId;
				string facingText = new string(GetWideChars((NativeWChars*)facing));
				deviceId = new string(GetWideChars((NativeWChars*)device_id));
				handler.OnUpdateCameraBallState(deviceId, facingText, isCombined);
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	/// <summary>
	/// Sends the converted camera id to each handler so that it can reset its selected item.
	/// </summary>
	internal static unsafe void NotifyReSetSelectItem(CameraCooperationUI* self, DeviceNameText* camera_id)
	{
		ulong index;
		List<ICameraCooperationWrapperUI> handlers = CameraCooperationWrapper.GetInstance().GetUI();
		index = 0;
		if (index < (ulong)handlers.Count)
		{
			do
			{
				ICameraCooperationWrapperUI handler = handlers[(int)index];
				string cameraId = new string(GetWideChars((NativeWChars*)camera_id));
				handler.OnReSetSelectItem(cameraId);
				index = index + 1;
			} while (index < (ulong)handlers.Count);
		}
	}
	/// <summary>
	/// Camera-info iterators are compared by the pointer in their first 8 bytes, the same way as
	/// the 256-byte iterators above.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsCameraInfoIteratorNotEqual(CameraInfoIterator* self, CameraInfoIterator* _Right)
	{
		return !(*(long*)self == *(long*)_Right);
	}
	/// <summary>
	/// Steps forward by 72 bytes, the stride of one camera-info element. This stride matches the
	/// element size used by ByteSize72.
	/// </summary>
	internal static unsafe CameraInfoIterator* AdvanceCameraInfoIterator(CameraInfoIterator* self)
	{
		*(long*)self = *(long*)self + 72;
		return self;
	}
	internal static unsafe CameraInfo* GetCameraInfoTarget(CameraInfoIterator* self)
	{
		return *(CameraInfo**)self;
	}
	/// <summary>
	/// Starts the iterator at the vector's first pointer field, its beginning position.
	/// </summary>
	internal static unsafe CameraInfoIterator* CopyCameraInfoIterator(CameraInfoVector* self, CameraInfoIterator* iterator)
	{
		*(long*)iterator = *(long*)self;
		return iterator;
	}
	/// <summary>
	/// Same copy as CopyCameraInfoIterator, but into the const-iterator type.
	/// </summary>
	internal static unsafe CameraInfoConstIterator* CopyCameraInfoContainerIterator(CameraInfoVector* self, CameraInfoConstIterator* iterator)
	{
		*(long*)iterator = *(long*)self;
		return iterator;
	}
	internal static unsafe void ReleaseCameraInfoContainer(CameraInfoVector* self)
	{
		TidyCameraInfoVector(self);
	}
	/// <summary>
	/// Keeps only the element pointer. The container argument is ignored, as in
	/// ConstructCameraInfoIterator.
	/// </summary>
	internal static unsafe CameraInfoConstIterator* ConstructCameraInfoContainerIterator(CameraInfoConstIterator* self, CameraInfo* target, _Container_base0* container)
	{
		*(CameraInfo**)self = target;
		return self;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsCameraInfoIteratorEqual(CameraInfoIterator* self, CameraInfoIterator* _Right)
	{
		return *(long*)self == *(long*)_Right;
	}
	internal static unsafe CameraInfoIterator* ConstructCameraInfoIterator(CameraInfoIterator* self, CameraInfo* _Parg, _Container_base0* _Pvector)
	{
		*(CameraInfo**)self = _Parg;
		return self;
	}
	internal static unsafe void ResetCameraInfoIterator(CameraInfoIterator* self, CameraInfoIterator* _Right)
	{
	}
	internal static unsafe CameraInfoAllocator* CastXrToXu(CameraInfoVector* self)
	{
		return (CameraInfoAllocator*)self;
	}
	internal static unsafe CameraInfoAllocator* CastXvToXu(Buffer24G* self)
	{
		return (CameraInfoAllocator*)self;
	}
	internal static unsafe CameraInfoVectorData* PassThroughXw(CameraInfoVectorData* _Val)
	{
		return _Val;
	}
	internal static unsafe CameraInfoVectorData* PassThroughXwAlt(CameraInfoVectorData* _Val)
	{
		return _Val;
	}
	internal static unsafe CameraInfoAllocator* PassThroughXu(CameraInfoAllocator* self)
	{
		return self;
	}
	internal static unsafe CameraInfo* PassThroughCameraInfo(CameraInfo* _Ptr)
	{
		return _Ptr;
	}
	/// <summary>
	/// Calls every common UI handler's OnPowerResume, re-checking Count after each call.
	/// </summary>
	internal static unsafe void NotifyPowerResume(CommonUI* self)
	{
		int index;
		List<ICommonWrapperUI> handlers = CommonWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnPowerResume();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	/// <summary>
	/// Same fan-out as NotifyPowerResume, for the suspend event.
	/// </summary>
	internal static unsafe void NotifyPowerSuspend(CommonUI* self)
	{
		int index;
		List<ICommonWrapperUI> handlers = CommonWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnPowerSuspend();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	/// <summary>
	/// Returns the integer held in the first 4 bytes of the error code.
	/// </summary>
	internal static unsafe int GetErrorCodeValue(error_code* self)
	{
		return *(int*)self;
	}
	internal static unsafe void ReleaseCancellationToken(cancellation_token* self)
	{
		ReleaseCancellationTokenState(self);
	}
	internal static unsafe void ReleaseYqTask(TaskStateHolder* self)
	{
		ReleaseTaskSharedState((TaskSharedState*)self);
	}
	internal static unsafe void ReleaseContextCallback(Concurrency.details._ContextCallback* self)
	{
		ReleaseContext(self);
	}
	/// <summary>
	/// Passes the source's first 8 bytes as a raw value to AssignContext, which updates self. Self
	/// is returned so assignments can be chained.
	/// </summary>
	[SpecialName]
	internal static unsafe Concurrency.details._ContextCallback* AssignContextCallback(Concurrency.details._ContextCallback* self, Concurrency.details._ContextCallback* _Src)
	{
		AssignContext(self, *(long*)_Src);
		return self;
	}
	/// <summary>
	/// Treats the continuation context as a context callback and releases it through
	/// ReleaseContext.
	/// </summary>
	internal static unsafe void ReleaseTaskContinuationContext(task_continuation_context* self)
	{
		ReleaseContext((Concurrency.details._ContextCallback*)self);
	}
	/// <summary>
	/// Assigns through the base handle type and returns self for chaining.
	/// </summary>
	[SpecialName]
	internal static unsafe Concurrency.TaskHandle* AssignZeTask(Concurrency.TaskHandle* self, Concurrency.TaskHandle* _Other)
	{
		AssignTaskHandle((Concurrency.TaskHandleBase*)self, (Concurrency.TaskHandleBase*)_Other);
		return self;
	}
	[SpecialName]
	internal static unsafe Concurrency.TaskEventHandle* AssignZdTask(Concurrency.TaskEventHandle* self, Concurrency.TaskEventHandle* other)
	{
		AssignTaskEventHandle((Concurrency.TaskEventHandleBase*)self, (Concurrency.TaskEventHandleBase*)other);
		return self;
	}
	/// <summary>
	/// The device id is narrow text converted once before the loop, so every handler receives the
	/// same string. The native state enum is cast directly to the wrapper enum, so the two must
	/// keep matching numeric values.
	/// </summary>
	internal static unsafe void NotifyDeviceScreenShareOpened(ScreenShareDesktopUI* self, ScreenShareStates state, DeviceIdText* device_id)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers;
		string deviceId = new string(GetDeviceIdChars((NarrowTextSource*)device_id));
		handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnDeviceScreenShareOpened((ScreenShareStatesWrapper)state, deviceId);
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void NotifyShowRemoteSwitchOffWindow(ScreenShareDesktopUI* self)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnShowRemoteSwitchOffWindow();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void NotifyPhoneAppUninstalled(ScreenShareDesktopUI* self)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnPhoneAppUninstalled();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void NotifyMaxScreenWarning(ScreenShareDesktopUI* self)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnMaxScreenWarning();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void NotifyUnSupportScreenShare(ScreenShareDesktopUI* self)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnUnSupportScreenShare();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void NotifyScreenShareConflict(ScreenShareDesktopUI* self)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnScreenShareConflict();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void NotifyShowPhoneSettingClosedTip(ScreenShareDesktopUI* self)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnShowPhoneSettingClosedTip();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void NotifyShowAPUsedWindow(ScreenShareDesktopUI* self)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnShowAPUsedWindow();
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	/// <summary>
	/// Casts the native tips type to the wrapper enum by numeric value for each handler.
	/// </summary>
	internal static unsafe void NotifyShowRunPinAppTips(ScreenShareDesktopUI* self, RunPinAppTipsType type)
	{
		int index;
		List<CLRDesktopManagerUIInterfaceUI> handlers = CLRDesktopManagerWrapper.GetInstance().GetUI();
		index = 0;
		if (index < handlers.Count)
		{
			do
			{
				handlers[index].OnShowRunPinAppTips((RunPinAppTipsTypeWrapper)type);
				index = index + 1;
			} while (index < handlers.Count);
		}
	}
	internal static unsafe void ReleaseYtTask(TaskCallbackHolder* self)
	{
		ReleaseTaskCallback((TaskCallbackBase*)self);
	}
	internal static unsafe void ReleaseAajTask(TaskSharedState* self)
	{
		ReleaseTaskSharedState(self);
	}
	internal static unsafe void ReleaseAakVector(PointerVector* self)
	{
		TidyPointerVector(self);
	}
	/// <summary>
	/// Reinterprets the pointer vector as its allocator, which begins at the same address.
	/// </summary>
	internal static unsafe NativeAbi* CastAakToAbi(PointerVector* self)
	{
		return (NativeAbi*)self;
	}
	internal static unsafe NativeAbi* CastAakToAbiAlt(PointerVector* self)
	{
		return (NativeAbi*)self;
	}
	internal static unsafe NativeAbi* PassThroughAbiAlloc(NativeAbi* self, NativeAbi* _Al)
	{
		return self;
	}
	[SpecialName]
	internal static unsafe NativeAbi* AssignAbi(NativeAbi* self, NativeAbi* other)
	{
		return self;
	}
	internal static unsafe NativeAbi* CastAbwToAbi(Buffer24S* self)
	{
		return (NativeAbi*)self;
	}
	internal static unsafe NativeAbi* CastAbwToAbiAlt(Buffer24S* self)
	{
		return (NativeAbi*)self;
	}
	internal static unsafe ChoreHolder* PassThroughYk(ChoreHolder* _Arg)
	{
		return _Arg;
	}
	internal static unsafe ContextHolder* PassThroughYs(ContextHolder* _Arg)
	{
		return _Arg;
	}
	internal static unsafe TaskStateHolder* PassThroughYq(TaskStateHolder* _Arg)
	{
		return _Arg;
	}
	internal static unsafe NativeAbi* PassThroughAbi(NativeAbi* _Arg)
	{
		return _Arg;
	}
	/// <summary>
	/// Swaps in the new pointer and returns the previous one, which the caller then owns.
	/// </summary>
	internal static unsafe void** ExchangeVoidPointer(void*** _Val, void** _New_val)
	{
		void** previous = *_Val;
		*_Val = (void**)*_New_val;
		return previous;
	}
	internal static unsafe TaskCallbackHolder* PassThroughYt(TaskCallbackHolder* _Arg)
	{
		return _Arg;
	}
	internal static unsafe void DestroyVoidRange(void** _First, void** _Last, NativeAbi* _Al)
	{
	}
	/// <summary>
	/// The guard's first 8 bytes hold a PointerVector pointer. Zero means nothing to tidy; any
	/// other value goes to TidyPointerVector.
	/// </summary>
	internal static unsafe void FreeAcfBuffer(PointerVectorGuard* self)
	{
		ulong storage = *(ulong*)self;
		if (storage != 0)
		{
			TidyPointerVector((PointerVector*)storage);
		}
	}
	/// <summary>
	/// Throws through ThrowPointerVectorTooLong when the request exceeds GetAakMaxSize. Otherwise
	/// it reallocates to exactly that capacity.
	/// </summary>
	internal static unsafe void ReserveAakCapacity(PointerVector* self, ulong _Newcapacity)
	{
		if (_Newcapacity > GetAakMaxSize(self))
		{
			ThrowPointerVectorTooLong();
		}
		ReallocatePointerVector(self, _Newcapacity);
	}
	internal static unsafe NativeAbi* ReturnAbi(NativeAbi* self)
	{
		return self;
	}
	/// <summary>
	/// 2305843009213693951 is the largest element count whose byte size at 8 bytes per pointer fits
	/// in a ulong.
	/// </summary>
	internal static unsafe ulong GetAakMaxSize(PointerVector* self)
	{
		return 2305843009213693951;
	}
	internal static unsafe ulong GetAbiMaxSize(NativeAbi* allocator)
	{
		return 2305843009213693951;
	}
	internal static unsafe void*** PassThroughVoidPtrPtr(void*** _Arg)
	{
		return _Arg;
	}
	internal static unsafe void** LoadVoidIterator(void*** _It)
	{
		return *_It;
	}
	internal static unsafe NativeAbi* PassThroughAbiArg(NativeAbi* _Arg)
	{
		return _Arg;
	}
	internal static unsafe void*** PassThroughVoidArg(void*** _Arg)
	{
		return _Arg;
	}
	internal static unsafe void*** PassThroughVoidHandle(void*** _Arg)
	{
		return _Arg;
	}
	internal static unsafe void** LoadVoidPointer(void*** _Val)
	{
		return *_Val;
	}
	/// <summary>
	/// Dereferences the count and delegates to AllocateVoidArray, which checks it and computes the
	/// byte size.
	/// </summary>
	internal static unsafe void** AllocateVoidForCount(NativeAbi* _Al, ulong* _Count)
	{
		return AllocateVoidArray(_Al, *_Count);
	}
	internal static unsafe void ResetAcs(ChoreGuard* self)
	{
	}
	/// <summary>
	/// Each element is an 8-byte pointer. Above 2305843009213693951 elements the multiplication
	/// would overflow, so the method throws first. For example, 600 elements make 4800 bytes and
	/// use AllocateAligned, while 500 make 4000 bytes and use AllocateMemory. Zero elements return
	/// null.
	/// </summary>
	internal static unsafe void** AllocateVoidArray(NativeAbi* self, ulong _Count)
	{
		if (_Count > 2305843009213693951)
		{
			ThrowBadArrayNewLength();
		}
		ulong size = _Count * 8;
		void* storage;
		if (size == 0)
		{
			storage = null;
		}
		else
		{
			if (size >= 4096)
			{
				storage = AllocateAligned(size);
			}
			else
			{
				storage = AllocateMemory(size);
			}
		}
		return (void**)storage;
	}
	internal static unsafe void** PassThroughVoidPointer(void** _Ptr)
	{
		return _Ptr;
	}
	/// <summary>
	/// Byte size for _Count pointers, with the same overflow guard as AllocateVoidArray. For
	/// example, 3 gives 24.
	/// </summary>
	internal static ulong VoidPointerByteSize(ulong _Count)
	{
		if (_Count > 2305843009213693951)
		{
			ThrowBadArrayNewLength();
		}
		return (_Count * 8);
	}
}
