/*
 * Tests the image server through its COM interface, and the plug-in's CreateImagePP, by comparing
 * the produced images byte for byte with expected records. Each test gets a fresh server from the
 * class factory, then sets group tree, associations, header values or a device blob before
 * building. Helpers assemble the expected pieces: image records, length-prefixed ASCII names and
 * XML device blobs. Several tests touch shared state: the log file beside the assembly, the static
 * ETS4MainExtend flag, keys under HKEY_LOCAL_MACHINE and the process's current directory.
 */
using System;
using System.Collections;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using MELMENEX.pp.ProductData;
using MELMENEX.rcp.PlugInCommunication.ETS;
using MELMENEX.rcp.RCPData;
using MELMENEX.RCPDeviceImage.RCPImageCommunication;
using Microsoft.Win32;
using Xunit;

namespace MELMENEX.Tests
{
    public class ImageServerTests
    {
        /// <summary>
        /// The server as COM hands it out: through its class factory, then back from the IDispatch pointer.
        /// </summary>
        static IRCPImageCommunication Server()
        {
            IClassFactory factory = new RCPImageCommunication();
            Guid iid = typeof(IRCPImageCommunication).GUID;
            return (IRCPImageCommunication)Marshal.GetObjectForIUnknown(factory.CreateInstance(IntPtr.Zero, ref iid));
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// The name's length goes first as one byte: Text("Blind") is six bytes, a 5 followed by
        /// the letters.
        /// </summary>
        static byte[] Text(string text)
        {
            return Concat(new byte[] { (byte)text.Length }, Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// The record follows the stub's SaveImage layout: one index byte, then base address and
        /// length as four bytes each in BitConverter's machine byte order, then the data. On a
        /// little-endian machine, Record(4, 0x4000, {1,2,3}) gives 04 00 40 00 00 03 00 00 00 01 02
        /// 03.
        /// </summary>
        static byte[] Record(byte index, uint baseAddr, byte[] data)
        {
            return Concat(new byte[] { index }, BitConverter.GetBytes(baseAddr), BitConverter.GetBytes(data.Length), data);
        }

        static void SetTwoSubGroups(IRCPImageCommunication server, object[] ids)
        {
            int[] middle = { 1, 1 };
            int[] address = { 2, 1 };
            string[] names = { "Light", "Blind" };
            string[] descriptions = { "", "" };
            short[] type = { 1, 1 };
            bool[] flags = { false, false };
            int[] groupAddresses = { 0x0A02, 0x0901 };
            // String ids go to SetSubGroups3, and any other ids are cast to int for SetSubGroups.
            // Both sub groups sit in middle group 1, with addresses 2 and 1 and group addresses
            // 0x0A02 ("Light") and 0x0901 ("Blind").
            if (ids is string[])
                server.SetSubGroups3(middle, (string[])ids, address, names, descriptions, type, flags, flags, groupAddresses, flags);
            else
                server.SetSubGroups(middle, ids.Cast<int>().ToArray(), address, names, descriptions, type, flags, flags, groupAddresses, flags);
        }

        static byte[] InnerProjectBlob(string actionId, int groupAddress)
        {
            // The blob holds one action named "old" with the given id and group address, and its
            // host stays null.
            InnerProject project = new InnerProject();
            project.actions = new[] { new MELMENEX.rcp.PlugInCommunication.PP.Action { id = actionId, groupAddress = groupAddress, name = "old" } };
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(typeof(InnerProject)).Serialize(stream, project);
            return stream.ToArray();
        }

        static string TempFile(byte[] bytes)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, bytes);
            return file;
        }

        /// <summary>
        /// Runs code that shows a message box, and closes the box as a user would.
        /// </summary>
        static void ClosingMessageBoxes(Action action)
        {
            // A Windows Forms timer only ticks while a message loop runs, such as the loop of a
            // modal box shown by action. On each tick it closes every form in
            // Application.OpenForms. ToArray copies the list first, because closing a form removes
            // it from OpenForms.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
                    form.Close();
            };
            timer.Start();
            action();
            timer.Dispose();
        }

