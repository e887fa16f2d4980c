/*
 * Builds a projected device image through PPToolB.dll and stores it in the context.
 * CreateToolBImage loads the library from a plugin folder beside the bin folder and sends the
 * image settings. It then sends the inner project, the actions, a code value, an
 * additional-property string and the remaining AdditionalData entries. Finally it asks NewImage
 * for the result and saves non-empty bytes under the ProjectedImage key of ctxt.AdditionalData.
 * The helper methods read their values from that same AdditionalData table.
 */
using System;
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
	public class ToolBImage
	{
		#region imported DLL functions

		#region kernel32
		/// <summary>
		/// Loading PPToolB.dll by full path makes the module available under its name for the
		/// PPToolB imports below, and FreeLibrary releases that reference at the end.
		/// </summary>
		[DllImport("kernel32")]
		public static extern int LoadLibrary(string lpLibFileName);
		[DllImport("kernel32")]
		public static extern bool FreeLibrary(int hLibModule);
		[DllImport("kernel32",CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern int GetProcAddress(int hModule, string lpProcName);
		#endregion

		#region user32
		[DllImport("user32.dll")]
		public static extern int SetCursor(int hCursor);
		[DllImport("user32.dll")]
		public static extern int LoadCursorFromFile(string file);
		#endregion 

		#region PPToolB
		/// <summary>
		/// All PPToolB entry points return bool success flags, which CreateToolBImage folds into
		/// result.
		/// </summary>
		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern bool SetImageData(
			int  manufacturer, 
			bool absoluteImage, 
			int  minMaskVersion, 
			int  minMaskRevision, 
			int  physAddress, 
			int  domainAddress,
			bool repeaterPresent);
		
		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern bool SetApplicationProgramID(
			int deviceType0,
			short version_0,
			int deviceType1,
			short version_1);

		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern  bool SetInnerProject(
			byte[] pInnerProject,
			int cbSize);

		/// <summary>
		/// Takes five parallel lists whose items at the same index describe one action.
		/// </summary>
		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern  bool SetActions(
			object guidExternal,
			object guidInternal, 
			object groupAddress,
			object send,
			object groupSpeaker);
		
		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern  bool SetCode(int Code);
		
		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Ansi,SetLastError=true)]
		protected static extern  bool AdditionalProperty(string properties);
		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
		protected static extern  bool NewImage(out object pOutImage);
	
		[DllImport("PPToolB.dll",CallingConvention=CallingConvention.StdCall,CharSet=System.Runtime.InteropServices.CharSet.Ansi,SetLastError=true)]
		protected static extern  bool SetAdditionalParameter(
			string paramName,
			string paramValue);
		#endregion

		#endregion
		
		public ToolBImage()
		{
		}

		/// <summary>
		/// Shows a busy cursor, loads the plugin, pushes all inputs and collects the new image. The
		/// cursor is restored and the library freed on both the early-stop path and the normal
		/// path.
		/// </summary>
		public void CreateToolBImage(CreateImageContext ctxt, CreateImageData data, ChangeHint hint)
		{
			#region set cursors
			Cursor previousCursor = Cursor.Current;
			// Uses %windir%\Cursors\hourgla3.ani; a zero handle means the file could not be
			// loaded, and the WinForms wait cursor is used instead.
			int cursor = LoadCursorFromFile(
				System.IO.Path.Combine(
				System.Environment.GetEnvironmentVariable("windir"), 
				@"Cursors\hourgla3.ani"));
			
			if (cursor != 0) 
			{
				SetCursor(cursor);
			} 
			else 
			{
				Cursor.Current = Cursors.WaitCursor;
			}
			#endregion

			#region build path to dll and call it
			
			string pathDLLToolB = System.Reflection.Assembly.GetExecutingAssembly().Location.ToLower();
			
			// Cuts the lowercased path at its last \bin and appends plugin\PPToolB.dll, so
			// c:\app\bin\debug\x.dll gives c:\app\plugin\pptoolb.dll. Without a \bin segment,
			// LastIndexOf returns -1 and Substring throws.
			pathDLLToolB = System.IO.Path.Combine(pathDLLToolB.Substring(0, pathDLLToolB.LastIndexOf("\\bin")),@"plugin\PPToolB.dll");
			
			// call dll
			int hPPToolB = LoadLibrary(pathDLLToolB);
			#endregion

			#region imported image functions
			if (hPPToolB != 0) 
			{
				#region set image data
				bool result = SetImageData(
				   data.Manufacturer, 
			       data.AbsoluteImage, 
			       data.MinMaskVersion, 
			       data.MinMaskRevision, 
			       data.PhysAddress, 
			       data.DomainAddress,
			       data.RepeaterPresent);
				
				// If the first call fails, nothing else is sent and the library is freed.
				if (!result)
				{
					Cursor.Current = previousCursor;
					FreeLibrary(hPPToolB);
					return;
				}
				#endregion 

				// An empty but non-null SqlBinary is still sent here, with a length of 0.
				byte[] dataInnerProject = InnerProjectData(data);
				if (dataInnerProject != null) 
				{
					// On bool, &= evaluates the right side every time, so later calls still run
					// after an earlier one returned false.
					result &= SetInnerProject(dataInnerProject, dataInnerProject.Length);
				}

				// set actions
				if (dataInnerProject != null && data.Actions != null) 
				{
					// Every action adds one item to each list, including repeats of the same
					// external id, and the send flag is always true.
					ArrayList Addrids = new ArrayList();
					ArrayList AddrIntAddrs = new ArrayList();
					ArrayList AddrTelegramAddrs = new ArrayList();
					ArrayList AddrTelegramSends = new ArrayList();
					ArrayList AddrSpeakers = new ArrayList();
					for (int x=0;x<data.Actions.Length;x++) 
					{
						CreateImageData.ActionData adata = data.Actions[x];
						string id = "{" + adata.ExternalAddressID.ToString().ToLower() + "}";
						Addrids.Add(id);
						AddrIntAddrs.Add(adata.InternalAddress);
						AddrTelegramAddrs.Add(adata.GroupAddress);
						AddrTelegramSends.Add(true);
						AddrSpeakers.Add(adata.GroupSpeaker);
					}
					result &= SetActions(Addrids, AddrIntAddrs, AddrTelegramAddrs, AddrTelegramSends, AddrSpeakers);
				}
				

				// The code, the additional-property string and the remaining AdditionalData
				// entries are all sent before NewImage.
				result &= SetCode(GetCode(ctxt));
				result &= AdditionalProperty(GetAdditionalProperty(ctxt));
				result &= SetAdditionalParameter(ctxt);

				// create image
				object pOutImage;
				result &= NewImage(out pOutImage);
				// The out value is cast to byte[]; a null or empty array leaves AdditionalData
				// untouched.
				byte[] projectedImage = (byte[])pOutImage;
				if (projectedImage != null && projectedImage.Length > 0)
				{
					// Creates AdditionalData when it is missing so the image can be stored; an
					// existing ProjectedImage entry is replaced.
					if (ctxt.AdditionalData == null)
					{
						ctxt.AdditionalData = new Hashtable();
					} 
					Hashtable additionalData = (Hashtable)ctxt.AdditionalData;
					if(additionalData.ContainsKey(@"ProjectedImage")) 
					{
						additionalData[@"ProjectedImage"] = projectedImage;
					}
					else 
					{
						additionalData.Add(@"ProjectedImage", projectedImage);
					}
				}
				Cursor.Current = previousCursor;
				FreeLibrary(hPPToolB);
			} 
			else
			{
				MessageBox.Show("Failed to load pptoolb.dll.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			#endregion
		}

		/// <summary>
		/// Returns the bytes of a non-null SqlBinary inner project, even an empty array; any other
		/// type or a null value gives null.
		/// </summary>
		protected byte[] InnerProjectData(CreateImageData data)
		{
			if (data.InnerProject != null) 
			{
				if (data.InnerProject.GetType().Equals(typeof(SqlBinary))) 
				{
					SqlBinary eRoot = (SqlBinary)data.InnerProject;
					if (!eRoot.IsNull) 
					{
						return eRoot.Value;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns 1 unless AdditionalData has the exact key RCPDatabase. The Hashtable lookup here
		/// is case-sensitive, and the value must be a boxed byte or the cast throws.
		/// </summary>
		protected int GetCode(CreateImageContext ctxt)
		{
			int retval = 1;
			if (ctxt.AdditionalData != null)
			{
				Hashtable additionalData = (Hashtable)ctxt.AdditionalData;
				if (additionalData.Count > 0)
				{
					if (additionalData.ContainsKey(@"RCPDatabase")) 
					{
						retval = ((byte)additionalData[@"RCPDatabase"]) & 0xFF;
					}
				}
			}
			return retval;
		}

		/// <summary>
		/// Returns an empty string when the AdditionalProperty key is absent; a non-string value
		/// makes the cast throw.
		/// </summary>
		protected string GetAdditionalProperty(CreateImageContext ctxt)
		{
			string additionalProperty = "";
			if (ctxt.AdditionalData != null)
			{
				Hashtable additionalData = (Hashtable)ctxt.AdditionalData;
				if (additionalData.Count > 0)
				{
					if (additionalData.ContainsKey(@"AdditionalProperty")) 
					{
						additionalProperty = (string)additionalData[@"AdditionalProperty"];
					}
				}
			}
			return additionalProperty;
		}

		/// <summary>
		/// Forwards every AdditionalData entry except rcpdatabase and additionalproperty, compared
		/// in any casing, as name/value strings through the two-string import. The returned flag
		/// reflects only the last forwarded call, or is true when nothing is forwarded.
		/// </summary>
		protected bool SetAdditionalParameter(CreateImageContext ctxt)
		{
			bool retVal = true;
			if (ctxt.AdditionalData != null)
			{
				Hashtable additionalData = (Hashtable)ctxt.AdditionalData;
				if (additionalData.Count > 0)
				{
					IDictionaryEnumerator ide = additionalData.GetEnumerator();
					while (ide.MoveNext())
					{
						if (!ide.Key.ToString().ToLower().Equals(@"rcpdatabase")
							&& !ide.Key.ToString().ToLower().Equals(@"additionalproperty"))
						{
							retVal = SetAdditionalParameter(ide.Key.ToString(), ide.Value.ToString());
						}
					}
				}
			}
			return retVal;
		}
	}
}
