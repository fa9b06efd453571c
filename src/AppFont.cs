/*
 * Loads a TrueType font embedded as a manifest resource once, in the static constructor, copies it
 * into unmanaged memory, registers that copy with both GDI and a GDI+ private font collection, and
 * keeps the first family found. Get then builds Font objects of that family at a requested point
 * size. If loading failed for any reason, Get returns Tahoma instead.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyriRo
{
    /// <summary>فونت عمومی محصول. Vazirmatn که همه‌چیز رویش راست‌چین روان نمایش داده
    /// می‌شود (عدد خطی و نقطه‌گذاری در جای درست).</summary>
    internal static class AppFont
    {
        private static readonly PrivateFontCollection _pfc = new PrivateFontCollection();
        private static readonly FontFamily _family;
        /// <summary>
        /// Unmanaged copy of the font bytes. AddMemoryFont needs this memory to stay valid while
        /// the family is in use, so it is held for the life of the process.
        /// </summary>
        private static IntPtr _mem = IntPtr.Zero;

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, ref uint pcFonts);

        static AppFont()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("CyriRo.Vazirmatn-Regular.ttf"))
                {
                    // A missing resource leaves _family null, so every Get call falls back to
                    // Tahoma.
                    if (s == null) return;
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    _mem = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, _mem, data.Length);
                    uint n = 0;
                    // Also registers the font with GDI for this process; the returned handle and
                    // the font count in n are not checked.
                    AddFontMemResourceEx(_mem, (uint)data.Length, IntPtr.Zero, ref n);
                    _pfc.AddMemoryFont(_mem, data.Length);
                    _family = _pfc.Families.Length > 0 ? _pfc.Families[0] : null;
                }
            }
            catch { _family = null; }
        }

        public static Font Get(float size, FontStyle style = FontStyle.Regular)
        {
            if (_family != null)
            {
                // The constructor throws if the family lacks the requested style, for example
                // Bold. In that case it retries with Regular, and if that also fails it falls
                // through to Tahoma.
                try { return new Font(_family, size, style, GraphicsUnit.Point); }
                catch { try { return new Font(_family, size, FontStyle.Regular, GraphicsUnit.Point); } catch { } }
            }
            return new Font("Tahoma", size, style);
        }
    }
}
