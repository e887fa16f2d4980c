/*
 * RCPImage collects device settings, an action table, association flags, an inner project blob and
 * product bytes through its setters. DatabaseBlock then packs these fields into one big-endian
 * byte block. CreateImagePPWithBuffer loads a raw image into a fresh context, installs that block
 * as the Part0 resource at base address 0, and saves the records back to bytes. CreateImageETS
 * passes it an empty raw image. CreateImagePP fills the fields from CreateImageData, saves the
 * current context, rebuilds it and loads the result back into the same context. The setters must
 * run before a build, because DatabaseBlock reads only the fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

using MELMENEX.pp.ProductData;
using MELMENEX.pp.DeviceImage;

namespace MELMENEX.rcp.RCPData.RCPImage
{
	/// <summary>
	/// Builds the RCP database block (big-endian) and puts it into the device image records as
	/// resource Part0 at base address 0. Tables that were never set count as empty.
	/// </summary>
	public class RCPImage
	{
		private string host;
		private Hashtable actionIndex;
		private Hashtable actionNames;
		private Hashtable assValues;
		private Hashtable assSends;
		private Hashtable assAcks;
		/// <summary>
		/// Becomes bit 0x04 of the flags byte in the block.
		/// </summary>
		private bool downloadEvent;
		/// <summary>
		/// Becomes bit 0x08 of the flags byte in the block.
		/// </summary>
		private bool firstDownload;

		protected internal short  nManufacturer;
		protected internal int    nAbsoluteImage;
		protected internal short  nMinMaskVersion;
		protected internal short  nMinMaskRevision;
		protected internal short  nPhysAddress;
		protected internal short  nDomainAddress;
		protected internal int    nRepeaterPresent;
		/// <summary>
		/// Only the low byte is written, as the first byte of the block.
		/// </summary>
		protected internal int    nDatabaseHeaderCode;

		/// <summary>
		/// When null, the block gets a zero length and no bytes for it.
		/// </summary>
		private byte[] innerProject;
		private byte[] product;

		public RCPImage()
		{
		}

		public bool FirstDownload
		{
			get { return firstDownload; }
			set { firstDownload = value; }
		}

		public void SetHost(string host)
		{
			this.host = host;
		}

		/// <summary>
		/// index: sub group id -> group address; names: sub group id -> name.
		/// </summary>
		public void SetActionTab(Hashtable index, Hashtable names)
		{
			actionIndex = index;
			actionNames = names;
		}

		/// <summary>
		/// All three are keyed by sub group id; values holds the comm object (or, from the PP host,
		/// the group address).
		/// </summary>
		public void SetAssociationTab(Hashtable values, Hashtable sends, Hashtable acks)
		{
			assValues = values;
			assSends = sends;
			assAcks = acks;
		}

		public void SetDownloadEvent(bool downloadEvent)
		{
			this.downloadEvent = downloadEvent;
		}

		public void SetImagCommData(short manufacturer, int absoluteImage, short minMaskVersion, short minMaskRevision,
			short physAddress, short domainAddress, int repeaterPresent, int databaseHeaderCode)
		{
			nManufacturer = manufacturer;
			nAbsoluteImage = absoluteImage;
			nMinMaskVersion = minMaskVersion;
			nMinMaskRevision = minMaskRevision;
			nPhysAddress = physAddress;
			nDomainAddress = domainAddress;
			nRepeaterPresent = repeaterPresent;
			nDatabaseHeaderCode = databaseHeaderCode;
		}

		public void SetInnerProject(byte[] innerProject)
		{
			this.innerProject = innerProject;
		}

		public void SetProduct(byte[] product)
		{
			this.product = product;
		}

		/// <summary>
		/// The image for ETS: no raw records, only the RCP block. innerProject is the blob read back,
		/// null when there is no blob.
		/// </summary>
		public byte[] CreateImageETS(string plugInVersion, SqlBinary blob, out object innerProject)
		{
			SetHost(plugInVersion);
			SetInnerProject(blob.IsNull ? null : blob.Value);
			// The caller gets the deserialized InnerProject object, while the raw bytes are kept
			// for the block.
			innerProject = blob.IsNull ? null : MELMENEX.rcp.RCPData.InnerProject.Read(blob.Value);
			return CreateImagePPWithBuffer(new byte[0]);
		}

		/// <summary>
		/// Gives back the records of the raw image with Part0 set to the RCP block.
		/// </summary>
		public byte[] CreateImagePPWithBuffer(byte[] rawImage)
		{
			CreateImageContext ctxt = new CreateImageContext();
			DeviceImage image = new DeviceImage();
			image.LoadImage(null, ctxt, null, new MemoryStream(rawImage));
			// The loaded image may lack Part0, so a new resource is created to give the block a
			// place.
			if (ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part0] == null)
			{
				ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part0] = new CreateImageContext.MemoryResource();
			}
			// The base address is set to 0 even when the loaded image had another one.
			ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part0].BaseAddr = 0;
			ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part0].CompiledData = DatabaseBlock();

			MemoryStream stream = new MemoryStream();
			image.SaveImage(ctxt, null, stream);
			return stream.ToArray();
		}

		/// <summary>
		/// Called by MELMENEX.rcp.RCPImage.RCPImage through reflection: the managed form of its
		/// development path through RcpPP.dll.
		/// </summary>
		public void CreateImagePP(CreateImageContext ctxt, CreateImageData data, ChangeHint hint)
		{
			MELMENEX.rcp.RCPImage.RCPImage plugIn = new MELMENEX.rcp.RCPImage.RCPImage();
			// The header code comes from the other RCPImage, which gives 6 unless the context's
			// additional data has an "rcpdatabase" key.
			SetImagCommData(
				data.Manufacturer,
				data.AbsoluteImage ? 1 : 0,
				(short)(data.MinMaskVersion),
				data.MinMaskRevision,
				(short)(data.PhysAddress),
				(short)(data.DomainAddress),
				data.RepeaterPresent ? 1 : 0,
				plugIn.GetDatabaseHeaderCode(ctxt));

			// A null or non-SqlBinary blob leaves any inner project set earlier in place.
			if (data.InnerProject is SqlBinary && !((SqlBinary)data.InnerProject).IsNull)
			{
				SetInnerProject(((SqlBinary)data.InnerProject).Value);
			}
			if (data.Product != null)
			{
				// ProductData returns null when serialization fails, so the product is then
				// written with a zero length.
				SetProduct(plugIn.ProductData(data));
			}

			if (data.InnerProject != null && data.Actions != null)
			{
				Hashtable addrtbl = new Hashtable();
				Hashtable sendtbl = new Hashtable();
				Hashtable acktbl = new Hashtable();
				foreach (CreateImageData.ActionData adata in data.Actions)
				{
					// Braces wrap the lower-case ID, and a duplicate ID keeps only the first
					// action's address and speaker flag.
					string id = "{" + adata.ExternalAddressID.ToString().ToLower() + "}";
					if (!addrtbl.ContainsKey(id))
					{
						addrtbl.Add(id, (int)(adata.GroupAddress));
						sendtbl.Add(id, true);
						acktbl.Add(id, adata.GroupSpeaker);
					}
				}
				// One table serves as both the index and the association values, so each
				// association value is the group address; with no names, every name is written as
				// empty text.
				SetActionTab(addrtbl, null);
				SetAssociationTab(addrtbl, sendtbl, acktbl);
			}
			SetDownloadEvent(true);
			// True only when no blob has been set on this instance.
			FirstDownload = innerProject == null;

			MemoryStream raw = new MemoryStream();
			DeviceImage image = new DeviceImage();
			// The current context is saved as raw records, rebuilt with the block, then loaded
			// back so ctxt's Part0 holds the block.
			image.SaveImage(ctxt, data, raw);
			image.LoadImage(null, ctxt, data, new MemoryStream(CreateImagePPWithBuffer(raw.ToArray())));
		}

		private byte[] DatabaseBlock()
		{
			MemoryStream block = new MemoryStream();
			// Layout is the header code byte, five words, the flags byte, then the host text.
			block.WriteByte((byte)nDatabaseHeaderCode);
			WriteWord(block, nManufacturer);
			WriteWord(block, nMinMaskVersion);
			WriteWord(block, nMinMaskRevision);
			WriteWord(block, nPhysAddress);
			WriteWord(block, nDomainAddress);
			// For example, an absolute image on a first download gives 0x01 | 0x08 = 0x09.
			block.WriteByte((byte)((nAbsoluteImage != 0 ? 0x01 : 0) | (nRepeaterPresent != 0 ? 0x02 : 0)
				| (downloadEvent ? 0x04 : 0) | (firstDownload ? 0x08 : 0)));
			WriteText(block, host);

			// group addresses, ascending by address, then by sub group id
			List<object> keys = new List<object>();
			if (actionIndex != null)
			{
				foreach (object key in actionIndex.Keys)
				{
					keys.Add(key);
				}
			}
			// Ties on address fall back to ordinal key order, so "{b}"→5, "{a}"→5, "{c}"→3 sort as
			// {c}, {a}, {b}.
			keys.Sort(delegate(object a, object b)
			{
				int order = Convert.ToInt32(actionIndex[a]).CompareTo(Convert.ToInt32(actionIndex[b]));
				return order != 0 ? order : string.CompareOrdinal(a.ToString(), b.ToString());
			});
			// Written as a 16-bit word, so only the low 16 bits of the count are kept.
			WriteWord(block, keys.Count);
			foreach (object key in keys)
			{
				WriteWord(block, Convert.ToInt32(actionIndex[key]));
				WriteText(block, actionNames == null ? null : (string)actionNames[key]);
			}

			// associations, in the order of the group addresses
			List<object> associated = keys.FindAll(delegate(object key) { return assValues != null && assValues.ContainsKey(key); });
			WriteWord(block, associated.Count);
			foreach (object key in associated)
			{
				// The entry's position in the sorted address list is written as one byte.
				block.WriteByte((byte)keys.IndexOf(key));
				WriteWord(block, Convert.ToInt32(assValues[key]));
				// 0x01 marks send and 0x02 marks ack.
				block.WriteByte((byte)((Flag(assSends, key) ? 0x01 : 0) | (Flag(assAcks, key) ? 0x02 : 0)));
			}

			// Each blob gets a 32-bit length before its bytes.
			WriteBytes(block, innerProject);
			WriteBytes(block, product);
			return block.ToArray();
		}

		private static bool Flag(Hashtable table, object key)
		{
			// A missing table, a missing key or a false value all give false.
			return table != null && table.ContainsKey(key) && Convert.ToBoolean(table[key]);
		}

		private static void WriteWord(Stream stream, int value)
		{
			// High byte first, so 0x1234 gives 0x12 then 0x34, and bits above 16 are dropped.
			stream.WriteByte((byte)(value >> 8));
			stream.WriteByte((byte)value);
		}

		private static void WriteText(Stream stream, string text)
		{
			// Null is written as a single 0 length byte. Encoding.ASCII turns non-ASCII characters
			// into '?', and text is cut at 255 bytes.
			byte[] bytes = Encoding.ASCII.GetBytes(text == null ? "" : text);
			int length = Math.Min(bytes.Length, 255);
			stream.WriteByte((byte)length);
			stream.Write(bytes, 0, length);
		}

		private static void WriteBytes(Stream stream, byte[] bytes)
		{
			int length = bytes == null ? 0 : bytes.Length;
			// The length goes out as its high word then its low word, so 70000 (0x00011170) gives
			// 00 01 11 70.
			WriteWord(stream, length >> 16);
			WriteWord(stream, length);
			stream.Write(bytes == null ? new byte[0] : bytes, 0, length);
		}
	}
}
