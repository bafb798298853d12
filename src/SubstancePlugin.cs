using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.Render;

namespace Substance
{
    /// <summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    /// </summary>
    public class SubstancePlugin : Rhino.PlugIns.PlugIn
    {
        public override Rhino.PlugIns.PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        private SubstanceContentIOPlugIn m_content_io;

        public static SubstancePlugin Instance
        {
            get; private set;
        }

        public SubstancePlugin()
        {
            // Instance is set by the constructor Rhino calls, so it stays null until the plug-in
            // object exists.
            Instance = this;
        }

        #region Overrides

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            Rhino.PlugIns.LoadReturnCode rc = base.OnLoad(ref errorMessage);
            // Only register the content serializer if the plug-in successfully loaded.
            if (Rhino.PlugIns.LoadReturnCode.Success == rc)
            {
                // Reading the setting with a default creates it at 1024 on first load, so hiding
                // it on the next line has an entry to act on.
                Instance.Settings.GetInteger( "TexturePixelSize", 1024);
                Instance.Settings.HideSettingFromUserInterface("TexturePixelSize");

                m_content_io = new SubstanceContentIOPlugIn();
                m_content_io.RegisterSerializer(this.Id);
                // Native hooks are switched on only after a successful load and switched off again
                // in OnShutdown.
                SubstanceInterface.SetCppHooks(true);
            }
            return rc;
        }

        protected override void OnShutdown()
        {
            SubstanceInterface.SetCppHooks(false);
            base.OnShutdown();
        }

        public int TexturePixelSize()
        {
            // Returns 1024 when the setting is missing; the value is not checked against the sizes
            // the presets dialog offers.
            return Instance.Settings.GetInteger("TexturePixelSize", 1024);
        }
        public void SetTexturePixelSize(int size)
        {
            Instance.Settings.SetInteger("TexturePixelSize", size);
        }
        #endregion
    }
}
