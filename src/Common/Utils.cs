using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TextControl.Common
{
    public static class Utils
    {
        /// <summary>
        /// The executable's base name, e.g. C:\App\TPEdit.exe gives TPEdit.
        /// </summary>
        public static string GetModuleName()
        {
            return Path.GetFileNameWithoutExtension(Application.ExecutablePath);
        }

        public static bool containsWhiteSpace(string text)
        {
            return text != null && text.Any(char.IsWhiteSpace);
        }

        public static T ReadFromByte<T>(byte[] data) where T : struct
        {
            return ReadFromByte<T>(data, 0);
        }

        /// <summary>
        /// Reads a struct from the bytes at offset; bytes missing at the end of the data read as 0.
        /// </summary>
        public static T ReadFromByte<T>(byte[] data, int offset) where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf(typeof(T))];
            Array.Copy(data, offset, buffer, 0, Math.Min(buffer.Length, data.Length - offset));
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Reads an embedded resource of this program; a missing one gives null and an error.
        /// </summary>
        public static byte[] GetBinaryResourceByName(string name, List<string> errors)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    errors.Add(String.Format("Ressource {0} nicht gefunden", name));
                    return null;
                }
                MemoryStream data = new MemoryStream();
                stream.CopyTo(data);
                return data.ToArray();
            }
        }

        public static Bitmap GetBitmapResourceByName(string name)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            return stream != null ? new Bitmap(stream) : null;
        }
    }
}
