/*
 * Tests the smaller parts used by the image builder: the header code read from AdditionalData, the
 * product block, user symbols loaded from files, the sort order of the group classes and the
 * resource table.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using MELMENEX.pp.ProductData;
using MELMENEX.rcp.PlugInCommunication.ETS;
using MELMENEX.rcp.RCPTypes;
using Xunit;

namespace MELMENEX.Tests
{
    public class PartsTests
    {
        [Fact]
        public void DatabaseHeaderCodeDefaultsToSixAndIgnoresKeyCase()
        {
            MELMENEX.rcp.RCPImage.RCPImage image = new MELMENEX.rcp.RCPImage.RCPImage();
            // With no AdditionalData, the header code is 6.
            Assert.Equal(6, image.GetDatabaseHeaderCode(new CreateImageContext()));

            CreateImageContext ctxt = new CreateImageContext();
            // The entry under "rcpDATABASE" gives 9, while "Other" is passed over.
            ctxt.AdditionalData = new Hashtable { { "Other", "x" }, { "rcpDATABASE", (byte)9 } };
            Assert.Equal(9, image.GetDatabaseHeaderCode(ctxt));
        }

        [Fact]
        public void ProductDataDeserializesToTheSameProduct()
        {
            CreateImageData data = new CreateImageData();
            data.Product = new Product { Name = "Display 7" };
            // ProductData gives the BinaryFormatter form of data.Product, so Product must be
            // serializable for the round trip.
            byte[] block = new MELMENEX.rcp.RCPImage.RCPImage().ProductData(data);

            Product product = (Product)new BinaryFormatter().Deserialize(new MemoryStream(block));
            Assert.Equal("Display 7", product.Name);
        }

        [Fact]
        public void UserSymbolReadsItsFilesOrdersByIndexAndChanges()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(dir + "s1_light.bmp", new byte[] { 1, 2 });
            File.WriteAllBytes(dir + "s2_light.bmp", new byte[] { 3, 4, 5 });
            using (Bitmap preview = new Bitmap(4, 3))
            {
                // The files named s1_, s2_ and s3_ in front of the symbol name give the small, big
                // and preview images. The preview must be a real bitmap, because it is read back
                // as an image.
                preview.Save(dir + "s3_light.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
            }

            UserSymbol symbol = new UserSymbol(dir, "light.bmp", 5, UserSymbolType.User);
            Assert.Equal(new byte[] { 1, 2 }, symbol.SmallImage);
            Assert.Equal(new byte[] { 3, 4, 5 }, symbol.BigImage);
            Assert.Equal(4, symbol.PreviewImage.Width);

            ArrayList symbols = new ArrayList { symbol, new UserSymbol(2, null, null) };
            // Symbols sort by Index, so index 2 comes before 5 and BinarySearch finds the symbol
            // at position 1.
            symbols.Sort();
            Assert.Equal(2, ((UserSymbol)symbols[0]).Index);
            Assert.Equal(0, symbol.CompareTo(symbol));
            Assert.Equal(1, symbols.BinarySearch(symbol));

            symbol.ReferenceCount = 3;
            // ChangeMDS replaces both images and resets ReferenceCount to 0.
            symbol.ChangeMDS(9, new byte[] { 7 }, new byte[] { 8 });
            Assert.Equal(new byte[] { 7 }, symbol.SmallImage);
            Assert.Equal(new byte[] { 8 }, symbol.BigImage);
            Assert.Equal(0u, symbol.ReferenceCount);
            // The preview is disposed before the folder is deleted, because a bitmap can keep its
            // file open.
            symbol.PreviewImage.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void GroupsSortByAddressAndRefuseOtherTypes()
        {
            ArrayList subs = new ArrayList { new SubGroup { address = 5 }, new SubGroup { address = 3 } };
            ArrayList middles = new ArrayList { new MiddleGroup { address = 2 }, new MiddleGroup { address = 1 } };
            ArrayList mains = new ArrayList { new MainGroup { address = 9 }, new MainGroup { address = 0 } };
            subs.Sort();
            middles.Sort();
            mains.Sort();
            Assert.Equal(3, ((SubGroup)subs[0]).address);
            Assert.Equal(1, ((MiddleGroup)middles[0]).address);
            Assert.Equal(0, ((MainGroup)mains[0]).address);

            // Each group class sorts ascending by address, and comparing one with a different type
            // throws ArgumentException.
            Assert.Throws<ArgumentException>(() => ((IComparable)new SubGroup()).CompareTo(new MainGroup()));
            Assert.Throws<ArgumentException>(() => ((IComparable)new MiddleGroup()).CompareTo(new SubGroup()));
            Assert.Throws<ArgumentException>(() => ((IComparable)new MainGroup()).CompareTo("0"));
        }

        [Fact]
        public void ResourceFactoryFindsItsTextTable()
        {
            // The arguments create the set if needed and do not try parent cultures, so the
            // invariant table itself must be found.
            Assert.NotNull(MELMENEX.rcp.ResourceFactory.RManager.GetResourceSet(CultureInfo.InvariantCulture, true, false));
        }
    }
}