        [Fact]
        public void SetPlugInVersionStartsANewLogAndReadsTheMainGroupRange()
        {
            string log = Path.Combine(Path.GetDirectoryName(typeof(RCPImageCommunication).Assembly.Location), MELMENEX.pp.Utilities.Utilities.ProjectName + ".log");
            // An earlier line is written first, so the test can see that SetPlugInVersion starts
            // the log afresh. The flag is static and shared by all tests, so it is reset before
            // the call.
            MELMENEX.pp.Utilities.Utilities.WriteLine("line of an earlier session");
            MELMENEX.rcp.Controls.GroupAddress.ETS4MainExtend = false;
            Server().SetPlugInVersion("4.0.0.0;0/31");

            Assert.True(MELMENEX.rcp.Controls.GroupAddress.ETS4MainExtend);
            string text = File.ReadAllText(log);
            Assert.DoesNotContain("line of an earlier session", text);
            Assert.Contains("[RCPDeviceImage Version (4.0.0.0;0/31)]: 1.0.0", text);
        }

        [Fact]
        public void RcpPathIsTheServersFolder()
        {
            string path;
            Server().RcpPath(out path);
            // The folder is returned with a trailing separator.
            Assert.Equal(Path.GetDirectoryName(typeof(RCPImageCommunication).Assembly.Location) + Path.DirectorySeparatorChar, path);
        }

