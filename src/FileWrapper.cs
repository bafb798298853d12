/*
 * Owns one native Substance file handle, created from a path in the constructor and released
 * through File_Delete on Dispose or by the finalizer, and passes queries on it to
 * SubstanceInterface. Graph instances are reached by index: InstanceCount gives the range, and
 * InstanceAt wraps each native instance in a new GraphInstance. InstanceLookup and ApplyPreset are
 * both built on those two calls.
 */
using System;

namespace Substance
{
    /// <summary>
    /// File level wrapper that loads and exposes the manditory
    /// components from it.
    /// </summary>

    public class FileWrapper : System.IDisposable
    {
        /// <summary>
        /// Native file handle. It is IntPtr.Zero after disposal, which InstanceAt checks before
        /// using it.
        /// </summary>
        IntPtr m_cpp;

        public IntPtr ConstPointer()
        {
            return m_cpp;
        }

        public IntPtr NonConstPointer()
        {
            return m_cpp;
        }

        public FileWrapper(string path)
        {
            m_cpp = SubstanceInterface.File_New(path);
        }

        ~FileWrapper()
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
            // Zeroing the handle after deletion turns a repeated Dispose, or a later finalizer
            // run, into a no-op.
            if (IntPtr.Zero != m_cpp)
            {
                SubstanceInterface.File_Delete(m_cpp);
                m_cpp = IntPtr.Zero;
            }
        }

        public bool Open()
        {
            return SubstanceInterface.File_Open(m_cpp);
        }

        public string Source()
        {
            // The native call fills the holder through its pointer, and ToString then copies the
            // text out.
            SubstanceUtilities.StringHolder source = new SubstanceUtilities.StringHolder();
            Substance.SubstanceInterface.File_Source(m_cpp, source.NonConstPointer());
            return source.ToString();
        }

        public int InstanceCount()
        {
            return Substance.SubstanceInterface.File_GraphInstance_Count(m_cpp);
        }

        public GraphInstance InstanceAt(int index)
        {
            if (m_cpp != IntPtr.Zero)
            {
                IntPtr graph_instance = Substance.SubstanceInterface.File_GraphInstance_GetAt(m_cpp, index);
                if (IntPtr.Zero == graph_instance)
                {
                    return null;
                }

                return new GraphInstance(graph_instance);
            }
            return null;
        }

        /// <summary>
        /// Search through the instances looking for one whose graph package url matches the submitted one.
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns></returns>
        public int InstanceLookup(string pkg)
        {
            // Returns the first index whose package URL equals pkg under a case-sensitive
            // string.Compare. Returns -1 when nothing matches or there are no instances.
            int results = -1;
            for (int i = 0, c = InstanceCount(); i < c; ++i)
            {
                GraphInstance instance = InstanceAt(i);
                if (null != instance)
                {
                    if (0 == string.Compare(pkg, instance.Description().PackageUrl()))
                    {
                        return i;
                    }
                }
            }
            return results;
        }

        public bool ApplyPreset(int index, string s)
        {
            GraphInstance instance = InstanceAt(index);
            if (null == instance)
            {
                return false;
            }

            // The size is saved here and written back afterwards, so applying the preset leaves
            // the instance's texture size as it was.
            int texture_size = instance.TextureSize;
            instance.Description().Presets().Find(x => x.Label() == s).Apply(instance);
            instance.TextureSize = texture_size;
            return true;
        }
    }
}
