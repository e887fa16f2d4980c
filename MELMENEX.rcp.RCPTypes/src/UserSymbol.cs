/*
 * Holds one symbol's image data: small and big images as raw byte arrays, a decoded preview image
 * and a reference counter. The file-based constructor builds three paths from a directory prefix
 * and the file name with the prefixes s1_, s2_ and s3_, and reads them. A null file name instead
 * loads an embedded default bitmap from the calling assembly. The byte-array constructor creates a
 * Manufacturer symbol straight from supplied data, without a preview. Instances sort by Index
 * through CompareTo.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;

namespace MELMENEX.rcp.RCPTypes
{
    public enum UserSymbolType { User = 0, Manufacturer}; 

    [Serializable]
    public class UserSymbol : IComparable 
    {
        private string fileName;
        private UInt16 index;
        private byte[] smallImage;
        private byte[] bigImage;
        private Image previewImage;
        /// <summary>
        /// The public setter allows outside code to change it; this class itself only sets it to
        /// zero.
        /// </summary>
        private uint referenceCount;


        public UserSymbol(string symbolDir, string fileName, UInt16 index, UserSymbolType userSymbolType)
        {
            this.fileName = fileName;
            this.index = index;
            this.UserSymbolType = userSymbolType;

            // A null file name skips every file read, so smallImage and bigImage stay null and
            // only the preview is set.
            if (fileName == null) // Default symbol is hard coded
            {
                // GetCallingAssembly returns the assembly of the method that called this
                // constructor, so the named resource has to be embedded there.
                Assembly a = Assembly.GetCallingAssembly();
                previewImage = Image.FromStream(a.GetManifestResourceStream("MELMENEX.rcp.RCPData.bmp.DefaultSymbol.bmp"));
            }
            else
            {
                // symbolDir is joined by plain concatenation, so it needs a trailing separator;
                // for example "C:\sym\" and "a.bmp" give "C:\sym\s1_a.bmp". FileMode.Open throws
                // if the file is missing.
                using (FileStream file = new FileStream(SmallFileName(symbolDir), FileMode.Open))
                {
                    BinaryReader reader = new BinaryReader(file);
                    // The length is cast to int, and ReadBytes copies the whole file into one
                    // array.
                    smallImage = reader.ReadBytes((int)file.Length);
                    reader.Close();
                    file.Close();
                }

                using (FileStream file = new FileStream(BigFileName(symbolDir), FileMode.Open))
                {
                    BinaryReader reader = new BinaryReader(file);
                    bigImage = reader.ReadBytes((int)file.Length);
                    reader.Close();
                    file.Close();
                }

                // Read into memory, so the preview file is not locked while the image is alive.
                previewImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(PreviewFileName(symbolDir))));
            }

            referenceCount = 0;
        }

        /// <summary>
        /// fileName and previewImage stay null, and referenceCount keeps its default of 0.
        /// </summary>
        public UserSymbol(UInt16 index, byte[] smallImage, byte[] bigImage)
        {
            this.index = index;
            this.UserSymbolType = UserSymbolType.Manufacturer;
            this.smallImage = smallImage;
            this.bigImage = bigImage;
        }

        public void ChangeMDS(UInt16 index, byte[] smallImage, byte[] bigImage)
        {
            // Replaces both image arrays and resets the count to zero; Index and FileName keep
            // their current values.
            this.ReferenceCount = 0;
            this.smallImage = smallImage;
            this.bigImage = bigImage;
        }

        public string FileName
        {
            get { return fileName; }
        }

        public UInt16 Index
        {
            get { return index; }
        }

        public byte[] SmallImage
        {
            get { return smallImage; }
        }

        public byte[] BigImage
        {
            get { return bigImage; }
        }

        public Image PreviewImage
        {
            get { return previewImage; }
        }

        public uint ReferenceCount
        {
            get { return referenceCount; }
            set { referenceCount = value; }
        }

        /// <summary>
        /// Set only by the constructors.
        /// </summary>
        public UserSymbolType UserSymbolType { get; private set; }
        


        private string SmallFileName(string symbolDir)
        {
            return string.Format("{0}s1_{1}", symbolDir, fileName);
        }

        private string BigFileName(string symbolDir)
        {
            return string.Format("{0}s2_{1}", symbolDir, fileName);
        }

        private string PreviewFileName(string symbolDir)
        {
            return string.Format("{0}s3_{1}", symbolDir, fileName);
        }

        private void SetImages(Image smallImage, Image bigImage)
        {
            // A null small image clears both arrays without looking at bigImage; otherwise
            // bigImage has to be non-null.
            if (smallImage == null)
            {
                this.smallImage = null;
                this.bigImage = null;

                return;
            }

            using (MemoryStream stream = new MemoryStream())
            {
                smallImage.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                this.smallImage = stream.ToArray();
            }

            using (MemoryStream stream = new MemoryStream())
            {
                bigImage.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                this.bigImage = stream.ToArray();
            }
        }

        // +IComparable
        public int CompareTo(Object obj)
        {
            // A non-UserSymbol argument throws InvalidCastException, and a null argument fails
            // when symbol.Index is read.
            UserSymbol symbol = (UserSymbol)obj;

            // Example: indexes 3 and 7 give -1, and equal indexes give 0, so symbols that share an
            // index sort as equal.
            if (this.Index < symbol.Index)
            {
                return -1;
            }
            else if (this.Index > symbol.Index)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        // -IComparable
    }
}
