using System;
using System.Runtime.InteropServices;

namespace MELMENEX.RCPDeviceImage.RCPImageCommunication
{
	/// <summary>
	/// Items to be exported to the caller.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("94191CA3-D1D1-446f-8CBE-337B5F074824")]
	public interface IRCPImageCommunication
	{
		/// <summary>
		/// Set the version.
		/// </summary>
		[DispId(1)]
		void SetPlugInVersion([MarshalAs(UnmanagedType.BStr)] string version);

		/// <summary>
		/// Each DispId is what late-bound COM callers invoke, so changing or reusing a number
		/// breaks existing callers even when the method name stays the same. Gaps in the numbering
		/// are harmless.
		/// </summary>
		[DispId(9)]
		void SetGroupAddressLevel(int addressLevel);

		/// <summary>
		/// Set the domain address (hex number) for the device - this is the physical address as set by 
		/// the user.
		/// </summary>
		[DispId(12)]
		void SetDomainAddress(int domainAddress);

		/// <summary>
		/// Add a main group to the project - includes its pass through value.
		/// </summary>
		[DispId(29)]
		void SetMainGroup(int mainGroupId, short groupAddress, [MarshalAs(UnmanagedType.BStr)] string mainGroupName,
						[MarshalAs(UnmanagedType.BStr)] string mainGroupDescription, bool passThrough);

		/// <summary>
		/// Set middle group - includes pass through value.
		/// </summary>
		[DispId(30)]
		void SetMiddleGroup(int mainGroupId, int middleGroupId, short groupAddress,
						[MarshalAs(UnmanagedType.BStr)] string middleGroupName, [MarshalAs(UnmanagedType.BStr)] string middleGroupDescription,
						bool passThrough);

		/// <summary>
		/// Every argument is a SAFEARRAY whose element VARTYPE is fixed by SafeArraySubType. A
		/// caller has to pass arrays of exactly those types (VT_I4, VT_BSTR, VT_I2 or VT_BOOL), or
		/// marshalling rejects the call.
		/// </summary>
		[DispId(34)]
		void SetSubGroups([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] middleGroupId,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] id,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] address,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] name,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] description,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I2)] short[] type, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] passThrough,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] central, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] groupaddress,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] linkToExternal);

		/// <summary>
		/// Here sub group ids are VT_I4 integers, which matches the ids passed to SetSubGroups.
		/// SetAssociations3 takes them as BSTR strings instead.
		/// </summary>
		[DispId(35)]
		void SetAssociations(
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] subGroupId,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] deviceCommObjectId,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] send,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] acknowledge);

		#region --> Retired for now. These methods were used prior to settling on the Product architecture.

        /// <summary>
        /// Set the device blob data
        /// </summary>
		[DispId(47)]
		void SetDeviceBlobData(Object oBlobData);

		/// <summary>
		/// Set the info about the dev blob
		/// </summary>
		[DispId(48)]
		void SetDeviceBlobBytes(string tempFile, int bytesLength);

		/// <summary>
		/// This has the same shape as SetSubGroups except that id is a VT_BSTR string array, so ids
		/// given here are strings rather than integers.
		/// </summary>
		[DispId(51)]
		void SetSubGroups3([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] middleGroupId,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] id,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] address,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] name,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] description,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I2)] short[] type,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] passThrough,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] central,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] groupAddress,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] linkToExternal);

		/// <summary>
		/// Set the associations of device comm objects to group objects.
		/// </summary>
		[DispId(52)]
		void SetAssociations3(
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] subGroupId,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] deviceCommObjectId,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] send,
				[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BOOL)] bool[] acknowledge);

		/// <summary>
		/// Previous approach to setting up actions.
		/// </summary>
		[DispId(128)]
		void SetImageActions(Object addrs, Object sends, Object acks);

		#endregion -->

		/// <summary>
		/// Get the RCP path for the caller's info.
		/// </summary>
		[DispId(64)]
		void RcpPath([Out] out string rcppath);

		/// <summary>
		/// Set the physical address for the device.
		/// </summary>
		[DispId(96)]
		void SetPhysAddress(int deviceAddress);

		/// <summary>
		/// Call to Create the Image.
		/// </summary>
		[DispId(98)]
		void CreateRcpImage();

		/// <summary>
		/// Get the image as a byte array
		/// </summary>
		[DispId(99)]
		void GetImage(out Object vImage);

		/// <summary>
		/// Get the image.
		/// </summary>
		[DispId(100)]
		Object RcpImage { get; }

		/// <summary>
		/// Close down the DLL.
		/// </summary>
		[DispId(101)]
		void Exit();

		/// <summary>
		/// Get the size of the image in bytes. This tells you how long the array is.
		/// </summary>
		[DispId(102)]
		int ImageSize { get; }

		/// <summary>
		/// The buffer is an untyped VARIANT, so the signature does not check its element type or
		/// length.
		/// </summary>
		[DispId(103)]
		void CreateRcpImagePP(Object objImageBuffer);

		/// <summary>
		/// PhysAddress and DomainAddress are 16-bit here, while SetPhysAddress and SetDomainAddress
		/// take 32-bit ints. AbsoluteImage and RepeaterPresent are ints, not bools.
		/// </summary>
		[DispId(112)]
		void SetImagCommData(short Manufacturer, int AbsoluteImage, short MinMaskVersion,
			short MinMaskRevision, short PhysAddress, short DomainAddress, int RepeaterPresent);

		/// <summary>
		/// This takes an untyped VARIANT, so the interface places no constraint on the object
		/// passed.
		/// </summary>
		[DispId(113)]
		void SetInnerProject(Object oInnerProject);

		/// <summary>
		/// Allow focus for product definition.
		/// </summary>
		[DispId(114)]
		void SetProduct(Object oProduct);

		/// <summary>
		/// This is used to build a specific database header in the image area.
		/// </summary>
		[DispId(115)]
		void SetDatabaseHeaderCode(int databaseCode);

		[DispId(116)]
		void SetUpdateBlobFlag(int updateCode);

		/// <summary>
		/// The string has no MarshalAs, so under IDispatch it crosses as a BSTR, the same as the
		/// explicitly marked parameters.
		/// </summary>
		[DispId(117)]
		void UpdateBlob(out string updateBlobfile);

		/// <summary>
		/// Despite the Get prefix, this is a property getter (propget) on DispId 118, not a method
		/// call.
		/// </summary>
		[DispId(118)]
		Object GetUpdatedBlob { get; }
	}
}
