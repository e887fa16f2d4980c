/*
 * Acts as a COM-exposed server object that a host fills step by step with device data and then
 * asks to build or refresh a binary device image. The host sets the plug-in version, addresses,
 * blob and group tree. Group data arrives bottom-up: sub groups staged in tempSubGroups are moved
 * into the next middle group, and staged middle groups into the next main group. Sub-group and
 * association calls also fill hashtables keyed by lower-case id text, or by group address in
 * update mode, and those maps go to the image builder. CreateRcpImage or CreateRcpImagePP produce
 * imageBuffer, which the host reads directly or through a temporary file that UpdateBlob and
 * GetUpdatedBlob also overwrite with a refreshed blob.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Collections;

namespace MELMENEX.RCPDeviceImage.RCPImageCommunication
{
    /// <summary>
    /// ClassInterfaceType.None exposes only the implemented interfaces to COM clients, with no
    /// generated class interface; the Guid here is the same value as RCPDeviceImageGuid, which
    /// COMRegister writes to the registry.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("RCPDeviceImage.RCPImageCommunication")]
    [Guid("317E934E-19A0-4abe-B624-8C812E6B0CF4")]
    public class RCPImageCommunication : IRCPImageCommunication, IClassFactory
    {
        #region IClassFactory

        // used to implement the IClassFactory interface explicitly
        IntPtr IClassFactory.CreateInstance(IntPtr pUnkOuter, ref Guid riid)
        {
            // Ignores pUnkOuter and riid and returns an IDispatch pointer for this instance rather
            // than a new object, so requests through this factory share the state held in the
            // fields below.
            return (Marshal.GetIDispatchForObject(this));
        }

        // used to implement the IClassFactory interface explicitly
        IntPtr IClassFactory.RemoteCreateInstance(ref Guid riid)
        {
            // Same as CreateInstance: the IDispatch of this same instance, whatever riid asks for.
            return (Marshal.GetIDispatchForObject(this));
        }

        // used to implement the IClassFactory interface explicitly
        void IClassFactory.LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock)
        {
        }

        // used to implement the IClassFactory interface explicitly
        void IClassFactory.RemoteLockServer([MarshalAs(UnmanagedType.Bool)] bool fLock)
        {
        }

        #endregion IClassFactory

        #region ComRegister Funktion

        // Diese Funktion wird aufgerufen, wenn die Klasse für COM-Interop registriert wird
        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void COMRegister(Type t)
        {
            // Referenz zur Assembly
            string tAssemblyFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // Lokale Registry öffnen
            RegistryKey registryKeyLocalMachine = Registry.LocalMachine;

            // Classes-Key für alle Benutzer öffnen
            RegistryKey registryKeyClasses = registryKeyLocalMachine.OpenSubKey("SOFTWARE\\Classes", true);
            // TheGuid-String mit {}
            string tAppID = "{" + RCPDeviceImageGuid.ToString() + "}";

            // Guid.ToString() gives the hyphenated form without braces, so tAppID adds them; the
            // key created below is SOFTWARE\Classes\CLSID\{guid} under HKLM, and its AppID value
            // is that same braced string.
            using (registryKeyClasses)
            {
                // CLSID erzeugen
                using (RegistryKey registryKeyCLSID = registryKeyClasses.CreateSubKey("CLSID\\" + tAppID))
                {
                    // AppID schreiben; der Wert ist der TheGuid-String mit {}
                    registryKeyCLSID.SetValue("AppID", tAppID);

                    // TheServerPath hängt am LocalServer32
                    RegistryKey registryKeyLocalServer32 = registryKeyCLSID.CreateSubKey("LocalServer32");
                    // The empty name sets the key's default value, which COM reads as the
                    // executable to start for an out-of-process server; here it is the full file
                    // path of this assembly.
                    registryKeyLocalServer32.SetValue("", tAssemblyFilePath);

                    // Der Pfad zur TheClassNameDLL hängt am InProcServer32
                    RegistryKey registryKeyInProcServer32 = registryKeyCLSID.OpenSubKey("InprocServer32", true);
                    // OpenSubKey returns null when the key is absent, so this step expects
                    // InprocServer32 to exist already; CodeBase is stored in the assembly's URI
                    // form rather than as a plain path.
                    registryKeyInProcServer32.SetValue("CodeBase", System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

                    // Registry-Keys wieder schließen
                    registryKeyInProcServer32.Close();
                    registryKeyLocalServer32.Close();
                }
                registryKeyClasses.Close();
            }
        }

        #endregion ComRegister Funktion

        /// <summary>
        /// Same value as the class's Guid attribute; COMRegister builds the CLSID key from it.
        /// </summary>
        private static Guid RCPDeviceImageGuid = new Guid("317E934E-19A0-4abe-B624-8C812E6B0CF4");

        /// <summary>
        /// Text before the first ';' of the string given to SetPlugInVersion, passed to the image
        /// builder and to GetUpdatedBlob.
        /// </summary>
        private string plugInVersion;
        /// <summary>
        /// Set by SetPhysAddress and read only by CreateImage, which narrows it to short.
        /// </summary>
        private int physAddress;
        private int groupAddressLevel;
        /// <summary>
        /// Starts at 0 so CreateImage has a value when SetDomainAddress is never called.
        /// </summary>
        private int domainAddress = 0;

        private System.Collections.ArrayList mainGroups;
        private System.Collections.ArrayList middleGroups;
        private System.Collections.ArrayList subGroups;
        /// <summary>
        /// Staging lists: SetSubGroups and SetSubGroups3 append to tempSubGroups, SetMiddleGroup
        /// moves them into a new middle group and clears the list, and SetMainGroup does the same
        /// with tempMiddleGroups, so children must be sent before their parent.
        /// </summary>
        protected internal System.Collections.ArrayList tempMiddleGroups = new ArrayList();
        protected internal System.Collections.ArrayList tempSubGroups = new ArrayList();
        protected internal System.Collections.ArrayList tempGuids = new ArrayList();

        /// <summary>
        /// The default value reports IsNull until SetDeviceBlobData with a non-empty array or
        /// SetDeviceBlobBytes runs; CreateImage treats IsNull as a first download.
        /// </summary>
        private System.Data.SqlTypes.SqlBinary deviceBlobData;

        protected internal MELMENEX.pp.ProductData.CreateImageContext createImageContext; // structure CREATEIMAGE_CONTEXT
        protected internal MELMENEX.pp.ProductData.CreateImageData createImageData; // structure CREATEIMAGE_DATA

        /// <summary>
        /// Built by CreateImage or CreateRcpImagePP, and set to null when CreateRcpImage catches an
        /// error.
        /// </summary>
        protected internal byte[] imageBuffer;
        protected internal int imageBufferSize;
        /// <summary>
        /// One file name in the system temp folder, shared by RcpImage, UpdateBlob and
        /// GetUpdatedBlob; each of these overwrites what the previous call wrote.
        /// </summary>
        private static string tempfilename = "rcpblob.tmp";

        /// <summary>
        /// Stored by SetImagCommData and passed only to the image builder in CreateRcpImagePP;
        /// CreateImage uses its own constants instead.
        /// </summary>
        protected internal short nManufacturer;
        protected internal int nAbsoluteImage;
        protected internal short nMinMaskVersion;
        protected internal short nMinMaskRevision;
        protected internal short nPhysAddress;
        protected internal short nDomainAddress;
        protected internal int nRepeaterPresent;

        /// <summary>
        /// subIndexMap and subNameMap are filled by SetSubGroups or SetSubGroups3 or replaced by
        /// SetImageActions; the association maps are filled by SetAssociations or SetAssociations3.
        /// Hashtable.Add throws on a duplicate key, so each key can be added once per object
        /// lifetime.
        /// </summary>
        private System.Collections.Hashtable subIndexMap;
        private System.Collections.Hashtable subNameMap;
        private System.Collections.Hashtable assMap;
        private System.Collections.Hashtable assSendMap;
        private System.Collections.Hashtable assAcknowledgeMap;

        /// <summary>
        /// Set by SetDatabaseHeaderCode, read back by GetCode and passed as the last argument of
        /// SetImagCommData in both image paths.
        /// </summary>
        protected internal int nDatabaseHeaderCode;
        /// <summary>
        /// Raw arrays from SetProduct and SetInnerProject, used by CreateRcpImagePP; a null
        /// InnerProj marks a first download there.
        /// </summary>
        private byte[] ProdBuf;
        private byte[] InnerProj;
        /// <summary>
        /// Set by SetUpdateBlobFlag; it has to be set before SetSubGroups or SetSubGroups3, because
        /// it decides whether the sub-group maps are keyed by group address or by lower-case id.
        /// </summary>
        private bool bUpdateBlob;

        #region property

        /// <summary>
        /// Created on first read, so callers never get null; the other list and map properties
        /// below follow the same pattern.
        /// </summary>
        public System.Collections.ArrayList MainGroups
        {
            get
            {
                if (mainGroups == null)
                {
                    mainGroups = new System.Collections.ArrayList();
                }
                return mainGroups;
            }
        }

        public System.Collections.ArrayList MiddleGroups
        {
            get
            {
                if (middleGroups == null)
                {
                    middleGroups = new System.Collections.ArrayList();
                }
                return middleGroups;
            }
        }

        public System.Collections.ArrayList SubGroups
        {
            get
            {
                if (subGroups == null)
                {
                    subGroups = new System.Collections.ArrayList();
                }
                return subGroups;
            }
        }

        /// <summary>
        /// Returns the struct by value; callers check IsNull to tell whether any blob was set.
        /// </summary>
        public System.Data.SqlTypes.SqlBinary BlobData
        {
            get { return deviceBlobData; }
        }

        /// <summary>
        /// Returns the value last given to SetDatabaseHeaderCode, or 0 if it was never called.
        /// </summary>
        public int GetCode()
        {
            return nDatabaseHeaderCode;
        }

        public System.Collections.Hashtable SubIndexMap
        {
            get
            {
                if (subIndexMap == null)
                {
                    subIndexMap = new System.Collections.Hashtable();
                }
                return subIndexMap;
            }
        }

        public System.Collections.Hashtable SubNameMap
        {
            get
            {
                if (subNameMap == null)
                {
                    subNameMap = new System.Collections.Hashtable();
                }
                return subNameMap;
            }
        }

        public System.Collections.Hashtable AssMap
        {
            get
            {
                if (assMap == null)
                {
                    assMap = new System.Collections.Hashtable();
                }
                return assMap;
            }
        }

        public System.Collections.Hashtable AssSendMap
        {
            get
            {
                if (assSendMap == null)
                {
                    assSendMap = new System.Collections.Hashtable();
                }
                return assSendMap;
            }
        }

        public System.Collections.Hashtable AssAcknowledgeMap
        {
            get
            {
                if (assAcknowledgeMap == null)
                {
                    assAcknowledgeMap = new System.Collections.Hashtable();
                }
                return assAcknowledgeMap;
            }
        }

        #endregion

        #region functions

        private void CreateImage()
        {
            // The tables are passed from the fields, not through the lazy properties, so a map
            // that was never filled reaches the builder as null.
            MELMENEX.rcp.RCPData.RCPImage.RCPImage image = new MELMENEX.rcp.RCPData.RCPImage.RCPImage();
            image.SetHost(plugInVersion);
            image.SetActionTab(this.subIndexMap, this.subNameMap);
            image.SetAssociationTab(this.assMap, this.assSendMap, this.assAcknowledgeMap);
            image.SetDownloadEvent(true);
            // An unset or empty blob leaves deviceBlobData null, so the builder is told this is
            // the first download.
            image.FirstDownload = deviceBlobData.IsNull;
            // Values stored by SetImagCommData are not used here; physAddress and domainAddress
            // are narrowed to short, so in the default unchecked context an address of 40000
            // becomes -25536.
            image.SetImagCommData(7, 0, 6064, 0, (short)physAddress, (short)domainAddress, 0, nDatabaseHeaderCode);

            object oInnerProj;
            // oInnerProj receives an out value that this method does not keep.
            imageBuffer = image.CreateImageETS(this.plugInVersion, this.deviceBlobData, out oInnerProj);
            // A null buffer from CreateImageETS throws here. CreateRcpImage catches it and
            // clears the image, so ImageSize is 0.
            imageBufferSize = imageBuffer.Length;

            // Logged only when non-empty; a zero-length buffer still sets ImageSize to 0.
            if (imageBufferSize > 0)
                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_CreateImage(): imageBuffer={0}.",
                                                                imageBufferSize.ToString()));
        }

        #endregion functions

        #region IRCPImageCommunication Members

        void IRCPImageCommunication.SetPlugInVersion(string version)
        {
            string[] ver = version.Split(';');
            plugInVersion = ver[0]; // e.g. '4.0.0.0'
            if (ver.Length > 1 && ver[1].Equals("0/31"))
                rcp.Controls.GroupAddress.ETS4MainExtend = true;

            string executingAssembly = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Builds the path <assembly folder><separator><ProjectName>.log and deletes that file
            // so the session starts a fresh log; a failed delete is ignored.
            string logFile = executingAssembly.Substring(0,executingAssembly.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + System.IO.Path.DirectorySeparatorChar + MELMENEX.pp.Utilities.Utilities.ProjectName + ".log";

            if (System.IO.File.Exists(logFile))
                try
                {
                    System.IO.File.Delete(logFile);
                }
                catch { }

            MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("[OperatingSystem Version: {0}]", 
                                           System.Environment.OSVersion.ToString () ));
            MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("[RCPDeviceImage Location: {0}]", executingAssembly));
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly);
            string filever =
                    fvi.FileMajorPart.ToString() + "." +
                    fvi.FileMinorPart.ToString() + "." +
                    fvi.FileBuildPart.ToString();

            MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("[RCPDeviceImage Version ({0})]: {1}", version, filever));
        }

        void IRCPImageCommunication.SetGroupAddressLevel(int addressLevel)
        {
            this.groupAddressLevel = addressLevel;
            MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetGroupAddressLevel() GroupAddressLevel={0}]",
                                                               addressLevel));
        }

        void IRCPImageCommunication.SetDeviceBlobData(object oBlobData)
        {
            // The cast throws InvalidCastException if the COM caller passes anything other than a
            // byte array; null passes through as null.
            byte[] blobData = (byte[])oBlobData;
            // Initialer Erstdownload, es existiert noch keine RCP-Daten.
            // Daher gibt es auch noch keine BLOB-Daten.
            if (blobData == null || blobData.Length == 0)
            {
                MELMENEX.pp.Utilities.Utilities.WriteLine("Info RCPImageCommunication_SetDeviceBlobData(): Blob is empty.");
                // Returns without touching deviceBlobData, so an earlier blob stays in place and
                // an unset one stays null.
                return;
            }

            deviceBlobData = new System.Data.SqlTypes.SqlBinary(blobData);

            if (oBlobData != null)
                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetDeviceBlobData(): BlobLength={0}.",
                                                                deviceBlobData.Length.ToString()));
        }

        void IRCPImageCommunication.SetDeviceBlobBytes(string tempFile, int bytesLength)
        {
            // A missing file throws here. ReadBytes returns fewer bytes than bytesLength if the
            // file is shorter, and an empty file gives an empty but non-null blob, unlike
            // SetDeviceBlobData.
            System.IO.FileStream fs = new System.IO.FileStream(tempFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
            byte[] blobData = br.ReadBytes(bytesLength);
            br.Close();
            fs.Close();

            deviceBlobData = new System.Data.SqlTypes.SqlBinary(blobData);

            MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetDeviceBlobData(): BlobLength={0}.",
                                                               deviceBlobData.Length.ToString()));
        }

        void IRCPImageCommunication.SetPhysAddress(int deviceAddress)
        {
            physAddress = deviceAddress;
            MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetPhysAddress() PhysAddress={0}",
                                                               deviceAddress));
        }

        void IRCPImageCommunication.UpdateBlob(out string updateBlobfile)
        {
            MELMENEX.pp.Utilities.Utilities.WriteLine("[UpdateBlob()...]");
            // Passes the current sub-group maps to InnerProject first, then asks it for a blob
            // built from plugInVersion and the stored blob.
            MELMENEX.rcp.RCPData.InnerProject.SetActualActions(this.subIndexMap, this.subNameMap);
            System.Data.SqlTypes.SqlBinary updateBlob = MELMENEX.rcp.RCPData.InnerProject.GetUpdatedBlob(plugInVersion, deviceBlobData);

            if (!deviceBlobData.IsNull && !updateBlob.IsNull)
                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_UpdateBlob(): " +
                                                               "old BlobLength={0}; new BlobLength={1}",
                                                                deviceBlobData.Length.ToString(),
                                                                updateBlob.Length.ToString()));

            // Value throws SqlNullValueException if GetUpdatedBlob returned a null SqlBinary, so
            // no file is written in that case.
            byte[] blobData = updateBlob.Value;
            // GetTempPath ends with a separator, so plain concatenation gives <temp>rcpblob.tmp;
            // the out parameter carries that path back to the COM caller.
            string updateBlobFileP = System.IO.Path.GetTempPath() + tempfilename;
            System.IO.FileStream fs = new System.IO.FileStream(updateBlobFileP, System.IO.FileMode.Create);
            System.IO.BinaryWriter br = new System.IO.BinaryWriter(fs);
            br.Write(blobData);
            br.Close();
            fs.Close();
            updateBlobfile = updateBlobFileP;
        }

        void IRCPImageCommunication.SetDomainAddress(int domainaddress)
        {
            this.domainAddress = domainaddress;
        }

        void IRCPImageCommunication.SetMainGroup(int id, short groupAddress, string mainGroupName, string mainGroupDescription, bool passThrough)
        {
            // Moves every middle group staged since the last SetMainGroup into this main group; a
            // null name becomes an empty string, while a null description stays null.
            MELMENEX.rcp.PlugInCommunication.ETS.MainGroup g = new MELMENEX.rcp.PlugInCommunication.ETS.MainGroup();
            g.id = id;
            g.address = groupAddress;
            g.name = mainGroupName == null ? "" : mainGroupName;
            g.description = mainGroupDescription;
            g.passThrough = passThrough;
            g.middleGroups = new ArrayList();

            foreach (MELMENEX.rcp.PlugInCommunication.ETS.MiddleGroup m in tempMiddleGroups)
            {
                g.middleGroups.Add(m);
            }
            this.MainGroups.Add(g);
            // Clearing after the copy means the next main group starts with no children; a main
            // group sent with nothing staged gets an empty list.
            tempMiddleGroups.Clear();
        }

        void IRCPImageCommunication.SetMiddleGroup(int mainGroupId, int id, short groupAddress, string middleGroupName, string middleGroupDescription, bool passThrough)
        {
            // Mirrors SetMainGroup one level down, taking every sub group staged since the last
            // SetMiddleGroup.
            MELMENEX.rcp.PlugInCommunication.ETS.MiddleGroup m = new MELMENEX.rcp.PlugInCommunication.ETS.MiddleGroup();
            m.id = id;
            m.mainGroupId = mainGroupId;
            m.address = groupAddress;
            m.name = middleGroupName == null ? "" : middleGroupName;
            m.description = middleGroupDescription;
            m.passThrough = passThrough;
            m.subGroups = new ArrayList();

            foreach (MELMENEX.rcp.PlugInCommunication.ETS.SubGroup s in tempSubGroups)
            {
                m.subGroups.Add(s);
            }
            tempMiddleGroups.Add(m);
            tempSubGroups.Clear();
        }

        void IRCPImageCommunication.SetSubGroups(int[] middleGroupId, int[] id, int[] address, string[] name, string[] description, short[] type, bool[] passThrough, bool[] central, int[] groupaddress, bool[] linkToExternal)
        {
            if (subIndexMap == null) subIndexMap = new System.Collections.Hashtable();
            if (subNameMap == null) subNameMap = new System.Collections.Hashtable();
            // The loop runs to middleGroupId.Length, so every other array must be at least that
            // long; otherwise IndexOutOfRangeException stops the loop partway, with earlier
            // entries already staged and mapped.
            for (int i = 0; i < middleGroupId.Length; i++)
            {
                MELMENEX.rcp.PlugInCommunication.ETS.SubGroup s = new MELMENEX.rcp.PlugInCommunication.ETS.SubGroup();
                s.id = id[i];
                s.middleGroupId = middleGroupId[i];
                s.address = address[i];
                s.name = name[i] == null ? "" : name[i];
                s.description = description[i];
                s.type = type[i];
                // A type of -1 marks a sub group with no associations; the same type value is also
                // stored as objectSize.
                s.HasAssociations = s.type != -1;
                s.passThrough = passThrough[i];
                s.central = central[i];
                s.groupAddress = groupaddress[i];
                s.objectSize = type[i];
                s.linkToExternalObject = linkToExternal[i];
                tempSubGroups.Add(s);

                // Update mode keys both maps by the int group address and stores the id and name.
                // Otherwise the key is the id as lower-case text and the value is the group
                // address or name. For example, id 12 with group address 2305 gives 2305→12 in
                // update mode and "12"→2305 otherwise.
                if (bUpdateBlob)
                {
                    subIndexMap.Add(s.groupAddress, s.id);
                    subNameMap.Add(s.groupAddress, s.name);
                }
                else
                {
                    subIndexMap.Add(s.id.ToString().ToLower(), s.groupAddress);
                    subNameMap.Add(s.id.ToString().ToLower(), s.name);
                }
                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetSubGroup(): " +
                                                                    "subGroup.id={0}; subGroup.address={1}.",
                                                                    s.id.ToString(),
                                                                    s.groupAddress.ToString() ));
            }
        }

        void IRCPImageCommunication.SetSubGroups3(int[] middleGroupId, string[] id, int[] address, string[] name, string[] description, short[] type, bool[] passThrough, bool[] central, int[] groupaddress, bool[] linkToExternal)
        {
            if (subIndexMap == null) subIndexMap = new System.Collections.Hashtable();
            if (subNameMap == null) subNameMap = new System.Collections.Hashtable();
            // Same flow as SetSubGroups but with string ids; lower-casing makes "AB" and "ab" the
            // same key, so the second Add throws.
            for (int i = 0; i < middleGroupId.Length; i++)
            {
                MELMENEX.rcp.PlugInCommunication.ETS.SubGroup s = new MELMENEX.rcp.PlugInCommunication.ETS.SubGroup();
                s.id = id[i];
                s.middleGroupId = middleGroupId[i];
                s.address = address[i];
                s.name = name[i] == null ? "" : name[i];
                s.description = description[i];
                s.type = type[i];
                s.HasAssociations = s.type != -1;
                s.passThrough = passThrough[i];
                s.central = central[i];
                s.groupAddress = groupaddress[i];
                s.objectSize = type[i];
                s.linkToExternalObject = linkToExternal[i];
                tempSubGroups.Add(s);

                if (bUpdateBlob)
                {
                    // In update mode the value is the lower-case id string, where SetSubGroups
                    // stores the int id.
                    subIndexMap.Add(s.groupAddress, s.id.ToString().ToLower());
                    subNameMap.Add(s.groupAddress, s.name);
                }
                else
                {
                    subIndexMap.Add(s.id.ToString().ToLower(), s.groupAddress);
                    subNameMap.Add(s.id.ToString().ToLower(), s.name);
                }
                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetSubGroup(): " +
                                                                    "subGroup.id={0}; subGroup.address={1}.",
                                                                    s.id.ToString(),
                                                                    s.groupAddress.ToString()));
            }
        }

        void IRCPImageCommunication.CreateRcpImage()
        {
            try
            {
                // Any exception from CreateImage, including one from a null builder buffer, is
                // shown in a message box and logged, and the image is cleared so that GetImage
                // returns null.
                CreateImage();
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                System.Diagnostics.Trace.WriteLine("Error RCPImageCommunication_CreateRcpImage():" + ex.Message);
                MELMENEX.pp.Utilities.Utilities.WriteLine(ex);
                imageBuffer = null;
                imageBufferSize = 0;
            }
        }

        void IRCPImageCommunication.GetImage(out object vImage)
        {
            // Hands back the buffer from the last build, or null if no build has run or the last
            // one failed.
            vImage = imageBuffer;
        }

        object IRCPImageCommunication.RcpImage
        {
            get
            {
                // Writes the current buffer to the shared temp file and returns the path instead
                // of the bytes; this overwrites any blob file written by UpdateBlob or
                // GetUpdatedBlob.
                string volImageFile = System.IO.Path.GetTempPath() + tempfilename;
                using (System.IO.FileStream fs = new System.IO.FileStream(volImageFile, System.IO.FileMode.Create))
                {
                    System.IO.BinaryWriter br = new System.IO.BinaryWriter(fs);
                    br.Write(imageBuffer);
                    br.Close();
                    fs.Close();
                }

                System.Diagnostics.Trace.WriteLine(String.Format("Info RCPImageCommunication_GetImage():{0}={1}",
                                                 volImageFile, imageBuffer.Length.ToString()));
                return (volImageFile);
            }
        }

        void IRCPImageCommunication.Exit()
        {
            MELMENEX.pp.Utilities.Utilities.WriteLine("Info RCPImageCommunication_Exit()");
            // Ends the message loop of the hidden dialog shown in Main, so ShowDialog returns and
            // the process can finish.
            System.Windows.Forms.Application.Exit();
        }

        int IRCPImageCommunication.ImageSize
        {
            // Set by CreateImage, and 0 after a failed CreateRcpImage. CreateRcpImagePP
            // does not update it.
            get { return imageBufferSize;}
        }

        void IRCPImageCommunication.CreateRcpImagePP(object objImageBuffer)
        {
            // Rebuilds the image from a caller-supplied buffer together with the stored product,
            // inner project, communication values and maps.
            byte[] imgBuffer = (byte[]) objImageBuffer;
            MELMENEX.rcp.RCPData.RCPImage.RCPImage image = new MELMENEX.rcp.RCPData.RCPImage.RCPImage();
            // Uses the values stored by SetImagCommData and SetDatabaseHeaderCode, so those calls
            // come first; fields never set are 0.
            image.SetImagCommData(nManufacturer, nAbsoluteImage, nMinMaskVersion, nMinMaskRevision, nPhysAddress, nDomainAddress, nRepeaterPresent, nDatabaseHeaderCode);
            image.SetInnerProject(this.InnerProj);
            image.SetProduct(this.ProdBuf);
            image.SetActionTab(this.subIndexMap, this.subNameMap);
            image.SetAssociationTab(this.subIndexMap, this.assSendMap, this.assAcknowledgeMap);
            image.SetDownloadEvent(true);
            // Unlike CreateImage, the first-download flag here depends on whether SetInnerProject
            // supplied an array.
            image.FirstDownload = this.InnerProj == null;
            // Exceptions from the builder are not caught here, unlike in CreateRcpImage, so they
            // reach the COM caller.
            imageBuffer = image.CreateImagePPWithBuffer(imgBuffer);
            if (imageBuffer != null && imageBuffer.Length > 0)
            {
                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_CreateRcpImagePP(): imageBuffer={0}.",
                                                                imageBuffer.Length.ToString()));
            }
        }

        void IRCPImageCommunication.SetImagCommData(short Manufacturer, int AbsoluteImage, short MinMaskVersion, short MinMaskRevision,
                                    short PhysAddress, short DomainAddress, int RepeaterPresent)
        {
            this.nManufacturer = Manufacturer;
            this.nAbsoluteImage = AbsoluteImage;
            this.nMinMaskVersion = MinMaskVersion;
            this.nMinMaskRevision = MinMaskRevision;
            this.nPhysAddress = PhysAddress;
            this.nDomainAddress = DomainAddress;
            this.nRepeaterPresent = RepeaterPresent;
        }

        void IRCPImageCommunication.SetInnerProject(object oInnerProject)
        {
            // A null argument leaves InnerProj null, which CreateRcpImagePP treats as a first
            // download.
            InnerProj = (byte[])oInnerProject;
            if (InnerProj != null)
            {
                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetInnerProject(): Length={0}.", InnerProj.Length));
            }
        }

        void IRCPImageCommunication.SetProduct(object oProduct)
        {
            ProdBuf = (byte[])oProduct;
        }

        /// <summary>
        /// Returns the assembly's directory with a trailing separator. For example, ...\bin\app.exe
        /// gives ...\bin\.
        /// </summary>
        void IRCPImageCommunication.RcpPath(out string rcppath)
        {
            string rcpdevimg = System.Reflection.Assembly.GetExecutingAssembly().Location;
            rcppath = rcpdevimg.Substring(0,rcpdevimg.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + System.IO.Path.DirectorySeparatorChar;
        }

        #region FOR SAVING BLOB AND IMAGE STATIC CODE
        void IRCPImageCommunication.SetDatabaseHeaderCode(int databaseCode)
        {
            this.nDatabaseHeaderCode = databaseCode;
        }

        /// <summary>
        /// Does the same work as UpdateBlob but returns the temp file path as a property value;
        /// both write the same file.
        /// </summary>
        object IRCPImageCommunication.GetUpdatedBlob
        {
            get
            {
                MELMENEX.rcp.RCPData.InnerProject.SetActualActions(this.subIndexMap, this.subNameMap);
                System.Data.SqlTypes.SqlBinary blobData = MELMENEX.rcp.RCPData.InnerProject.GetUpdatedBlob(plugInVersion, deviceBlobData);

                if (!blobData.IsNull)
                    MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_GetUpdatedBlob(): BlobLength={0}.",
                                                                blobData.Length.ToString()));

                // Reading Value on a null SqlBinary throws SqlNullValueException, so a null result
                // never reaches the file.
                byte[] data = blobData.Value;
                string blobFileP = System.IO.Path.GetTempPath() + tempfilename;
                System.IO.FileStream fs = new System.IO.FileStream(blobFileP, System.IO.FileMode.Create);
                System.IO.BinaryWriter br = new System.IO.BinaryWriter(fs);
                br.Write(data);
                br.Close();
                fs.Close();
                return blobFileP;
            }
        }

        void IRCPImageCommunication.SetAssociations(int[] subGroupId, int[] deviceCommObjectId, bool[] send, bool[] acknowledge)
        {
            // The maps are created on first use and then extended. All three share one key, the
            // sub group id as text, which matches the non-update keys of SetSubGroups; id 7
            // becomes "7".
            if (assMap == null) assMap = new System.Collections.Hashtable();
            if (assSendMap == null) assSendMap = new System.Collections.Hashtable();
            if (assAcknowledgeMap == null) assAcknowledgeMap = new System.Collections.Hashtable();
            for (int i = 0; i < subGroupId.Length; i++)
            {
                assMap.Add(subGroupId[i].ToString().ToLower(), deviceCommObjectId[i]);
                assSendMap.Add(subGroupId[i].ToString().ToLower(), send[i]);
                assAcknowledgeMap.Add(subGroupId[i].ToString().ToLower(), acknowledge[i]);

                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetAssociation({0}): : subGroupId={1}; deviceCommObjectId={2}.",
                                                                    i,
                                                                    subGroupId[i].ToString(),
                                                                    deviceCommObjectId[i].ToString()));
            }
        }

        void IRCPImageCommunication.SetAssociations3(string[] subGroupId, int[] deviceCommObjectId, bool[] send, bool[] acknowledge)
        {
            if (assMap == null) assMap = new System.Collections.Hashtable();
            if (assSendMap == null) assSendMap = new System.Collections.Hashtable();
            if (assAcknowledgeMap == null) assAcknowledgeMap = new System.Collections.Hashtable();
            for (int i = 0; i < subGroupId.Length; i++)
            {
                // Ids are lower-cased to match the keys SetSubGroups3 builds outside update mode;
                // two ids that differ only in case collide, and the second Add throws.
                assMap.Add(subGroupId[i].ToLower(), deviceCommObjectId[i]);
                assSendMap.Add(subGroupId[i].ToLower(), send[i]);
                assAcknowledgeMap.Add(subGroupId[i].ToLower(), acknowledge[i]);
                System.Diagnostics.Trace.WriteLine(String.Format("SetAssociation(): subGroupId={0}; deviceCommObjectId={1}.", 
                                                                    subGroupId[i],
                                                                    deviceCommObjectId[i].ToString()));

                MELMENEX.pp.Utilities.Utilities.WriteLine(String.Format("Info RCPImageCommunication_SetAssociation({0}): : subGroupId={1}; deviceCommObjectId={2}.",
                                                                    i,
                                                                    subGroupId[i],
                                                                    deviceCommObjectId[i].ToString()));
            }
        }

        void IRCPImageCommunication.SetImageActions(object addrs, object sends, object acks)
        {
            // Replaces these three maps with the caller's hashtables, leaving subNameMap and
            // assMap as they were; a non-Hashtable argument throws InvalidCastException, while
            // null clears the field.
            subIndexMap = (System.Collections.Hashtable) addrs;
            assSendMap = (System.Collections.Hashtable) sends;
            assAcknowledgeMap = (System.Collections.Hashtable) acks;
        }

        void IRCPImageCommunication.SetUpdateBlobFlag(int updateCode)
        {
            // Any non-zero code turns update mode on, such as 1 or -1, and 0 turns it off.
            bUpdateBlob = updateCode != 0;
        }
        #endregion
        #endregion IRCPImageCommunication Members
    }
}