        [Fact]
        public void COMRegisterWritesTheServersKeys()
        {
            string clsid = "SOFTWARE\\Classes\\CLSID\\{" + typeof(RCPImageCommunication).GUID.ToString() + "}";
            // COMRegister writes into InprocServer32, so the key is created first. The finally
            // block removes the whole CLSID tree, even when an assertion fails.
            Registry.LocalMachine.CreateSubKey(clsid + "\\InprocServer32").Close();
            try
            {
                RCPImageCommunication.COMRegister(typeof(RCPImageCommunication));
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(clsid))
                {
                    Assert.Equal("{317e934e-19a0-4abe-b624-8c812e6b0cf4}", key.GetValue("AppID"));
                    Assert.Equal(typeof(RCPImageCommunication).Assembly.Location, key.OpenSubKey("LocalServer32").GetValue(""));
                    Assert.Equal(typeof(RCPImageCommunication).Assembly.CodeBase, key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(clsid);
            }
        }

        [Fact]
        public void GroupTreeCollectsSubGroupsIntoMiddleAndMainGroups()
        {
            IRCPImageCommunication server = Server();
            // The cast to the class reaches MainGroups, which the three Set calls fill in.
            RCPImageCommunication communication = (RCPImageCommunication)server;
            SetTwoSubGroups(server, new object[] { 11, 12 });
            server.SetMiddleGroup(1, 1, 2, "Floor", "", false);
            server.SetMainGroup(1, 3, "House", "", false);

            MainGroup main = (MainGroup)Assert.Single(communication.MainGroups);
            Assert.Equal("House", main.name);
            MiddleGroup middle = (MiddleGroup)Assert.Single(main.middleGroups);
            Assert.Equal("Floor", middle.name);
            Assert.Equal(new object[] { 11, 12 }, middle.subGroups.Cast<SubGroup>().Select(s => s.id).ToArray());
        }

        [Fact]
        public void CreateRcpImageBuildsTheDatabaseBlock()
        {
            IRCPImageCommunication server = Server();
            server.SetPhysAddress(0x1203);
            SetTwoSubGroups(server, new object[] { 11, 12 });
            server.SetAssociations(new[] { 11 }, new[] { 3 }, new[] { true }, new[] { false });
            server.CreateRcpImage();

            // The tables start with the sub group count as two big-endian bytes, 0,2. Each sub
            // group follows as its group address and its name, in ascending group address order,
            // so Blind (0x0901) comes before Light (0x0A02). The association part comes last.
            byte[] tables = Concat(new byte[] { 0, 2, 0x09, 0x01 }, Text("Blind"), new byte[] { 0x0A, 0x02 }, Text("Light"),
                new byte[] { 0, 1, 1, 0, 3, 0x01 });
            // The physical address 0x1203 appears big-endian at bytes 7 and 8 of the header.
            byte[] header = { 0, 0, 7, 0x17, 0xB0, 0, 0, 0x12, 0x03, 0, 0 };
            // Without a blob, the byte after the header is 0x0C and the block ends in eight zero
            // bytes.
            byte[] expected = Record(0, 0, Concat(header, new byte[] { 0x0C, 0 }, tables, new byte[8]));
            object image;
            server.GetImage(out image);
            Assert.Equal(expected, (byte[])image);
            Assert.Equal(expected.Length, server.ImageSize);
            Assert.Equal(expected, File.ReadAllBytes((string)server.RcpImage));

            // The blob's action has id "11" and group address 0x0A02, the same as the first sub
            // group.
            byte[] blob = InnerProjectBlob("11", 0x0A02);
            server = Server();
            server.SetPhysAddress(0x1203);
            SetTwoSubGroups(server, new object[] { 11, 12 });
            server.SetAssociations(new[] { 11 }, new[] { 3 }, new[] { true }, new[] { false });
            server.SetDeviceBlobBytes(TempFile(blob), blob.Length);
            server.CreateRcpImage();
            server.GetImage(out image);
            // The blob length goes in as four big-endian bytes, with the top two fixed at zero. A
            // 300-byte blob, for example, gives 0,0,1,0x2C.
            byte[] blobLength = { 0, 0, (byte)(blob.Length >> 8), (byte)blob.Length };
            // With a blob, the byte after the header is 0x04, and the length, the blob and four
            // zero bytes replace the eight zeros.
            Assert.Equal(Record(0, 0, Concat(header, new byte[] { 0x04, 0 }, tables, blobLength, blob, new byte[4])), (byte[])image);

            // This reuses the server that just built an image. A blob that is not XML makes
            // CreateRcpImage show a message box, and afterwards no image is left: GetImage gives
            // null and ImageSize is 0.
            byte[] notAProject = Encoding.ASCII.GetBytes("not a project");
            server.SetDeviceBlobBytes(TempFile(notAProject), notAProject.Length);
            ClosingMessageBoxes(server.CreateRcpImage);
            server.GetImage(out image);
            Assert.Null(image);
            Assert.Equal(0, server.ImageSize);
        }

        [Fact]
        public void CreateRcpImagePPKeepsTheRawRecordsAndAddsTheBlock()
        {
            IRCPImageCommunication server = Server();
            server.SetImagCommData(5, 1, 0x0705, 2, 0x1104, 0, 0);
            server.SetDatabaseHeaderCode(6);
            server.SetInnerProject(new byte[] { 0xAA, 0xBB });
            server.SetProduct(new byte[] { 0xCC });
            server.SetImageActions(new Hashtable { { "{g1}", 0x0801 } }, new Hashtable { { "{g1}", true } }, new Hashtable { { "{g1}", true } });
            byte[] part4 = Record(4, 0x4000, new byte[] { 1, 2, 3 });
            // The raw part 4 record is kept unchanged after the new record 0.
            server.CreateRcpImagePP(part4);

            // The block starts with header code 6 and carries the SetImagCommData values
            // big-endian (0x0705 as 07 05). Next come the action for 0x0801, then the inner
            // project as a four-byte length 2 with AA BB, then the product as length 1 with CC.
            byte[] block = { 6, 0, 5, 0x07, 0x05, 0, 2, 0x11, 0x04, 0, 0, 0x05, 0,
                0, 1, 0x08, 0x01, 0,
                0, 1, 0, 0x08, 0x01, 0x03,
                0, 0, 0, 2, 0xAA, 0xBB,
                0, 0, 0, 1, 0xCC };
            object image;
            server.GetImage(out image);
            Assert.Equal(Concat(Record(0, 0, block), part4), (byte[])image);
        }

        [Fact]
        public void UpdateBlobTakesIdAndNameOfTheSubGroupWithTheActionsGroupAddress()
        {
            IRCPImageCommunication server = Server();
            // Flag 1 makes the server look actions up by group address. The blob's 0x0901 matches
            // the second sub group, so the action takes its id in lower case, "sub-b", and its
            // name "Blind".
            server.SetUpdateBlobFlag(1);
            SetTwoSubGroups(server, new[] { "Sub-A", "Sub-B" });
            byte[] blob = InnerProjectBlob("old", 0x0901);
            server.SetDeviceBlobBytes(TempFile(blob), blob.Length);
            string file;
            server.UpdateBlob(out file);

            InnerProject project = (InnerProject)new XmlSerializer(typeof(InnerProject)).Deserialize(new MemoryStream(File.ReadAllBytes(file)));
            Assert.Equal("sub-b", project.actions[0].id);
            Assert.Equal("Blind", project.actions[0].name);
        }

        [Fact]
        public void RepeatedSubGroupIdsAndMissingBlobThrow()
        {
            Assert.Throws<ArgumentException>(() => SetTwoSubGroups(Server(), new object[] { 11, 11 }));
            // "AB" and "ab" count as the same id, just as 11 and 11 do.
            Assert.Throws<ArgumentException>(() => SetTwoSubGroups(Server(), new[] { "AB", "ab" }));
            string file;
            // With no device blob set, UpdateBlob throws SqlNullValueException.
            Assert.Throws<SqlNullValueException>(() => Server().UpdateBlob(out file));
        }

        [Fact]
        public void PlugInCreateImagePPPutsTheBlockIntoTheContext()
        {
            CreateImageContext ctxt = new CreateImageContext();
            ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part4] = new CreateImageContext.MemoryResource { BaseAddr = 0x4000, CompiledData = new byte[] { 1, 2, 3 } };
            CreateImageData data = new CreateImageData();
            data.PhysAddress = 0x1203;
            data.InnerProject = SqlBinary.Null;
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            data.Actions = new[]
            {
                new CreateImageData.ActionData { ExternalAddressID = first, GroupAddress = 0x0A02, GroupSpeaker = true },
                new CreateImageData.ActionData { ExternalAddressID = second, GroupAddress = 0x0901 },
            };
            // The runner works in build/tests; a host runs from / (see design.md).
            string folder = Directory.GetCurrentDirectory();
            // The current directory is switched to / only for the call and then put back.
            Directory.SetCurrentDirectory("/");
            new MELMENEX.rcp.RCPImage.RCPImage().CreateImagePP(ctxt, data, new ChangeHint());
            Directory.SetCurrentDirectory(folder);

            // ActionData has no name, so each sub group's name is just a zero length byte. The
            // actions follow in ascending group address order, and with InnerProject null the
            // block ends in eight zeros, as in the ETS case.
            byte[] block = { 6, 0, 0, 0, 0, 0, 0, 0x12, 0x03, 0, 0, 0x0C, 0,
                0, 2, 0x09, 0x01, 0, 0x0A, 0x02, 0,
                0, 2, 0, 0x09, 0x01, 0x01, 1, 0x0A, 0x02, 0x03,
                0, 0, 0, 0, 0, 0, 0, 0 };
            Assert.Equal(block, ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part0].CompiledData);
            Assert.Equal(new byte[] { 1, 2, 3 }, ctxt.MemResources[(int)CreateImageContext.MemoryResourceIndex.Part4].CompiledData);
        }
    }
}
