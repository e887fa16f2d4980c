// Stand-in for the PP host's SDK (MELMENEX.pp): the host's device image, a list of records
// (byte index, UInt32 base address, Int32 length, compiled data), one per memory resource.
using System;
using System.IO;
using MELMENEX.pp.ProductData;

namespace MELMENEX.pp.DeviceImage
{
	public class DeviceImage
	{
		public void SaveImage(CreateImageContext ctxt, CreateImageData data, Stream stream)
		{
			BinaryWriter writer = new BinaryWriter(stream);
			for (int i = 0; i < ctxt.MemResources.Length; i++)
			{
				CreateImageContext.MemoryResource res = ctxt.MemResources[i];
				if (res != null)
				{
					writer.Write((byte)i);
					writer.Write((UInt32)res.BaseAddr);
					writer.Write((Int32)res.CompiledData.Length);
					writer.Write(res.CompiledData);
				}
			}
			writer.Flush();
		}

		public void LoadImage(object owner, CreateImageContext ctxt, CreateImageData data, Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			while (stream.Position < stream.Length)
			{
				byte i = reader.ReadByte();
				if (ctxt.MemResources[i] == null)
				{
					ctxt.MemResources[i] = new CreateImageContext.MemoryResource();
				}
				ctxt.MemResources[i].BaseAddr = reader.ReadUInt32();
				ctxt.MemResources[i].CompiledData = reader.ReadBytes(reader.ReadInt32());
			}
		}
	}
}
