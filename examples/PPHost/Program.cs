using System;
using System.Data.SqlTypes;
using MELMENEX.pp.ProductData;

namespace PPHost
{
	/// <summary>
	/// Does what the PP host does with the plug-in: hands it the compiled image and the device's
	/// data, then reads the memory resources back.
	/// Arguments: manufacturer, physical address (hex), product name, guid,groupaddress(hex),speaker ...
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: PPHost manufacturer physaddress productname guid,groupaddress,speaker ...");
				return;
			}
			CreateImageContext ctxt = new CreateImageContext();
			ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part4] = new CreateImageContext.MemoryResource();
			ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part4].BaseAddr = 0x4000;
			ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part4].CompiledData = new byte[] { 0x00, 0x1C, 0x40, 0x10, 0x40, 0x20 };

			CreateImageData data = new CreateImageData();
			data.Manufacturer = Convert.ToInt16(args[0]);
			data.PhysAddress = Convert.ToInt32(args[1], 16);
			data.Product = new Product();
			data.Product.Name = args[2];
			// no device blob yet: a first download
			data.InnerProject = SqlBinary.Null;
			data.Actions = new CreateImageData.ActionData[args.Length - 3];
			for (int i = 0; i < data.Actions.Length; i++)
			{
				string[] action = args[3 + i].Split(',');
				data.Actions[i] = new CreateImageData.ActionData();
				data.Actions[i].ExternalAddressID = new Guid(action[0]);
				data.Actions[i].GroupAddress = Convert.ToInt32(action[1], 16);
				data.Actions[i].GroupSpeaker = Convert.ToBoolean(action[2]);
			}

			new MELMENEX.rcp.RCPImage.RCPImage().CreateImagePP(ctxt, data, new ChangeHint());

			for (int i = 0; i < ctxt.MemResources.Length; i++)
			{
				CreateImageContext.MemoryResource res = ctxt.MemResources[i];
				if (res != null)
				{
					Console.WriteLine("{0} base ${1:X4} length {2}: {3}", (CreateImageContext.MemoryResourceIndex)i, res.BaseAddr,
						res.CompiledData.Length, BitConverter.ToString(res.CompiledData).Replace("-", " "));
				}
			}
		}
	}
}
