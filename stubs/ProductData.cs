// Stand-in for the PP host's SDK (MELMENEX.pp): the image context and data that the host hands
// to a plug-in, with only the members that this project calls. The host fills the public fields.
using System;
using System.Collections;

namespace MELMENEX.pp.ProductData
{
	public class ChangeHint
	{
	}

	[Serializable]
	public class Product
	{
		public string Name;
	}

	public class CreateImageData
	{
		public class ActionData
		{
			public Guid ExternalAddressID;
			public Guid InternalAddress;
			public int GroupAddress;
			public bool GroupSpeaker;
		}

		public short Manufacturer;
		public bool AbsoluteImage;
		public int MinMaskVersion;
		public short MinMaskRevision;
		public int PhysAddress;
		public int DomainAddress;
		public bool RepeaterPresent;
		public object InnerProject;
		public Product Product;
		public ActionData[] Actions;
	}

	public class CreateImageContext
	{
		public enum MemoryResourceIndex : byte { Part0, Part1, Part2, Part3, Part4, Part5, Part6, Part7, Part8 }

		public enum SegmentId { Pointer16Bit, AddrTableLength, SecurityKeyTable, Association, MappingAttribute, ManagementTable, ApplicationParameter }

		public class Segment
		{
			public SegmentId SegmentId;
			public uint BaseAddr;
			private uint size;

			public bool HasData
			{
				get { return size > 0; }
			}

			public uint AllocData(uint size)
			{
				this.size += size;
				return this.size;
			}
		}

		public class MemoryResource
		{
			public uint BaseAddr;
			public byte[] CompiledData;
			public ArrayList Segments = new ArrayList();

			public uint SegmentCount
			{
				get { return (uint)Segments.Count; }
			}

			public Segment GetSegment(uint index)
			{
				return (Segment)Segments[(int)index];
			}
		}

		public class FunctionTableEntry
		{
			public uint ParamOffset;
		}

		public object AdditionalData;
		public MemoryResource[] MemResources = new MemoryResource[9];
		public bool UseShortAssociationTableFormat;
		public FunctionTableEntry[] FunctionTable = new FunctionTableEntry[0];
		/// <summary>
		/// One table of property id -> value (a byte or a byte array) per object.
		/// </summary>
		public ArrayList PropertyValues = new ArrayList();

		public ushort AllocFunctionTabEntries(ushort count)
		{
			FunctionTableEntry[] table = new FunctionTableEntry[FunctionTable.Length + count];
			FunctionTable.CopyTo(table, 0);
			for (int i = FunctionTable.Length; i < table.Length; i++)
			{
				table[i] = new FunctionTableEntry();
			}
			FunctionTable = table;
			return (ushort)table.Length;
		}

		public object GetPropertyValue(int objectIndex, int propertyId)
		{
			Hashtable values = GetPropertyValues(objectIndex);
			return values == null ? null : values[propertyId];
		}

		public int GetPropertyValueObjects()
		{
			return PropertyValues.Count;
		}

		public Hashtable GetPropertyValues(int objectIndex)
		{
			return objectIndex < PropertyValues.Count ? (Hashtable)PropertyValues[objectIndex] : null;
		}
	}
}
