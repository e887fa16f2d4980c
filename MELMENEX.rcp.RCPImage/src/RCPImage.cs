/*
 * Builds a device image through one of two plugin routes and can write the result as a text
 * listing. CreateImagePP picks the route from the calling assembly's folder. When that folder ends
 * in "bin", it preloads RcpPP.dll from a sibling Plugin folder and pushes image settings, the
 * database code, the inner project, the serialized product and the action tables into it. It then
 * saves a raw image with DeviceImage, passes those bytes to CreateRcpImage and loads the returned
 * bytes back through DeviceImage. Otherwise it loads RcpData.dll by reflection and hands ctxt,
 * data and hint to that assembly's own CreateImagePP. After a non-empty converted image,
 * CreateImageOutputFile can write BCU_Rcp.txt with hex dumps of memory segments and property
 * values.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Data.SqlTypes;
using System.IO;
using System.Collections;

using MELMENEX.pp.ProductData;
using MELMENEX.pp.Utilities;
using MELMENEX.pp.DeviceImage;

namespace MELMENEX.rcp.RCPImage
{
	/// <summary>
	/// Each CreateImagePP call loads and releases its own plugin, and the only setting read across
	/// calls is forceCreateImageFile.
	/// </summary>
	public class RCPImage
	{
		#region imported DLL functions

		#region kernel32
		/// <summary>
		/// Loading RcpPP.dll by full path first means the module is already present under that
		/// name, so the name-only RcpPP imports below resolve to it until FreeLibrary drops this
		/// reference.
		/// </summary>
		[DllImport("kernel32")]
		public static extern int LoadLibrary(string lpLibFileName);
		[DllImport("kernel32")]
		public static extern bool FreeLibrary(int hLibModule);
		[DllImport("kernel32",CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern int GetProcAddress(int hModule, string lpProcName);
		#endregion

		#region RcpPP
		/// <summary>
		/// Entry points in RcpPP.dll, each returning an int status; the Set helpers further down
		/// pass that status back to their callers.
		/// </summary>
		[DllImport("RcpPP.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern int SetImageData(
			short  Manufacturer, 
			int    AbsoluteImage, 
			short  MinMaskVersion, 
			short  MinMaskRevision, 
			short  PhysAddress, 
			short  DomainAddress,
			int    RepeaterPresent);

		[DllImport("RcpPP.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern int SetDatabaseHeaderCode(
			int    databaseCode);

		[DllImport("RcpPP.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern int SetInnerProject(
			byte[] pInnerProject,
			int cbSize);
		
		[DllImport("RcpPP.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern int SetProduct(
			byte[] pProduct,
			int cbSize);
		
		/// <summary>
		/// Takes the raw image bytes and returns the converted image through an object that
		/// CreateImagePP casts to byte[].
		/// </summary>
		[DllImport("RcpPP.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern int CreateRcpImage(
			byte[] pImageBuffer,
			int cbSize,
			out object pOutImage);
		
		/// <summary>
		/// Receives the three Hashtables built by SetActionsTable, all keyed by the same braced id
		/// strings.
		/// </summary>
		[DllImport("RcpPP.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern int SetActionsData(
			object oAddrs, 
			object oSends,
			object oAcks);
		#endregion

		#region user32
		[DllImport("user32.dll")]
		public static extern int SetCursor(int hCursor);
		[DllImport("user32.dll")]
		public static extern int LoadCursorFromFile(string file);
		#endregion

		#endregion imported DLL functions

		
		/// <summary>
		/// When true, CreateImageOutputFile writes the listing regardless of the
		/// RCPImage:CreateImageFile app setting.
		/// </summary>
		public bool forceCreateImageFile = false;

		protected internal short  nManufacturer;
		protected internal int    nAbsoluteImage;
		protected internal short  nMinMaskVersion;
		protected internal short  nMinMaskRevision;
		protected internal short  nPhysAddress;
		protected internal short  nDomainAddress;
		protected internal int    nRepeaterPresent;

		/// <summary>
		/// Bare file names; CreateImagePP prefixes them with a folder derived from the calling
		/// assembly's location.
		/// </summary>
		private string RcpPPdll=@"RcpPP.dll";
		private string RcpDatadll=@"RcpData.dll";

		public RCPImage()
		{
		}

		/// <summary>
		/// Shows a busy cursor, chooses the route from the caller's folder and runs it. On the
		/// RcpPP route, the cursor is restored and the library freed in finally, even if a step
		/// throws.
		/// </summary>
		public void CreateImagePP(CreateImageContext ctxt, CreateImageData data, ChangeHint hint)
		{
			#region set cursors
			// Keeps the system directory up to its second backslash, e.g. C:\Windows\System32
			// gives C:\Windows\, so the animated hourglass is looked up in that folder's Cursors
			// subfolder.
			string windir = System.Environment.SystemDirectory;

			int index = windir.IndexOf(@"\", 0);
			index = windir.IndexOf(@"\", index+1);
			windir = windir.Substring(0, index+1);
			Cursor previousCursor = Cursor.Current;
			int cursor = LoadCursorFromFile(windir + "Cursors\\hourgla3.ani");
			
			// LoadCursorFromFile returns 0 when the file cannot be loaded, and the WinForms wait
			// cursor is the fallback.
			if (cursor != 0) 
			{
				SetCursor(cursor);
			} 
			else 
			{
				Cursor.Current = Cursors.WaitCursor;
			}
			#endregion

			#region imported image functions
			bool dev = false;

			// CodeBase is the URI of the assembly that called this method, not of this one;
			// lowercasing it lets the "bin" test below match any casing.
			string apppath = System.Reflection.Assembly.GetCallingAssembly().CodeBase.ToLower();
			// Path provided in CodeBase parameter must not start with "file:///"! Otherwise it
			// fails with an error!
			int ecodebase = apppath.IndexOf(@"///");
			if (ecodebase > -1)
			{
				apppath = apppath.Substring(ecodebase+3, apppath.Length - (ecodebase + 3)); 
			}

			// Two cuts at the last slash drop the file name and then one folder, so
			// c:/app/bin/debug/host.exe becomes c:/app/bin, which ends in bin and selects the
			// RcpPP route.
			apppath = apppath.Substring(0, apppath.LastIndexOf(@"/"));
			apppath = apppath.Substring(0, apppath.LastIndexOf(@"/"));
			Utilities.WriteLine("Info RCPImage/CreateImagePP(): ApplicationPath=" + apppath);
			dev = apppath.EndsWith(@"bin");

			#region call RCPImage dll
			if (dev) 
			{
				// Goes one more level up and appends the plugin path, e.g. c:/app/bin becomes
				// c:/app\Plugin\RcpPP.dll.
				string apppath2 = apppath.Substring(0, apppath.LastIndexOf(@"/"));
				string RcpPPdllPath = apppath2+@"\Plugin\"+RcpPPdll;
				int hRcpPP = LoadLibrary(RcpPPdllPath);
				Utilities.WriteLine(string.Format("Info RCPImage/CreateImagePP(): LoadLibrary({0})={1}", RcpPPdllPath, hRcpPP.ToString()));
				if (hRcpPP != 0) 
				{
					try
					{
						// Booleans are sent as 1 or 0, and the version and address values are cast
						// to short to match the native signature.
						SetImageData(
							data.Manufacturer, 
							data.AbsoluteImage ? 1 : 0, 
							(short)(data.MinMaskVersion), 
							data.MinMaskRevision, 
							(short)(data.PhysAddress), 
							(short)(data.DomainAddress),
							data.RepeaterPresent ? 1 : 0);
						
						// All setters run before the raw image is built and converted;
						// CreateRcpImage itself receives only the byte buffer.
						SetDatabaseHeaderCode(GetDatabaseHeaderCode(ctxt));
						SetInnerProjectData(data);
						SetProductData(data);
						SetActionsTable(data);
						
						// build raw image
						MemoryStream stream = new MemoryStream();
						// SaveImage writes the raw image for ctxt and data into the memory stream;
						// an empty result skips conversion, loading and the listing.
						DeviceImage image = new DeviceImage();
						image.SaveImage(ctxt, data, stream);
						byte[] buffer = stream.ToArray();
						stream.Close();

						// check raw image
						object pOutImage;
						if (buffer.Length > 0)
						{
							// Success is judged only by the returned array holding at least one
							// byte.
							CreateRcpImage(buffer, buffer.Length, out pOutImage);
							byte[] rcpimagebuffer = (byte[])pOutImage;
							if (rcpimagebuffer.Length > 0)
							{
								Utilities.WriteLine("Info RCPImage/CreateImagePP(): RCPImage was successfully created");
								MemoryStream rcpimagestream = new MemoryStream(rcpimagebuffer);
								DeviceImage rcpimage = new DeviceImage();
								// The converted bytes go to DeviceImage.LoadImage together with
								// ctxt and data, and only then is the listing written, which reads
								// ctxt's compiled memory resources.
								rcpimage.LoadImage(null, ctxt, data, rcpimagestream);
								rcpimagestream.Close();
								CreateImageOutputFile(ctxt, data);
							} 
						}
					}
					finally
					{
						Cursor.Current = previousCursor;
						// Releases the reference taken by LoadLibrary above.
						FreeLibrary(hRcpPP);
					}
				} 
				else
				{
					string message = "Failed to load";
					message += " \""+ RcpPPdllPath +"\".";
					Utilities.WriteLine("Error RCPImage/CreateImagePP(): " + message);
					// A load failure still reaches the return below, so the RcpData route is never
					// tried as a fallback.
					MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
				return;
			}
			#endregion

			#region call RcpData dll
			{
                // On the non-bin route, RcpData.dll is looked for directly in the folder computed
                // above, two levels up from the caller's file.
                string RcpDatadllPath = apppath + @"\" + RcpDatadll;
				System.Reflection.Assembly asm = Assembly.LoadFrom(RcpDatadllPath);
				if (asm != null) 
				{
					// Scans all types for an exact full-name match; only the first match is used,
					// because that branch returns.
					Type[] types = asm.GetTypes();
					foreach(Type type in types) 
					{
						if (type.FullName==@"MELMENEX.rcp.RCPData.RCPImage.RCPImage" & type.IsClass) 
						{
							Utilities.WriteLine("Info RCPImage/CreateImagePP(): System.Reflection.Assembly asmRcpdata: type.FullName=" + type.FullName);
							
							#region call dll
							// The true argument lets Activator use a non-public parameterless
							// constructor.
							object o = System.Activator.CreateInstance(type, true);
							if (o!=null) 
							{
								#region trace
								System.Diagnostics.Trace.WriteLine(o);
								#endregion
							
								#region call method
								object[] args = new object[3];
								args[0] = ctxt;
								args[1] = data;
								args[2] = hint;
								// Marks all three arguments as passed by reference for the member
								// binder.
								ParameterModifier[] mod = new ParameterModifier[1];
								mod[0]=new ParameterModifier(3);
								mod[0][0]=true;//context
								mod[0][1]=true;//data
								mod[0][2]=true;//hint
								try
								{
									// Binds to a CreateImagePP declared on that type itself,
									// public or not, and calls it with ctxt, data and hint. An
									// exception thrown inside that method arrives wrapped in
									// TargetInvocationException, so it lands in the general catch
									// and the wrapper's message is shown.
									type.InvokeMember("CreateImagePP",
										BindingFlags.DeclaredOnly|
										BindingFlags.Instance|
										BindingFlags.Public|
										BindingFlags.NonPublic|
										BindingFlags.InvokeMethod,
										null,o,args,mod,null,null);
								}
								catch (MissingMethodException excpt)
								{
									Utilities.WriteLine("Error RCPImage/CreateImagePP(): MissingMethodException:" + excpt.Message);
									MessageBox.Show(excpt.Message);
								}
								catch (TargetException excpt)
								{
									Utilities.WriteLine("Error RCPImage/CreateImagePP(): TargetException:" + excpt.Message);
									MessageBox.Show(excpt.Message);
								}
								catch (Exception excpt)
								{
									Utilities.WriteLine("Error RCPImage/CreateImagePP(): Exception:" + excpt.Message);
									MessageBox.Show(excpt.Message);
								}
								#endregion
							}
							else
							{
								MessageBox.Show("Failed to Create MELMENEX.rcp.RCPData.RCPImage.RCPImage instance.");
								Utilities.WriteLine("Error RCPImage/CreateImagePP(): Failed to Create MELMENEX.rcp.RCPData.RCPImage.RCPImage instance.");
							}
							#endregion
							Cursor.Current = previousCursor;
							return;
						} 
						// This runs after each non-matching type; if no type matches, the loop
						// ends and the method returns without any message.
						Cursor.Current = previousCursor;
					}
				} 
				else
				{
					string message = "Failed to call";
					message += " \"" + RcpDatadllPath + "\".";
					Utilities.WriteLine("Error RCPImage/CreateImagePP(): " + message);
					MessageBox.Show(message);
				}
			}
			#endregion

			#endregion
		}

		/// <summary>
		/// Returns 6 unless AdditionalData holds a key whose text equals rcpdatabase in any casing,
		/// and that value must be a boxed byte or the cast throws. The mask keeps the result in 0
		/// to 255, and with several keys differing only in case the last one enumerated wins. The
		/// warning is logged only when AdditionalData is null, not when the key is absent.
		/// </summary>
		public int GetDatabaseHeaderCode(CreateImageContext ctxt)
		{
			int databaseCode = 6;
			if (ctxt.AdditionalData != null)
			{
				Hashtable additionalData = (Hashtable)ctxt.AdditionalData;
				if (additionalData.Count > 0)
				{
					IDictionaryEnumerator ide = additionalData.GetEnumerator();
					while (ide.MoveNext())
					{
						if (ide.Key.ToString().ToLower().Equals(@"rcpdatabase"))
						{
							databaseCode = ((byte)ide.Value) & 0xFF;
						}
					}
				}
			}
			else 
			{
				Utilities.WriteLine("Warning RCPImag/GetDatabaseHeaderCode() The parameter RCPDatabase was not found.");
			}
			return databaseCode;
		}

		/// <summary>
		/// Forwards the inner project only when it is a non-null SqlBinary with at least one byte,
		/// returning the native status; every other case returns 0 without a native call.
		/// </summary>
		public int SetInnerProjectData(CreateImageData data)
		{
			if (data.InnerProject != null) 
			{
				if (data.InnerProject.GetType().Equals(typeof(SqlBinary))) 
				{
					SqlBinary eRoot = (SqlBinary)data.InnerProject;
					if (!eRoot.IsNull) 
					{
						byte[] rootblock = eRoot.Value;
						if (rootblock.Length > 0) 
						{
							return SetInnerProject(rootblock, rootblock.Length);
						}
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Builds three tables keyed by "{" + lowercased ExternalAddressID + "}": the group address
		/// as int, a fixed true send flag, and GroupSpeaker. A repeated id keeps its first action
		/// and skips later ones, since Hashtable.Add would throw on a duplicate key. Nothing is
		/// sent and 0 is returned unless both InnerProject and Actions are set.
		/// </summary>
		public int SetActionsTable(CreateImageData data)
		{
			if (data.InnerProject != null && data.Actions != null) 
			{
				Hashtable addrtbl = new Hashtable();
				Hashtable sendtbl = new Hashtable();
				Hashtable acktbl = new Hashtable();
				foreach (CreateImageData.ActionData adata in data.Actions)
				{
					string id = @"{";
					id += adata.ExternalAddressID.ToString().ToLower();
					id += @"}";
					if (!addrtbl.ContainsKey(id))
					{
						addrtbl.Add(id, (int)(adata.GroupAddress));
						sendtbl.Add(id, true);
						acktbl.Add(id, adata.GroupSpeaker);
					}
				}
				return SetActionsData(addrtbl, sendtbl, acktbl);
			}
			return 0;
		}

		/// <summary>
		/// Returns 0 without a native call when Product is null or serializing it yields no bytes.
		/// </summary>
		public int SetProductData(CreateImageData data)
		{
			if (data.Product != null) 
			{
				byte[] productblock = ProductData(data);
				if (productblock != null && productblock.Length > 0) 
				{
					return SetProduct(productblock, productblock.Length);
				}
			}
			return 0;
		}

		/// <summary>
		/// Serializes Product with BinaryFormatter into a byte array. Any exception is logged as a
		/// warning and gives null, which SetProductData treats as nothing to send. Wrapping a
		/// non-null array in SqlBinary never yields a null value, so the bytes come back as
		/// produced.
		/// </summary>
		public byte[] ProductData(CreateImageData data)
		{
			try 
			{
				System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				MemoryStream stream = new MemoryStream();
				formatter.Serialize(stream, data.Product);
				
				SqlBinary byteblock = new SqlBinary(stream.ToArray());
				stream.Close();

				if (byteblock.IsNull) 
				{
					return null;
				}
				return byteblock.Value;
			}
			catch (System.Runtime.Serialization.SerializationException ex)
			{
				Utilities.WriteLine("Warning RCPImag/ProductData() " + ex.Message + ex.StackTrace);
				return null;
			}
			catch (System.ArgumentNullException ex)
			{
				Utilities.WriteLine("Warning RCPImag/ProductData() " + ex.Message + ex.StackTrace);
				return null;
			}
			catch (Exception ex)
			{
				Utilities.WriteLine("Warning RCPImag/ProductData() " + ex.Message + ex.StackTrace);
				return null;
			}
		}

		/// <summary>
		/// Reads two bytes big-endian: 0x01, 0x2C at offs give 0x012C, which is 300.
		/// </summary>
		private ushort ExtractWord(byte[] data, uint offs)
		{
			return (ushort)((data[offs] << 8) | data[offs + 1]);
		}

		/// <summary>
		/// Reads four bytes big-endian: 00 00 00 1C gives 28. It throws IndexOutOfRangeException if
		/// fewer than four bytes remain.
		/// </summary>
		private uint ExtractDWord(byte[] data, uint offs)
		{
			return ((uint)(data[offs]) << 24) | ((uint)(data[offs+1]) << 16) | ((uint)(data[offs+2]) << 8) | ((uint)(data[offs+3]));
		}

		/// <summary>
		/// Writes the listing only when forceCreateImageFile is set or the RCPImage:CreateImageFile
		/// setting is present, non-empty and not "0". The file BCU_Rcp.txt sits beside this
		/// assembly and is overwritten as ASCII. Memory resources Part4 through Part8 are written
		/// segment by segment, decoding known segment headers and hex-dumping the rest, and every
		/// non-empty property table follows.
		/// </summary>
		private void CreateImageOutputFile(CreateImageContext ctxt, CreateImageData data)
		{
			string create = System.Configuration.ConfigurationSettings.AppSettings["RCPImage:CreateImageFile"];
			bool crtFile = forceCreateImageFile || ((create != null) && (create != "") && (create != "0"));

			if (!crtFile)
			{
				return;
			}

			// This is the location of this assembly, not of the caller used for the plugin lookup;
			// everything from the last backslash on is cut off.
			string sessionPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			sessionPath = sessionPath.Substring(0, sessionPath.LastIndexOf(@"\"));
			string filename=sessionPath + @"\BCU_Rcp.txt";
			Utilities.WriteLine(@"Info RCPImage/CreateImageOutputFile():"+filename);

			StreamWriter tw = new StreamWriter(filename, false, System.Text.Encoding.ASCII);
			try
			{
				tw.WriteLine(";");
				tw.WriteLine(@"; BCU-Output:");
				tw.WriteLine(@"; ===========");
				// Splits PhysAddress into 4, 4 and 8 bits, so 0x1203 prints as 1.2.3.
				tw.WriteLine(@"; Adresse = {0}.{1}.{2}", (data.PhysAddress >> 12) & 0x0F, (data.PhysAddress >> 8) & 0x0F, data.PhysAddress & 0x0FF);
				if (data.Product != null)
				{
					tw.WriteLine(@"; Produkt = {0}", data.Product.Name);
				}
				tw.WriteLine(";");
				tw.WriteLine();

				// Iterates the enum's numeric range, so every index from Part4 to Part8 is visited
				// and null slots are skipped.
				for (int i = (int)CreateImageContext.MemoryResourceIndex.Part4; 
					i <= (int)CreateImageContext.MemoryResourceIndex.Part8; 
					i++)
				{
					CreateImageContext.MemoryResource res = ctxt.MemResources[i];
					if (res != null)
					{
						tw.WriteLine();
						tw.WriteLine(";");
						string part = ((CreateImageContext.MemoryResourceIndex)i).ToString();
						tw.WriteLine(@"; Part {0}:", part);
						tw.WriteLine(@"; " + "======" + new string('=', part.Length));
						string[] PartPtrs = new string[] 
							{
								@"Init", 
								@"Main", 
								@"Save", 
								@"Param", 
								@"IOTab", 
								@"FctTab" 
							};

						// Bytes are read from res.CompiledData at the segment's BaseAddr minus the
						// resource's BaseAddr, plus the running offset x; max, taken from
						// AllocData(0), is where this segment's dump stops.
						for (uint y = 0; y < res.SegmentCount; y++)
						{
							CreateImageContext.Segment seg = res.GetSegment(y);
							if (seg != null && seg.HasData)
							{
								tw.WriteLine();
								tw.WriteLine(@"{0}: ; (offset: ${1:X4})", seg.SegmentId, seg.BaseAddr);
								uint max = seg.AllocData(0);
								uint x = 0;

								switch (seg.SegmentId)
								{
									case CreateImageContext.SegmentId.Pointer16Bit:
										// The first dword is the block's byte size, and the
										// entries follow from offset 4. Example: a size of 0x1C
										// (28) gives 28/4 - 1 = 6 pointers, named Init through
										// FctTab, while a seventh would print as Ptr_6.
										uint pbsizebyte = ExtractDWord(res.CompiledData, seg.BaseAddr - res.BaseAddr);
										uint pbsize = (pbsizebyte / 4) - 1; // ohne ApplicationVersion
										x = 4;
										tw.WriteLine(@"PtrBlock:	${0:X8} ; size in byte", pbsizebyte);
										for (uint z = 0; z < pbsize; z++)
										{
											uint pval = ExtractDWord(res.CompiledData, seg.BaseAddr - res.BaseAddr + x);
											string p;
											if( z < PartPtrs.Length )
											{
												p = PartPtrs[z];
											} 
											else
											{
												p = string.Format("Ptr_{0}", z);
											}
											tw.WriteLine(@"{0}Ptr:	${1:X8}", p, pval);
											x += 4;
										}
										break;

									case CreateImageContext.SegmentId.AddrTableLength:
										// A 16-bit count is followed by that many 16-bit entries;
										// a count of 3 moves x to 2 + 6 = 8, and the bytes from
										// there to max go to the trailing dump.
										ushort atsize = ExtractWord(res.CompiledData, seg.BaseAddr - res.BaseAddr);
										x = 2;
										tw.WriteLine(@"Count:	${0:X4}", atsize);
										for (uint z = 0; z < atsize; z++)
										{
											ushort aval = ExtractWord(res.CompiledData, seg.BaseAddr - res.BaseAddr + x);
											x += 2;
											tw.WriteLine(@"	${0:X4}", aval);
										}
										break;

									case CreateImageContext.SegmentId.SecurityKeyTable:
										// The key bytes come from the context's property store,
										// not from CompiledData, and only their first byte, the
										// count, is printed. Setting x to 1 leaves the rest of the
										// segment to the trailing dump; when the property is
										// missing, x stays 0 and the whole segment is dumped raw.
										object obj = ctxt.GetPropertyValue(1, 53);
										if (obj == null)
										{
											break;
										}
										byte[] objKeys = (byte[])obj;
										ushort count = objKeys[0];
										x = 1;
										tw.WriteLine(@"Count:	${0:X4}", count);
										break;

									case CreateImageContext.SegmentId.Association:
										ushort asize = ExtractWord(res.CompiledData, seg.BaseAddr - res.BaseAddr);
										x = 2;
										// Entry width follows the context flag: the short format
										// reads byte pairs (2 bytes per entry) and the long format
										// reads word pairs (4 bytes per entry).
										tw.WriteLine(@"Count:	${0:X4} ; {1} format", asize, ctxt.UseShortAssociationTableFormat ? "short" : "long");
										if (ctxt.UseShortAssociationTableFormat)
										{
											for (uint z = 0; z < asize; z++)
											{
												byte v1 = res.CompiledData[seg.BaseAddr - res.BaseAddr + x];
												byte v2 = res.CompiledData[seg.BaseAddr - res.BaseAddr + x + 1];
												x += 2;
												tw.WriteLine(@"	${0:X2} ${1:X2}", v1, v2);
											}
										}
										else
										{
											for (uint z = 0; z < asize; z++)
											{
												ushort v1 = ExtractWord(res.CompiledData, seg.BaseAddr - res.BaseAddr + x);
												ushort v2 = ExtractWord(res.CompiledData, seg.BaseAddr - res.BaseAddr + x + 2);
												x += 4;
												tw.WriteLine(@"	${0:X4} ${1:X4}", v1, v2);
											}
										}
										break;

									case CreateImageContext.SegmentId.MappingAttribute:
										// A count word is followed by two-byte entries, each
										// printed as two separate bytes.
										ushort lasize = ExtractWord(res.CompiledData, seg.BaseAddr - res.BaseAddr);
										x = 2;
										tw.WriteLine(@"Count:	${0:X4}", lasize);
										for (uint z = 0; z < lasize; z++)
										{
											tw.WriteLine(@"	${0:X2} ${1:X2}", res.CompiledData[seg.BaseAddr - res.BaseAddr + x], res.CompiledData[seg.BaseAddr - res.BaseAddr + x + 1]);
											x += 2;
										}
										break;

									case CreateImageContext.SegmentId.ManagementTable:
										// Each entry is five bytes, a big-endian dword and one
										// trailing byte, so a count of 2 advances x to 2 + 10 =
										// 12.
										ushort mtsize = ExtractWord(res.CompiledData, seg.BaseAddr - res.BaseAddr);
										x = 2;
										tw.WriteLine(@"Count:	${0:X4}", mtsize);
										for (uint z = 0; z < mtsize; z++)
										{
											uint mtprop = ExtractDWord(res.CompiledData, seg.BaseAddr - res.BaseAddr + x);
											tw.WriteLine(@"	${0:X8} ${1:X2}", mtprop, res.CompiledData[seg.BaseAddr - res.BaseAddr + x + 4]);
											x += (4 + 1);
										}
										break;

									case CreateImageContext.SegmentId.ApplicationParameter:
										// Dumps the whole segment byte by byte. Before each byte,
										// the function table is searched for an entry whose
										// ParamOffset equals x, and the first match starts a new
										// line labelled PARAM_p. Lines also wrap after 16 bytes
										// with a tab indent, and x ends at max, so the trailing
										// dump adds nothing.
										ushort fmax = ctxt.AllocFunctionTabEntries(0);
										ushort pl = 0;
										while (x < max)
										{
											for (ushort p = 0; p < fmax; p++)
											{
												if (x == ctxt.FunctionTable[p].ParamOffset)
												{
													if (pl > 0)
													{
														tw.WriteLine();
														pl = 0;
													}
													tw.Write(@"PARAM_{0}:	", p);
													break;
												}
											}
											if (pl >= 16)
											{
												tw.WriteLine();
												pl = 0;
												tw.Write(@"	");
											}
											if (pl > 0)
											{
												tw.Write(@" ");
											}
											tw.Write(@"{0:X2}", res.CompiledData[seg.BaseAddr - res.BaseAddr + x]);
											x++;
											pl++;
										}
										if (pl > 0)
										{
											tw.WriteLine();
										}
										break;

									default: 
										// Inside a switch, continue moves to the next segment of
										// the for loop, so an unrecognised segment gets only its
										// header line and no bytes.
										continue;
								}
								
								// Hex-dumps whatever the case left between x and max, 16 bytes per
								// tab-indented line.
								while (x < max)
								{
									tw.Write(@"	");
									for (uint z = 0; z < 16 && x < max; z++, x++)
									{
										if (z > 0)
										{
											tw.Write(@" ");
										}
										tw.Write(@"{0:X2}", res.CompiledData[seg.BaseAddr - res.BaseAddr + x]);
									}
									tw.WriteLine();
								}
							}
						}
					}
				}
				tw.WriteLine();

				#region write properties
				// Each property value must be a single boxed byte or a byte[], and any other type
				// makes the cast throw. Entries appear in Hashtable enumeration order, wrapped at
				// 16 bytes per line as above.
				for (int objnum = 0; objnum < ctxt.GetPropertyValueObjects(); objnum++)
				{
					System.Collections.Hashtable props = ctxt.GetPropertyValues(objnum);
					if (props != null && props.Count > 0)
					{
						tw.WriteLine();
						tw.WriteLine(@";");
						tw.WriteLine(@"; Property Values in Object#{0}:", objnum);
						tw.WriteLine(@"; ===============================");

						foreach (System.Collections.DictionaryEntry de in props)
						{
							tw.Write(@"PropId_{0}:	", de.Key);
							byte[] arr;
							if (de.Value is byte)
							{
								arr = new byte[1] { (byte)de.Value };
							}
							else
							{
								arr = (byte[])de.Value;
							}

							int pl = 0;
							for (int z = 0; z < arr.Length; z++, pl++)
							{
								if (pl >= 16)
								{
									tw.WriteLine();
									pl = 0;
									tw.Write(@"	");
								}
								if (pl > 0)
								{
									tw.Write(@" ");
								}
								tw.Write(@"{0:X2}", arr[z]);
							}
							if (pl > 0)
							{
								tw.WriteLine();
							}
						}
					}
				}
				#endregion

			}
			finally
			{
				// Closing in finally flushes and releases the file even when a cast or an index
				// throws partway through the listing.
				tw.Close();
			}
		}
	}
}
