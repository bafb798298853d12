/*
 * Static helpers for the importer. They include a disposable holder for strings written by native
 * code, parsers that turn delimited text into colors and numbers, a counter guard for fake worker
 * threads, and maps from Substance channel kinds to Rhino PBR slot names and texture types. They
 * also build temporary texture folders under the system temp path, hash source files by content or
 * by name and write time, and format byte counts. Wait pumps the Rhino UI on the main thread and
 * sleeps elsewhere. Each helper stands alone, and the only shared static state is the lock used by
 * Wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Substance
{
    internal class SubstanceUtilities
    {  
        /// <summary>
        /// Owns a native string buffer that native calls write into through NonConstPointer and
        /// that ToString copies out of. The buffer is freed on Dispose or by the finalizer.
        /// </summary>
        public class StringHolder : IDisposable
        {
            /// <summary>
            /// Returns the same handle as NonConstPointer, which is IntPtr.Zero once disposed.
            /// </summary>
            public IntPtr ConstPointer()
            {
                return m_cpp;
            }

            public IntPtr NonConstPointer()
            {
                return m_cpp;
            }

            public StringHolder()
            {
                m_cpp = SubstanceInterface.StringHolder_New();
            }

            /// <summary>
            /// Frees the native buffer if Dispose was never called.
            /// </summary>
            ~StringHolder()
            {
                this.Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // Zeroing after deletion turns a second Dispose, or the finalizer, into a no-op.
                if (IntPtr.Zero != m_cpp)
                {
                    SubstanceInterface.StringHolder_Delete(m_cpp);
                    m_cpp = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Reads the current contents on each call, so text written by a later native call
            /// shows up in the next ToString.
            /// </summary>
            public override string ToString()
            {
                return GetString(m_cpp);
            }

            /// <summary>
            /// Static so that a holder pointer obtained elsewhere can be read without a
            /// StringHolder object.
            /// </summary>
            public static string GetString(IntPtr pSH)
            {
                IntPtr pPtr = SubstanceInterface.StringHolder_Get(pSH);
                // A null native buffer reads as an empty string rather than null.
                if (IntPtr.Zero == pPtr)
                {
                    return "";
                }
                // Copies the null-terminated ANSI text into a managed string.
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pPtr);
            }

            private IntPtr m_cpp;
        };

        public class StringToValue
        {
            /// <summary>
            /// Parses r,g,b floats into an opaque color. Null or empty input counts as success and
            /// leaves the red fallback. A wrong component count, an unparsable number or an
            /// ArgumentException from the constructor returns false. For example, "0.5,0.25,1"
            /// gives Color(0.5, 0.25, 1, 1).
            /// </summary>
            public static bool TryGetColor(string stringValue, out Eto.Drawing.Color value)
            {
                // Red is the out value on every failure path and for empty input.
                value = Eto.Drawing.Colors.Red;

                if( string.IsNullOrEmpty(stringValue) )
                {
                    return true;
                }

                // Split keeps empty parts, so "1,,2" has three parts and then fails on the empty
                // one.
                string[] components = stringValue.Split(',');
                if (components.Length != 3)
                {
                    return false;
                }

                // Invariant culture makes the dot the decimal separator under any user locale.
                // Commas are already consumed by Split.
                if (float.TryParse(components[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float x)
                    && float.TryParse(components[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float y)
                    && float.TryParse(components[2], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float z))
                {
                    try
                    {
                        value = new Eto.Drawing.Color(x, y, z, 1.0F);
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Same as TryGetColor but expects four components, with the fourth becoming alpha. For
            /// example, "1,0,0,0.5" gives half-transparent red.
            /// </summary>
            public static bool TryGetColorWithAlpha(string stringValue, out Eto.Drawing.Color value)
            {
                value = Eto.Drawing.Colors.Red;

                if (string.IsNullOrEmpty(stringValue))
                {
                    return true;
                }

                string[] components = stringValue.Split(',');
                if (components.Length != 4)
                {
                    return false;
                }

                if (float.TryParse(components[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float x)
                    && float.TryParse(components[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float y)
                    && float.TryParse(components[2], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float z)
                    && float.TryParse(components[3], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out float w))
                {
                    try
                    {
                        value = new Eto.Drawing.Color(x, y, z, w);
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Unlike the color parsers, empty input returns false here. Both outputs stay 0 unless
            /// both parts parse. For example, "512,1024" gives a = 512 and b = 1024, while "512" or
            /// "512,x" returns false.
            /// </summary>
            public static bool TryGetInt2(string stringValue, out int a, out int b)
            {
                a = 0;
                b = 0;

                if (string.IsNullOrEmpty(stringValue))
                {
                    return false;
                }

                string[] components = stringValue.Split(',');
                if (components.Length != 2)
                {
                    return false;
                }

                if (int.TryParse(components[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out int x) 
                    && int.TryParse(components[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out int y))
                {
                    a = x; b = y;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Splits on the given delimiter and needs exactly expected_amount parsable floats.
            /// Empty input returns true with an empty list, whatever the expected count. Parts that
            /// fail to parse are skipped, so "1;2;x" with ';' and 3 returns false but leaves [1, 2]
            /// in the list.
            /// </summary>
            public static bool TryGetFloats(string stringValue, char delimiter, int expected_amount, out List<float> floats)
            {
                floats = new List<float>();

                if (string.IsNullOrEmpty(stringValue))
                {
                    return true;
                }

                string[] components = stringValue.Split(delimiter);
                if (components.Length != expected_amount)
                {
                    return false;
                }

                foreach (string one_string in components)
                {
                    float f = 0;
                    // A failed parse is dropped rather than stored as 0. The final count check is
                    // what turns that into false.
                    if( float.TryParse(one_string, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out f) )
                    {
                        floats.Add(f);
                    }
                }

                return expected_amount == floats.Count;
            }

            /// <summary>
            /// Integer twin of TryGetFloats with the same rules. Empty input is a success with no
            /// values, and any part that fails to parse makes the count fall short and the result
            /// false.
            /// </summary>
            public static bool TryGetIntegers(string stringValue, char delimiter, int expected_amount, out List<int> ints)
            {
                ints = new List<int>();

                if (string.IsNullOrEmpty(stringValue))
                {
                    return true;
                }

                string[] components = stringValue.Split(delimiter);
                if (components.Length != expected_amount)
                {
                    return false;
                }

                foreach (string one_string in components)
                {
                    int i = 0;
                    if( int.TryParse(one_string, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out i) )
                    {
                        ints.Add(i);
                    }
                }

                return expected_amount == ints.Count;
            }
        };

        /// <summary>
        /// Increments a native counter on construction and decrements it once on Dispose or
        /// finalization. Wrap the work in a using block so the count returns to its earlier value.
        /// </summary>
        public class RhinoFakeWorkerThread : IDisposable
        {
            public RhinoFakeWorkerThread()
            {
                SubstanceInterface.IncrementFakeWorkerThreads();
            }

            ~RhinoFakeWorkerThread()
            {
                this.Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // The flag keeps a repeated Dispose from decrementing the counter twice.
                if (!this._disposed)
                {
                    SubstanceInterface.DecrementFakeWorkerThreads();
                    this._disposed = true;
                }
            }

            private bool _disposed;
        };

        /// <summary>
        /// Maps a channel to the Rhino physically based parameter name it feeds. Several channels
        /// share a slot: Normal and Bump both go to Bump, Height and Displacement go to
        /// Displacement, and Opacity and Refraction go to Opacity. Channels not listed return an
        /// empty string.
        /// </summary>
        public static string ChildSlotNameFromSubstanceType(Substance.SubstanceInterface.ChannelUse channel)
        {
            switch (channel)
            {
                case SubstanceInterface.ChannelUse.Channel_BaseColor:
                case SubstanceInterface.ChannelUse.Channel_Diffuse:
                    return Rhino.Render.ParameterNames.PhysicallyBased.BaseColor;
                case SubstanceInterface.ChannelUse.Channel_Opacity:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Opacity;
                case SubstanceInterface.ChannelUse.Channel_Emissive:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Emission;
                case SubstanceInterface.ChannelUse.Channel_AmbientOcclusion:
                    return Rhino.Render.ParameterNames.PhysicallyBased.AmbientOcclusion;
                case SubstanceInterface.ChannelUse.Channel_Normal:
                case SubstanceInterface.ChannelUse.Channel_Bump:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Bump;
                case SubstanceInterface.ChannelUse.Channel_Height:
                case SubstanceInterface.ChannelUse.Channel_Displacement:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Displacement;
                case SubstanceInterface.ChannelUse.Channel_Roughness:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Roughness;
                case SubstanceInterface.ChannelUse.Channel_AnisotropyLevel:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Anisotropic;
                case SubstanceInterface.ChannelUse.Channel_AnisotropyAngle:
                    return Rhino.Render.ParameterNames.PhysicallyBased.AnisotropicRotation;
                case SubstanceInterface.ChannelUse.Channel_CoatWeight:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Clearcoat;
                case SubstanceInterface.ChannelUse.Channel_CoatRoughness:
                    return Rhino.Render.ParameterNames.PhysicallyBased.ClearcoatRoughness;
                case SubstanceInterface.ChannelUse.Channel_CoatNormal:
                    return Rhino.Render.ParameterNames.PhysicallyBased.ClearcoatBump;
                case SubstanceInterface.ChannelUse.Channel_Scattering:  // Color
                case SubstanceInterface.ChannelUse.Channel_ScatteringColor:
                    return Rhino.Render.ParameterNames.PhysicallyBased.SubsurfaceScatteringColor;
                case SubstanceInterface.ChannelUse.Channel_Metallic:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Metallic;
                case SubstanceInterface.ChannelUse.Channel_ScatteringDistance:
                    return Rhino.Render.ParameterNames.PhysicallyBased.SubsurfaceScatteringRadius;
                case SubstanceInterface.ChannelUse.Channel_Specular:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Specular;
                case SubstanceInterface.ChannelUse.Channel_Refraction:
                    return Rhino.Render.ParameterNames.PhysicallyBased.Opacity;
                case SubstanceInterface.ChannelUse.Channel_IOR:
                    return Rhino.Render.ParameterNames.PhysicallyBased.OpacityIor;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Texture-type counterpart of ChildSlotNameFromSubstanceType with the same groupings. Base
        /// color and diffuse go to the plain Bitmap type, and channels not listed give
        /// TextureType.None.
        /// </summary>
        public static Rhino.DocObjects.TextureType TextureTypeFromSubstanceType(Substance.SubstanceInterface.ChannelUse channel)
        {
            switch (channel)
            {
                case SubstanceInterface.ChannelUse.Channel_Diffuse:
                case SubstanceInterface.ChannelUse.Channel_BaseColor:
                    return Rhino.DocObjects.TextureType.Bitmap;
                case SubstanceInterface.ChannelUse.Channel_Opacity:
                    return Rhino.DocObjects.TextureType.Transparency;
                case SubstanceInterface.ChannelUse.Channel_Emissive:
                    return Rhino.DocObjects.TextureType.PBR_Emission;
                case SubstanceInterface.ChannelUse.Channel_AmbientOcclusion:
                    return Rhino.DocObjects.TextureType.PBR_AmbientOcclusion;

                case SubstanceInterface.ChannelUse.Channel_Normal:
                case SubstanceInterface.ChannelUse.Channel_Bump:
                    return Rhino.DocObjects.TextureType.Bump;

                case SubstanceInterface.ChannelUse.Channel_Height:
                case SubstanceInterface.ChannelUse.Channel_Displacement:
                    return Rhino.DocObjects.TextureType.PBR_Displacement;

                case SubstanceInterface.ChannelUse.Channel_Roughness:
                    return Rhino.DocObjects.TextureType.PBR_Roughness;

                case SubstanceInterface.ChannelUse.Channel_AnisotropyLevel:
                    return Rhino.DocObjects.TextureType.PBR_Anisotropic;

                case SubstanceInterface.ChannelUse.Channel_AnisotropyAngle:
                    return Rhino.DocObjects.TextureType.PBR_Anisotropic_Rotation;

                case SubstanceInterface.ChannelUse.Channel_CoatWeight:
                    return Rhino.DocObjects.TextureType.PBR_Clearcoat;

                case SubstanceInterface.ChannelUse.Channel_CoatRoughness:
                    return Rhino.DocObjects.TextureType.PBR_ClearcoatRoughness;

                case SubstanceInterface.ChannelUse.Channel_CoatNormal:
                    return Rhino.DocObjects.TextureType.PBR_ClearcoatBump;

                case SubstanceInterface.ChannelUse.Channel_Scattering:    // Color
                case SubstanceInterface.ChannelUse.Channel_ScatteringColor:
                    return Rhino.DocObjects.TextureType.PBR_SubsurfaceScattering;

                case SubstanceInterface.ChannelUse.Channel_Metallic:
                    return Rhino.DocObjects.TextureType.PBR_Metallic;

                case SubstanceInterface.ChannelUse.Channel_ScatteringDistance:
                    return Rhino.DocObjects.TextureType.PBR_SubsurfaceScatteringRadius;

                case SubstanceInterface.ChannelUse.Channel_Specular:
                    return Rhino.DocObjects.TextureType.PBR_Specular;

                case SubstanceInterface.ChannelUse.Channel_Refraction:
                    return Rhino.DocObjects.TextureType.Transparency;

                case SubstanceInterface.ChannelUse.Channel_IOR:
                    return Rhino.DocObjects.TextureType.PBR_OpacityIor;
                default:
                    return Rhino.DocObjects.TextureType.None;
            }
        }

        /// <summary>
        /// Returns the shared base folder, creating it if needed on each call. FolderForTextures
        /// builds on this folder.
        /// </summary>
        public static string CreateTempFolderForTextures()
        {
            // GetTempPath ends with a separator, so the folder sits directly in the temp
            // directory. CreateDirectory does nothing if the folder already exists.
            string return_value = System.IO.Path.GetTempPath() + @"SubstanceSBSARPackages";

            System.IO.Directory.CreateDirectory(return_value);
            return return_value;
        }

        /// <summary>
        /// Builds a per-instance folder from the lowercased description label, with spaces turned
        /// to underscores, plus the texture CRC. For example, label "Rusty Metal" and CRC "1a2b"
        /// give &lt;temp&gt;SubstanceSBSARPackages/rusty_metal_1a2b/. The base folder is always
        /// created, and the subfolder only when create is true. A null instance returns an empty
        /// string.
        /// </summary>
        public static string FolderForTextures(GraphInstance instance, string texture_crc, bool create)
        {
            if (null == instance)
            {
                return "";
            }

            string dir = instance.Description().Label();
            dir = dir.Replace(" ", "_");
            dir = dir.ToLower();

            string return_value = CreateTempFolderForTextures() + "/" + dir + "_" + texture_crc + "/";
            if (create)
            {
                System.IO.Directory.CreateDirectory(return_value);
            }

            return return_value;
        }

        /// <summary>
        /// The lock lets only one caller wait at a time. Off the UI thread, where InvokeRequired is
        /// true, it sleeps 100 ms. On the UI thread it calls RhinoApp.Wait so pending UI work is
        /// processed.
        /// </summary>
        public static void Wait()
        {
            lock (wait_lock)
            {
                if (Rhino.RhinoApp.InvokeRequired)
                {
                    System.Threading.Thread.Sleep(100);
                }
                else
                {
                    Rhino.RhinoApp.Wait();
                }
            }
        }

        /// <summary>
        /// The ten listed channel kinds report false, and any other value reports true.
        /// </summary>
        public static bool IsChannelSupported(Substance.SubstanceInterface.ChannelUse ch)
        {
            if (SubstanceInterface.ChannelUse.Channel_Ambient == ch
                || SubstanceInterface.ChannelUse.Channel_Mask == ch
                || SubstanceInterface.ChannelUse.Channel_SpecularLevel == ch
                || SubstanceInterface.ChannelUse.Channel_SpecularColor == ch
                || SubstanceInterface.ChannelUse.Channel_Glossiness == ch
                || SubstanceInterface.ChannelUse.Channel_Transmissive == ch
                || SubstanceInterface.ChannelUse.Channel_Reflection == ch
                || SubstanceInterface.ChannelUse.Channel_CoatSpecularLevel == ch
                || SubstanceInterface.ChannelUse.Channel_CoatColor == ch
                || SubstanceInterface.ChannelUse.Channel_Environment == ch)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes SHA-1 over the whole file at the path returned by Source, read fully into
        /// memory. A missing file gives null.
        /// </summary>
        static public byte[] ComputeFileHash(FileWrapper file_wrapper)
        {
            string file_name = file_wrapper.Source();
            if( !System.IO.File.Exists(file_name) )
            {
                return null;
            }
            byte[] hashValue;
            using (Rhino.FileIO.SHA1OpenNURBS hasher = new Rhino.FileIO.SHA1OpenNURBS())
            {
                byte[] file_buffer = System.IO.File.ReadAllBytes(file_name);
                hashValue = hasher.ComputeHash(file_buffer);
            }

            return hashValue;
        }

        /// <summary>
        /// Base64 text of the SHA-1 content hash, or an empty string when the file is missing.
        /// </summary>
        static public string ComputeFileHashAsBase64(FileWrapper file_wrapper)
        {
            byte[] hash = ComputeFileHash(file_wrapper);
            if (null == hash)
            {
                return "";  // This will cause a re-import, but in the event of not being able to hash at all, that's our failback.
            }

            return System.Convert.ToBase64String(hash);
        }

        // Use to compare file versions in different sessions.  This is not a change indicator but stability indicator
        static public int ComputeFileHash(string file_name)
        {
            // The name is hashed with CRC32 of its UTF-8 bytes, which, unlike String.GetHashCode,
            // gives the same value in every process and runtime.
            return (int)Rhino.RhinoMath.CRC32(0, System.Text.Encoding.UTF8.GetBytes(file_name)) ^ System.IO.File.GetLastWriteTimeUtc(file_name).GetHashCode();
        }

        /// <summary>
        /// Decimal text of the name and write-time hash. For example, a hash of -42 becomes "-42".
        /// </summary>
        static public string ComputeFileHashAsString(string file_name)
        {
            return System.Convert.ToString(ComputeFileHash(file_name));
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the TB suffix is reached, then rounds
        /// to a whole number using Math.Round's round-half-to-even. 1536 gives 1.5, which rounds to
        /// 2, so the result is "2 KB". 5,000,000 gives about 4.77, so "5 MB". Sizes past TB stay in
        /// TB, such as "1024 TB".
        /// </summary>
        public static String BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB" };
            double bytes = byteCount;
            int place = 0;

            while (bytes >= 1024 && place < suf.Length - 1)
            {
                ++place;
                bytes /= 1024;
            }
            bytes = (int)Math.Round(bytes);
            return String.Format("{0} {1}", bytes, suf[place]);
        }

        public static readonly Guid pbr_material_id = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097AB");
        public static readonly Guid bitmap_texture_id = new Guid("57e0ed08-1907-4529-b01b-0c4a242455fd");
        /// <summary>
        /// Shared by every Wait call, so the sleep or UI pump is never entered by two callers at
        /// once.
        /// </summary>
        private static readonly object wait_lock = new object();
    }

}
