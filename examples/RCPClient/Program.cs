/*
 * Parses the physical address, an optional blob file and one comma-separated sub group per
 * argument, registers the image server and gets it through its class factory as COM would. It then
 * hands the server the group tree, the associations and the optional blob, builds the image and
 * prints the image bytes, their size, the image file path, the updated blob and the server's
 * folder. Every Set call comes before CreateRcpImage, and the results are only read after it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MELMENEX.RCPDeviceImage.RCPImageCommunication;

namespace RCPClient
{
	/// <summary>
	/// Does what regasm and the ETS plug-in do with the image server: registers it, gets it
	/// through its class factory and drives it through IRCPImageCommunication.
	/// Arguments: physical address (hex), [blob file], id,groupaddress(hex),name,commobject ...
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: RCPClient physaddress [blobfile] id,groupaddress,name,commobject ...");
				return;
			}
			int physAddress = Convert.ToInt32(args[0], 16);
			// Every sub group argument contains commas, so a second argument without one is taken
			// as the blob file. For example, "1203 a.xml 11,0A02,Light,3" gives blobFile "a.xml",
			// first 2 and count 1.
			string blobFile = args[1].Contains(",") ? null : args[1];
			int first = blobFile == null ? 1 : 2;
			int count = args.Length - first;
			int[] middleGroupId = new int[count], id = new int[count], address = new int[count];
			int[] groupAddress = new int[count], commObject = new int[count];
			string[] name = new string[count], description = new string[count];
			short[] type = new short[count];
			// The no array is never filled, so it stays all false and serves as every flag array
			// passed below.
			bool[] no = new bool[count], send = new bool[count];
			for (int i = 0; i < count; i++)
			{
				string[] sub = args[first + i].Split(',');
				// Every sub group goes into middle group 1, which SetMiddleGroup and SetMainGroup
				// below describe.
				middleGroupId[i] = 1;
				id[i] = Convert.ToInt32(sub[0]);
				groupAddress[i] = Convert.ToInt32(sub[1], 16);
				// The sub group's own address is the low byte of its group address: 0A02 gives 2.
				address[i] = groupAddress[i] & 0xFF;
				name[i] = sub[2];
				description[i] = "";
				type[i] = 1;
				commObject[i] = Convert.ToInt32(sub[3]);
				send[i] = true;
			}

			// regasm: the class's key, then the class's own registration function
			Type server = typeof(RCPImageCommunication);
			// COMRegister writes values into this InprocServer32 key, so the key must exist first.
			// Writing under HKEY_LOCAL_MACHINE needs administrator rights.
			Registry.LocalMachine.CreateSubKey("SOFTWARE\\Classes\\CLSID\\{" + server.GUID.ToString() + "}\\InprocServer32").Close();
			RCPImageCommunication.COMRegister(server);

			// COM: the class factory hands out the server's IDispatch
			IClassFactory factory = new RCPImageCommunication();
			Guid iid = typeof(IRCPImageCommunication).GUID;
			// CreateInstance returns a raw interface pointer, and GetObjectForIUnknown turns it
			// back into the managed server.
			IRCPImageCommunication rcp = (IRCPImageCommunication)Marshal.GetObjectForIUnknown(factory.CreateInstance(IntPtr.Zero, ref iid));

			// The ";0/31" suffix makes the server switch on the extended main group range.
			rcp.SetPlugInVersion("4.0.0.0;0/31");
			rcp.SetGroupAddressLevel(3);
			rcp.SetPhysAddress(physAddress);
			rcp.SetDomainAddress(0);
			rcp.SetDatabaseHeaderCode(6);
			rcp.SetSubGroups(middleGroupId, id, address, name, description, type, no, no, groupAddress, no);
			rcp.SetMiddleGroup(1, 1, 0, "Middle group", "", false);
			rcp.SetMainGroup(1, 0, "Main group", "", false);
			rcp.SetAssociations(id, commObject, send, no);
			if (blobFile != null)
			{
				rcp.SetDeviceBlobData(File.ReadAllBytes(blobFile));
			}
			rcp.CreateRcpImage();
			Console.WriteLine("ImageSize: {0}", rcp.ImageSize);
			object image;
			rcp.GetImage(out image);
			Console.WriteLine("Image: {0}", BitConverter.ToString((byte[])image).Replace("-", " "));
			Console.WriteLine("RcpImage: {0}", rcp.RcpImage);
			if (blobFile != null)
			{
				string updated;
				// UpdateBlob is only called when a blob was given, because without one it throws
				// SqlNullValueException.
				rcp.UpdateBlob(out updated);
				Console.WriteLine("UpdateBlob: {0}", updated);
			}
			string path;
			rcp.RcpPath(out path);
			Console.WriteLine("RcpPath: {0}", path);
			rcp.Exit();
		}
	}
}
