/*
 * Binds a native bridge library through P/Invoke and wraps its calls in static helpers that the
 * dialog and other callers use with raw IntPtr handles. The handles stand for a render instance,
 * an inputs set holding files with their materials and presets, materials holding images, and the
 * images themselves. String getters turn a null native pointer into an empty string and otherwise
 * copy the ANSI text into a managed string. Buffer getters copy native pixel bytes into a managed
 * array or a System.Drawing bitmap. A static progress callback can be registered with the library,
 * and it drives the Rhino status bar progress meter on the UI thread.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino.Runtime;
using Rhino.UI;


namespace Substance
{
    class SubstanceWrapper
    {
        internal class Delegates
        {
            /// <summary>
            /// Shape of the native progress callback, an integer progress value and a pointer
            /// argument; OnProgress matches this signature.
            /// </summary>
            internal delegate void PROGRESSPROC( int i, IntPtr s );
        }

        /// <summary>
        /// Every DllImport below names this one library, and each import uses the cdecl calling
        /// convention.
        /// </summary>
        private const string lib = "SubstanceBridge.Win.dll";
        #region Instance
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceCreate();

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SubstanceDestroy(IntPtr p);

        /// <summary>
        /// Returns a native Int32, which Render passes back unchanged.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceRender(IntPtr p, IntPtr pInputs);
        #endregion
        #region Material
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceMaterialCount(IntPtr p);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceMaterialAt(IntPtr p, int index);

        /// <summary>
        /// Returns a pointer to native text rather than a managed string; MaterialName does the
        /// null check and the copy.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceMaterialName(IntPtr pMaterial);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceMaterialSourceFile(IntPtr pMaterial);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceMaterialPreset(IntPtr pMaterial);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceImageCount(IntPtr pMaterial);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceImageAt(IntPtr pMaterial, Int32 index);
        #endregion
        #region Image
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceImageBufferSize(IntPtr pImage);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceImageBuffer(IntPtr pImage);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceImageType(IntPtr pImage);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceImageChannel(IntPtr pImage);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 SubstanceImageId(IntPtr pImage);

        /// <summary>
        /// Both sizes come back through out parameters, and ImageSize copies them into its ref
        /// parameters.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SubstanceImageSize(IntPtr pImage, out Int32 width, out Int32 height);
        #endregion

        #region Inputs
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceCreateInputs();

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SubstanceDestroyInputs(IntPtr p);

        /// <summary>
        /// With no MarshalAs attribute, the bool result is marshalled as a four-byte Win32 BOOL, as
        /// are the other bool returns here.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SubstanceInputsSetTextureSize(IntPtr p, int i);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SubstanceInputsTextureSize(IntPtr p);

        /// <summary>
        /// The string parameter has no CharSet, so on Windows it is marshalled as ANSI, which
        /// matches the ANSI reads of native strings below.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SubstanceInputsAddFile(IntPtr p, string input_path);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceInputsFileCount(IntPtr p);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceInputsFileAt(IntPtr p, int i);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceInputsFileName(IntPtr pFile);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceInputsMaterialCount(IntPtr p);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceInputsMaterialAt(IntPtr p, int i);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceInputsMaterialName(IntPtr p);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Int32 SubstanceInputsPresetCount(IntPtr p);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceInputsPresetAt(IntPtr p, int i);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr SubstanceInputsPresetName(IntPtr p);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SubstanceInputsSelectPreset(IntPtr pMaterial, string preset);
        #endregion
        #region Callbacks
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SubstanceSetCallbacks(Delegates.PROGRESSPROC progress);
        #endregion


        #region Img
        /// <summary>
        /// This method and the helpers below that return counts, handles or flags are thin
        /// pass-throughs that return the native result unchanged.
        /// </summary>
        public static IntPtr Create( )
        {
            return SubstanceWrapper.SubstanceCreate( );
        }

        public static void Destroy(IntPtr pSubstance)
        {
            SubstanceWrapper.SubstanceDestroy(pSubstance);
        }

        public static int Render(IntPtr pSubstance, IntPtr pInputs)
        {
            return SubstanceRender(pSubstance, pInputs);
        }

        public static int MaterialCount(IntPtr pSubstance)
        {
            return SubstanceMaterialCount(pSubstance);
        }

        public static IntPtr MaterialAt(System.IntPtr pSubstance, int index)
        {
            return SubstanceWrapper.SubstanceMaterialAt(pSubstance, index);
        }

        /// <summary>
        /// A null pointer gives ""; otherwise the ANSI text up to its terminating zero is copied
        /// into a new managed string, and the native memory is not freed here.
        /// </summary>
        public static string MaterialName(System.IntPtr pMaterial)
        {
            IntPtr sz_name = SubstanceWrapper.SubstanceMaterialName(pMaterial);
            if (IntPtr.Zero == sz_name)
            {
                return "";
            }

            string name = Marshal.PtrToStringAnsi( sz_name );
            return name;
        }

        public static string MaterialSourceFile(System.IntPtr pMaterial)
        {
            IntPtr sz_file = SubstanceMaterialSourceFile(pMaterial);
            if (IntPtr.Zero == sz_file)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(sz_file);
        }

        public static string MaterialPreset(System.IntPtr pMaterial)
        {
            IntPtr sz_preset = SubstanceMaterialPreset(pMaterial);
            if (IntPtr.Zero == sz_preset)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(sz_preset);
        }

        public static int ImageCount(System.IntPtr pMaterial)
        {
            return SubstanceWrapper.SubstanceImageCount(pMaterial);
        }

        public static IntPtr ImageAt(System.IntPtr pMaterial, int index)
        {
            return SubstanceWrapper.SubstanceImageAt(pMaterial, index);
        }

        public static int ImageBufferSize(System.IntPtr pImage)
        {
            return SubstanceWrapper.SubstanceImageBufferSize(pImage);
        }

        /// <summary>
        /// Returns a managed copy of the image bytes, or null when the reported size is zero or
        /// negative or when the buffer pointer is null; the size is read first and sets how many
        /// bytes are copied.
        /// </summary>
        public static byte[] ImageBuffer(System.IntPtr pImage)
        {
            int size = SubstanceWrapper.SubstanceImageBufferSize(pImage);
            if (0 >= size)
            {
                return null;
            }

            IntPtr p = SubstanceWrapper.SubstanceImageBuffer(pImage);
            if (IntPtr.Zero == p)
            {
                return null;
            }

            byte[] buffer = new byte[size];
            Marshal.Copy(p, buffer, 0, size);
            return buffer;
        }

        /// <summary>
        /// Builds a 32-bit ARGB bitmap from the native RGBA bytes and returns null when the width,
        /// height or buffer size is not positive or the buffer pointer is null. The caller receives
        /// a new bitmap each call. The buffer must hold at least 4 * width * height bytes for the
        /// loop below.
        /// </summary>
        public static unsafe System.Drawing.Bitmap BitmapFromImage(IntPtr pImage)
        {
            int width = 0, height = 0;
            SubstanceWrapper.ImageSize(pImage, ref width, ref height);

            if (0 >= height || 0 >= width)
            {
                return null;
            }

            int size = SubstanceWrapper.SubstanceImageBufferSize(pImage);
            if (0 >= size)
            {
                return null;
            }

            IntPtr p = SubstanceWrapper.SubstanceImageBuffer(pImage);
            if (IntPtr.Zero == p)
            {
                return null;
            }

            byte[] buffer = new byte[size];
            // The pixels are read from this managed copy, not from native memory, while the bitmap
            // is filled.
            Marshal.Copy(p, buffer, 0, size);

            //we have to flip the red and blue channels
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var rect = System.Drawing.Rectangle.FromLTRB(0, 0, width, height);
            // LockBits gives direct write access to the pixel memory, and UnlockBits at the end
            // commits the writes before the bitmap is returned.
            var bmp_data = bmp.LockBits( rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
            
            byte* pNative = (byte*)bmp_data.Scan0.ToPointer();
            int num_cols = bmp.Width;
            int num_rows = bmp.Height;

            for (int c = 0; c < num_cols; ++c)
            {
                for (int r = 0; r < num_rows; ++r)
                {
                    // Gives the offset of pixel (c, r), taking each row as 4 * width bytes in both
                    // the source and the locked bitmap. For example, width 512, c 3 and r 2 give 2
                    // * 2048 + 12 = 4108.
                    int idx = r * (4 * width) + (c * 4);

                    //0=R, 1=G, 2=B, 3=A
                    byte r_byte = buffer[idx];
                    byte g_byte = buffer[idx + 1];
                    byte b_byte = buffer[idx + 2];
                    byte a_byte = buffer[idx + 3];

                    // Format32bppArgb stores each pixel in memory as B, G, R, A, so red and blue
                    // trade places. For example, source bytes 10, 20, 30, 255 are written as 30,
                    // 20, 10, 255.
                    pNative[idx + 0] = b_byte;
                    pNative[idx + 1] = g_byte;
                    pNative[idx + 2] = r_byte;
                    pNative[idx + 3] = a_byte;
                }
            }

            bmp.UnlockBits(bmp_data);
            return bmp;
        }

        public static string ImageType(System.IntPtr pImage)
        {
            IntPtr pSz = SubstanceWrapper.SubstanceImageType(pImage);
            if (IntPtr.Zero == pSz)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(pSz);
        }

        public static int ImageChannel(System.IntPtr pImage)
        {
            return SubstanceWrapper.SubstanceImageChannel(pImage);
        }

        public static UInt32 ImageId(System.IntPtr pImage)
        {
            return SubstanceWrapper.SubstanceImageId(pImage);
        }

        /// <summary>
        /// Local variables take the out values, so width and height are assigned only after the
        /// native call returns; the caller's values are overwritten on every call.
        /// </summary>
        public static void ImageSize(IntPtr pImage, ref Int32 width, ref Int32 height)
        {
            Int32 tmp_width = 0, tmp_height = 0;
            SubstanceWrapper.SubstanceImageSize(pImage, out tmp_width, out tmp_height);

            width  = tmp_width;
            height = tmp_height;
        }

        public static IntPtr CreateInputs( )
        {
            return SubstanceWrapper.SubstanceCreateInputs( );
        }

        public static void DestroyInputs(IntPtr pSubstanceInputs)
        {
            SubstanceWrapper.SubstanceDestroyInputs(pSubstanceInputs);
        }

        public static bool InputsSetTextureSize(IntPtr p, int i)
        {
            return SubstanceWrapper.SubstanceInputsSetTextureSize(p, i);
        }

        public static int InputsTextureSize(IntPtr p)
        {
            return SubstanceWrapper.SubstanceInputsTextureSize(p);
        }

        public static bool InputsAddFile(IntPtr pSubstanceInputs, string input_path)
        {
            return SubstanceWrapper.SubstanceInputsAddFile(pSubstanceInputs, input_path);
        }

        public static int InputsFileCount(IntPtr pSubstanceInputs)
        {
            return SubstanceWrapper.SubstanceInputsFileCount(pSubstanceInputs);
        }

        public static IntPtr InputsFileAt(IntPtr pSubstanceInputs, int i)
        {
            return SubstanceWrapper.SubstanceInputsFileAt(pSubstanceInputs, i);
        }

        /// <summary>
        /// Follows the same pattern as MaterialName: a null pointer gives "" and anything else is
        /// copied as ANSI text.
        /// </summary>
        public static string InputsFileName(IntPtr pFile)
        {
            IntPtr mem_ptr = SubstanceWrapper.SubstanceInputsFileName(pFile);
            if (IntPtr.Zero == mem_ptr)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(mem_ptr);
        }

        public static int InputsMaterialCount(IntPtr pFile)
        {
            return SubstanceWrapper.SubstanceInputsMaterialCount(pFile);
        }

        public static IntPtr InputsMaterialAt(IntPtr pFile, int i)
        {
            return SubstanceWrapper.SubstanceInputsMaterialAt(pFile, i);
        }

        public static string InputsMaterialName(IntPtr pMaterial)
        {
            IntPtr sz_ptr = SubstanceWrapper.SubstanceInputsMaterialName(pMaterial);
            if (IntPtr.Zero == sz_ptr)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(sz_ptr);
        }

        public static int InputsPresetCount(IntPtr pMaterial)
        {
            return SubstanceWrapper.SubstanceInputsPresetCount(pMaterial);
        }

        public static IntPtr InputsPresetAt(IntPtr pMaterial, int i)
        {
            return SubstanceWrapper.SubstanceInputsPresetAt(pMaterial, i);
        }

        public static string InputsPresetName(IntPtr pPreset)
        {
            IntPtr sz_ptr = SubstanceWrapper.SubstanceInputsPresetName(pPreset);
            if (IntPtr.Zero == sz_ptr)
            {
                return "";
            }

            return Marshal.PtrToStringAnsi(sz_ptr);
        }

        /// <summary>
        /// The preset is marshalled as ANSI text, and the dialog passes "" for its default entry.
        /// </summary>
        public static bool InputsSelectPreset(IntPtr pMaterial, string preset)
        {
            return SubstanceWrapper.SubstanceInputsSelectPreset(pMaterial, preset);
        }
        #endregion

        /// <summary>
        /// Holding the delegate in a static field keeps it reachable for the garbage collector
        /// while native code keeps the callback, and SetCppHooks hands over this same instance.
        /// </summary>
        internal static Delegates.PROGRESSPROC m_Progress = new Delegates.PROGRESSPROC(OnProgress);

        /// <summary>
        /// Every member has an explicit value from 0 to 35 with no gaps, so reordering or inserting
        /// members does not change the existing numbers.
        /// </summary>
        public enum ChannelUse{
            Channel_Diffuse = 0,
	        Channel_BaseColor = 1,
	        Channel_Opacity = 2,
	        Channel_Emissive = 3,
	        Channel_Ambient = 4,
	        Channel_AmbientOcclusion = 5,
	        Channel_Mask = 6,
	        Channel_Normal = 7,
	        Channel_Bump = 8,
	        Channel_Height = 9,
	        Channel_Displacement = 10,
	        Channel_Specular = 11,
	        Channel_SpecularLevel = 12,
	        Channel_SpecularColor = 13,
	        Channel_Glossiness = 14,
	        Channel_Roughness = 15,
	        Channel_AnisotropyLevel = 16,
	        Channel_AnisotropyAngle = 17,
	        Channel_Transmissive = 18,
	        Channel_Reflection = 19,
	        Channel_Refraction = 20,
	        Channel_CoatWeight = 21,
	        Channel_CoatSpecularLevel = 22,
	        Channel_CoatColor = 23,
	        Channel_CoatRoughness = 24,
	        Channel_CoatNormal = 25,
	        Channel_Environment = 26,
	        Channel_IOR = 27,
	        Channel_Scattering = 28,
	        Channel_SCATTERING0 = 29,
	        Channel_SCATTERING1 = 30,
	        Channel_SCATTERING2 = 31,
	        Channel_SCATTERING3 = 32,
	        Channel_Any = 33,
	        Channel_Metallic = 34,
	        Channel_Panorama = 35
        };

        /// <summary>
        /// true registers m_Progress with the library, and false passes null instead.
        /// </summary>
        internal static void SetCppHooks(bool bInitialize)
        {
            if (bInitialize)
            {
                SubstanceWrapper.SubstanceSetCallbacks(m_Progress);
            }
            else
            {
                SubstanceWrapper.SubstanceSetCallbacks(null);
            }
        }

        /// <summary>
        /// Reads i as a percentage on a meter running from 0 to 100. At 0 it clears the message
        /// pane and opens the rendering meter, on every call it moves the meter to i, and at 100 it
        /// hides the meter. For example, calls with 0, 50 and 100 open the meter, update it to 50,
        /// then update it to 100 and hide it.
        /// </summary>
        internal static void OnProgress(int i, IntPtr s)
        {
            try
            {
                if (0 == i)
                {
                    // Each status bar call goes through Application.Instance.Invoke so that it
                    // runs on the UI thread, whatever thread the native callback arrives on.
                    Application.Instance.Invoke(() =>
                    {
                        StatusBar.ClearMessagePane();
                    });

                    Application.Instance.Invoke(() =>
                    {
                        return StatusBar.ShowProgressMeter(0, 100, "Substance - Rendering", true, true);
                    });
                }

                Application.Instance.Invoke(() =>
                {
                    return StatusBar.UpdateProgressMeter(i, true);
                });

                if (100 == i)
                {
                    Application.Instance.Invoke(() =>
                    {
                        StatusBar.HideProgressMeter();
                    });
                }
            }
            catch (Exception exc)
            {
                // Any exception is reported through the host instead of being thrown back into the
                // native caller.
                HostUtils.ExceptionReport(exc);
            }
        }
    }
}
