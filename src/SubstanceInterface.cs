/*
 * Wraps a native Substance importer library and a few host functions behind static methods, and
 * routes the library's progress reports to the Rhino status bar. Most public methods forward to a
 * Cdecl P/Invoke declaration of the same name with a Substance_ prefix, passing opaque IntPtr
 * handles through untouched. Handles chain from a file to its graph instances, and from there to
 * inputs, descriptions and presets, or to outputs, textures and images. A separate renderer handle
 * is given files and then rendered. Text comes back through native string-holder objects that the
 * caller creates, passes to a getter, reads and deletes, and SetCppHooks registers or clears the
 * progress callback behind OnProgress.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Rhino;

namespace Substance
{
    /// <summary>
    /// Substance Interface
    /// </summary>
    public class SubstanceInterface
    {
        #region C++ Hooks

        // C++ Communication
        internal class Delegates
        {
            // ENGINE
            internal delegate void PROGRESSPROC(int i, IntPtr s);
        }

        // Hook that lets C++ call C# functions.
        // The delegate instance is handed to native code as a function pointer,
        // so it has to be created up front and kept alive for the whole session.
        internal static Delegates.PROGRESSPROC m_Progress = new Delegates.PROGRESSPROC(OnProgress);

        #endregion C++ Hooks

        #region Library Access

        // Library
        const string lib = "libSubstanceImporter";

        #region rhcommon_c functions

        // these are here since libSubstanceImporter is dependent on these functions
        // These methods are here since they are implemented in
        // the main process and do not have a shared rhcommon implementation

        internal const string libRhinoCommon = "rhcommonrdk_c";

        /// <summary>
        /// This import names its library with a literal, not with the libRhinoCommon constant, so
        /// it loads from a different module than the two worker-thread imports below.
        /// </summary>
        [DllImport("rhcommon_c", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CRhinoApp_Wait(int ms);

        /// <summary>
        /// This import and the decrement below form a counter pair. Each call here should be
        /// matched by exactly one call to the decrement once the blocking work ends.
        /// </summary>
        [DllImport(libRhinoCommon, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RhinoWorkerThread_IncrementFakeWorkerThreads();
        /// <summary>
        /// Counterpart of the increment import above. Calling it without an earlier increment would
        /// unbalance the counter kept on the native side.
        /// </summary>
        [DllImport(libRhinoCommon, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RhinoWorkerThread_DecrementFakeWorkerThreads();

        /// <summary>
        /// Wait for the specified number of milliseconds.
        /// <para>This function pushes the message loop and then checks for additional input. As the additional messages come in,
        /// OnIdle is called until either the message queue is empty or we have processed OnIdle the specified number of ms.
        /// </para>
        /// </summary>
        /// <param name="ms">(int) The number of milliseconds to wait.</param>
        public static void RhinoWait(int ms)
        {
            // A plain forward: the wait and message pumping happen entirely in the native host
            // call, and this method adds no checks of its own.
            SubstanceInterface.CRhinoApp_Wait(ms);
        }

        /// <summary>
        /// Call this function when you're going to wait a long time on a background non-worker
        /// thread, like a blocking kernel call waiting for an incoming network connection or so forth.
        /// Call DecrementFakeWorkerThreads after the blocking call completes.
        /// For example, while you're blocked, Rhino.Render's puffball won't continue rotating
        /// since that is done with an idle loop.
        /// </summary>
        public static void IncrementFakeWorkerThreads()
        {
            // Pair every call with DecrementFakeWorkerThreads, ideally in a finally block, so that
            // an exception during the blocking call cannot leave the counter raised.
            SubstanceInterface.RhinoWorkerThread_IncrementFakeWorkerThreads();
        }

        /// <summary>
        /// Call this function after a long blocking call on a background non-worker
        /// thread has completed, to balance a previous call to IncrementFakeWorkerThreads.
        /// </summary>
        public static void DecrementFakeWorkerThreads()
        {
            // A plain forward to the native decrement; the shown code keeps no managed count, so
            // balancing the calls is up to the caller.
            SubstanceInterface.RhinoWorkerThread_DecrementFakeWorkerThreads();
        }

        #endregion rhcommon_c functions

        #endregion Library Access

        #region Delegates

        /// <summary>
        /// The parameters must match Delegates.PROGRESSPROC exactly, because native code calls this
        /// through the pointer registered in SetCppHooks. Step 0 starts the status-bar meter, each
        /// step updates it and step 100 hides it.
        /// </summary>
        internal static void OnProgress(int i, IntPtr s)
        {
            // Step 0 opens the meter before the first update. A run that never reports 0 would
            // update a meter that was never shown.
            if (0 == i)
                ShowProgressBar();
            // The update runs for every step, including 0 and 100, so the meter is set to 100
            // before the hide request for the final step is issued. The string pointer s is not
            // read here.
            UpdateShowProgress(i);
            // Only the exact value 100 hides the meter. A run whose last report is, say, 99 leaves
            // the meter on screen.
            if (100 == i)
                HideProgressBar();
        }


        #endregion Delegates

        #region Rhino Progress Display

        /// <summary>
        /// Can be called from any thread, because the work is dispatched through InvokeOnUiThread.
        /// The meter range is fixed at 0 to 100 to match the step values that OnProgress receives.
        /// </summary>
        public static void ShowProgressBar()
        {
            // The cast picks the parameterless Action form of the lambda, so it can be passed as a
            // Delegate to InvokeOnUiThread.
            Rhino.RhinoApp.InvokeOnUiThread((System.Action)(() =>
            {
                // The message pane is cleared first, so the progress label appears without
                // leftover status text beside it.
                Rhino.UI.StatusBar.ClearMessagePane();
                // Arguments are lower limit 0, upper limit 100, the label, then flags that embed
                // the label in the meter and show the percentage complete.
                Rhino.UI.StatusBar.ShowProgressMeter(0, 100, "Substance - Rendering", true, true);
            }
            ));
        }

        /// <summary>
        /// iStep is expected in the 0 to 100 range set by ShowProgressBar; values outside it are
        /// passed on unchanged.
        /// </summary>
        public static void UpdateShowProgress(int iStep)
        {
            // The step is handed to InvokeOnUiThread as an argument instead of being captured, and
            // it arrives in the lambda as iEngineStep.
            Rhino.RhinoApp.InvokeOnUiThread((System.Action<int>)(iEngineStep =>
            {
                // The true flag makes the step an absolute position, not an increment. For
                // example, reports of 30 then 40 move the meter to 40, not to 70.
                Rhino.UI.StatusBar.UpdateProgressMeter(iEngineStep, true);
            }), iStep);
        }

        /// <summary>
        /// Dispatched to the UI thread like the show and update calls, so it can be called from the
        /// native progress callback.
        /// </summary>
        public static void HideProgressBar()
        {
            Rhino.RhinoApp.InvokeOnUiThread((System.Action)(() =>
            {
                Rhino.UI.StatusBar.HideProgressMeter();
            }
            ));
        }

        #endregion Rhino Progress Display

        #region SubstanceImporter API

        #region Enums

        /// <summary>
        /// Identifier for the texture channels.
        /// </summary>
        public enum ChannelUse
        {
            /// <summary>
            /// The explicit 0 starts the numbering, and every later member counts up by one:
            /// Channel_BaseColor is 1 and Channel_Normal is 8. These integers cross to native code
            /// through Channel_IsSupported and Output_Channel, so inserting or reordering members
            /// changes what each number means on the managed side.
            /// </summary>
            Channel_Diffuse = 0,
            Channel_BaseColor,
            Channel_Opacity,
            Channel_Emissive,
            Channel_EmissiveIntensity,
            Channel_Ambient,
            Channel_AmbientOcclusion,
            Channel_Mask,
            Channel_Normal,
            Channel_Bump,
            Channel_Height,
            Channel_HeightScale,
            Channel_HeightLevel,
            Channel_Displacement,
            Channel_Specular,
            Channel_SpecularLevel,
            Channel_SpecularEdgeColor,
            Channel_SpecularColor,
            Channel_Glossiness,
            Channel_Roughness,
            Channel_AnisotropyLevel,
            Channel_AnisotropyAngle,
            Channel_Transmissive,
            Channel_Reflection,
            Channel_Refraction,
            Channel_CoatWeight,
            Channel_CoatOpacity,
            Channel_CoatColor,
            Channel_CoatRoughness,
            Channel_CoatIOR,
            Channel_CoatSpecularLevel,
            Channel_CoatNormal,
            Channel_Environment,
            Channel_IOR,
            Channel_Dispersion,
            Channel_Translucency,
            Channel_AbsorptionColor,
            Channel_AbsorptionDistance,
            Channel_Scattering,
            Channel_ScatteringColor,
            Channel_ScatteringDistance,
            Channel_ScatteringDistanceScale,
            Channel_ScatteringRedShift,
            Channel_ScatteringRayleigh,
            /// <summary>
            /// The four upper-case scattering members take the values 44 through 47.
            /// </summary>
            Channel_SCATTERING0,
            Channel_SCATTERING1,
            Channel_SCATTERING2,
            Channel_SCATTERING3,
            /// <summary>
            /// Channel_Any sits in the middle of the list with value 48, so the members after it
            /// still count on from there: Channel_Metallic is 49.
            /// </summary>
            Channel_Any,
            Channel_Metallic,
            Channel_SheenOpacity,
            Channel_SheenColor,
            Channel_SheenRoughness,
            Channel_Panorama,
            /// <summary>
            /// The last member, value 54, which gives 55 members in all counting from 0.
            /// </summary>
            Channel_PhysicalSize,
        };

        #endregion Enums

        #region Channels

        /// <summary>
        /// Returns if texture channel is supported.
        /// Note: the value has to be cast from ChannelUse to int when calling the function.
        /// </summary>
        /// <param name="channel">texture channel (parameter needs to be cast as an int)</param>
        /// <return>bool</return>
        public static bool Channel_IsSupported(int channel) { return Substance_Channel_IsSupported(channel); }

        #endregion Channels

        #region StringHolders

        /// <summary>
        /// Creates an instance of the StringHolder class.
        /// </summary>
        /// <return>IntPtr The pointer to the created instance.</return>
        public static IntPtr StringHolder_New() { return SubstanceInterface.Substance_StringHolder_New(); }

        /// <summary>
        /// Destroys the Handler created by StringHolder_New
        /// </summary>
        /// <param name="pSH">the IntPtr pointing to the instance to be deleted.</param>
        public static void StringHolder_Delete(IntPtr pSH) { SubstanceInterface.Substance_StringHolder_Delete(pSH); }

        /// <summary>
        /// Converts the instance to its C# equivalent.
        /// </summary>
        /// <param name="pSH">the IntPtr pointing to the instance to be converted.</param>
        /// <return>IntPtr a pointer we can convert with the Marshal class.</return>
        public static IntPtr StringHolder_Get(IntPtr pSH) { return SubstanceInterface.Substance_StringHolder_Get(pSH); }

        /// <summary>
        /// Sets the value of a StringHolder instance.
        /// </summary>
        /// <param name="pSH">the IntPtr pointing to the instance to be modified.</param>
        public static void StringHolder_Set(IntPtr pSH, string s) { 
            // The string is marshalled with the default DllImport settings, which pass it to
            // native code as a narrow char string. A holder created with StringHolder_New should
            // stay alive until after this call.
            SubstanceInterface.Substance_StringHolder_Set(pSH, s); }

        #endregion StringHolders

        #region File

        /// <summary>
        /// Returns a native file handle that must later be freed with File_Delete. Creating the
        /// handle does not open the file; File_Open does that and reports success.
        /// </summary>
        public static IntPtr File_New(String path) { return SubstanceInterface.Substance_File_New(path); }

        /// <summary>
        /// Destroy the SubstanceFile instance
        /// </summary>
        public static void File_Delete(IntPtr pFile) { SubstanceInterface.Substance_File_Delete(pFile); }

        /// <summary>
        /// Returns true if the file was successfully opened (SubstanceFile)
        /// </summary>
        public static bool File_Open(IntPtr pFile) 
            { return SubstanceInterface.Substance_File_Open(pFile); }

        /// <summary>
        /// Gives the upper bound for the index passed to File_GraphInstance_GetAt. Valid indices
        /// run from 0 to this count minus one.
        /// </summary>
        public static int File_GraphInstance_Count(IntPtr pFile) 
            { return SubstanceInterface.Substance_File_GraphInstance_Count(pFile); }

        /// <summary>
        /// The index is passed to native code without a range check here, so callers should keep it
        /// below File_GraphInstance_Count.
        /// </summary>
        public static IntPtr File_GraphInstance_GetAt(IntPtr pFile, int index) 
            { return SubstanceInterface.Substance_File_GraphInstance_GetAt(pFile, index); }

        /// <summary>
        /// Sets A preset at a given index
        /// </summary>
        /// <param name="s">Preset</param>
        public static void File_SetCurrentPresetAt(IntPtr pFile, int index, string s)
            { SubstanceInterface.Substance_File_SetCurrentPresetAt(pFile, index, s); }

        /// <summary>
        /// Retrieve the Source of the file
        /// </summary>
        /// <param name="pFile">the IntPtr pointing to the file to be manipulated</param>
        /// <param name="pStringHolder">string saving path</param>
        public static void File_Source(IntPtr pFile, IntPtr pStringHolder) 
        { 
            // The result is written into the holder rather than returned. Read it with
            // StringHolder_Get after the call, then delete the holder when done.
            SubstanceInterface.Substance_File_Source(pFile, pStringHolder); 
        }

        #endregion File

        #region Inputs

        #region GraphInstance

        /// <summary>
        /// Returns a description handle that the GraphDescription_* wrappers take as pDesc,
        /// including the one from which presets are listed.
        /// </summary>
        public static IntPtr GraphInstance_Description(IntPtr pGraphInstance) 
            { return SubstanceInterface.Substance_GraphInstance_Description(pGraphInstance); }

        /// <summary>
        /// Takes a graph instance handle, the same kind returned by File_GraphInstance_GetAt.
        /// </summary>
        public static int GraphInstance_InputCount(IntPtr pGraphInstance) 
            { return SubstanceInterface.Substance_GraphInstance_InputCount(pGraphInstance); }

        /// <summary>
        /// Retrieves all the inputs that exist in the graph / material node
        /// Returns inputs (Substance_Input)
        /// </summary>
        public static IntPtr GraphInstance_InputGetAt(IntPtr pGraphInstance, int index) 
            { return SubstanceInterface.Substance_GraphInstance_InputGetAt(pGraphInstance, index); }

        #endregion GraphInstance

        #region Input

        /// <summary>
        /// Like the other string getters, this writes into a holder the caller created with
        /// StringHolder_New. Nothing is returned; the text is read back with StringHolder_Get.
        /// </summary>
        public static void Input_Label(IntPtr pInput, IntPtr pStringHolder) 
        { 
            SubstanceInterface.Substance_Input_Label(pInput, pStringHolder); 
        }

        /// <summary>
        /// Writes the input's group text into the caller's holder, in the same way as Input_Label.
        /// </summary>
        public static void Input_Group(IntPtr pInput, IntPtr pStringHolder) 
        { 
            SubstanceInterface.Substance_Input_Group(pInput, pStringHolder); 
        }

        /// <summary>
        /// Writes the identifier text into the holder. The numeric identifier is a separate value
        /// returned by Input_Id.
        /// </summary>
        public static void Input_UserFriendlyId(IntPtr pInput, IntPtr pStringHolder) 
        { 
            SubstanceInterface.Substance_Input_UserFriendlyId(pInput, pStringHolder); 
        }


        /// <summary>
        /// Returns the id of the input
        /// </summary>
        public static uint Input_Id(IntPtr pInput) 
            { return SubstanceInterface.Substance_Input_Id(pInput); }

        /// <summary>
        /// A plain forward that takes only the input handle, with no value argument.
        /// </summary>
        public static void Input_Reset(IntPtr pInput) 
        { 
            SubstanceInterface.Substance_Input_Reset(pInput); 
        }

        /// <summary>
        /// Returns the type of the input (Enum)
        /// </summary>
        public static int Input_ValueType(IntPtr pInput) 
            { return SubstanceInterface.Substance_Input_ValueType(pInput); }

        /// <summary>
        /// The value comes back as text in a holder, matching Input_SetValue, which takes the new
        /// value as a string. Numeric and other values therefore cross the boundary as text in both
        /// directions.
        /// </summary>
        public static void Input_GetValue(IntPtr pInput, IntPtr pStringHolder) 
        { 
            SubstanceInterface.Substance_Input_GetValue(pInput, pStringHolder); 
        }


        /// <summary>
        /// Modifies the content of the input
        /// </summary>
        public static void Input_SetValue(IntPtr pInput, string s)
        {
            // The string uses the default narrow-string marshalling of the DllImport declaration.
            SubstanceInterface.Substance_Input_SetValue(pInput, s);
        }

        /// <summary>
        /// pBytes must point to at least size bytes of unmanaged or pinned memory that stays valid
        /// for the whole call. The hash is passed through unchanged.
        /// </summary>
        public static void Input_SetValueAsImage(
            IntPtr pInput, IntPtr pBytes, int size, int hash) { 
            // Only the pointer crosses the boundary, not a managed array, so a managed byte array
            // must be pinned or copied to unmanaged memory before this call.
            SubstanceInterface.Substance_Input_SetValueAsImage(pInput, pBytes, size, hash); }

        /// <summary>
        /// A plain forward that returns the native int for the input as is.
        /// </summary>
        public static int Input_ImageUserData(IntPtr pInput) 
            { return SubstanceInterface.Substance_Input_ImageUserData(pInput); }

        /// <summary>
        /// Fills two caller-created holders and returns the native result as a bool. When it
        /// returns false, the shown code gives no sign that the holders were written.
        /// </summary>
        public static bool Input_MinMax(IntPtr pInput, IntPtr pStringHolder1, IntPtr pStringHolder2)
        { return SubstanceInterface.Substance_Input_MinMax(pInput, pStringHolder1, pStringHolder2); }

        /// <summary>
        /// The native one-byte bool is converted through the I1 return marshalling on the import.
        /// </summary>
        public static bool Input_IsVisible(IntPtr pInput) 
            { return SubstanceInterface.Substance_Input_IsVisible(pInput); }

        /// <summary>
        /// Forwarded like Input_IsVisible, using the same one-byte bool return marshalling.
        /// </summary>
        public static bool Input_IsNumerical(IntPtr pInput) 
            { return SubstanceInterface.Substance_Input_IsNumerical(pInput); }

        /// <summary>
        /// Returns the native widget code as a raw int. No enum for it is defined here.
        /// </summary>
        public static int Input_GuiWidget(IntPtr pInput) 
            { return SubstanceInterface.Substance_Input_GuiWidget(pInput); }

        #endregion Input

        #region GraphDescription

        /// <summary>
        /// Writes the graph label into the caller's holder.
        /// </summary>
        public static void GraphDescription_Label(IntPtr pDesc, IntPtr pStringHolder) 
        { 
            SubstanceInterface.Substance_GraphDescription_Label(pDesc, pStringHolder); 
        }

        /// <summary>
        /// Writes the package URL text into the caller's holder, in the same way as the label
        /// getter.
        /// </summary>
        public static void GraphDescription_PackageUrl(IntPtr pDesc, IntPtr pStringHolder) 
        { 
            SubstanceInterface.Substance_GraphDescription_PackageUrl(pDesc, pStringHolder); 
        }

        /// <summary>
        /// Get the absolute physical size of graph.
        /// </summary>
        /// <param name="pDesc">the IntPtr pointing to the referenced graph description.</param>
        public static void GraphDescription_PhysicalSize(IntPtr pDesc, ref float x, ref float y, ref float z)
        {
            // The ref parameters are passed on as out arguments, so whatever values x, y and z
            // held before the call are ignored, and the native call supplies all three.
            SubstanceInterface.Substance_GraphDescription_PhysicalSize(pDesc, out x, out y, out z);
        }

        /// <summary>
        /// Set the absolute physical size of graph.
        /// </summary>
        /// <param name="pDesc">the IntPtr pointing to the referenced graph description.</param>
        public static void GraphDescription_SetPhysicalSize(IntPtr pDesc, float x, float y, float z)
        {
            // Sets all three axes at once; there is no way to change a single axis through this
            // wrapper.
            SubstanceInterface.Substance_GraphDescription_SetPhysicalSize(pDesc, x, y, z);
        }

        /// <summary>
        /// Returns a presets collection handle to use with Presets_Count and Presets_GetAt.
        /// </summary>
        public static IntPtr GraphDescription_Presets(IntPtr pDesc) 
            { return SubstanceInterface.Substance_GraphDescription_Presets(pDesc); }

        public static int Presets_Count(IntPtr pPresets)
        { 
            // Gives the bound for Presets_GetAt: valid indices are 0 to this count minus one.
            return SubstanceInterface.Substance_Presets_Count(pPresets); 
        }

        /// <summary>
        /// The index is not range-checked here before it reaches native code.
        /// </summary>
        public static IntPtr Presets_GetAt(IntPtr pPresets, int index) 
            { return SubstanceInterface.Substance_Presets_GetAt(pPresets, index); }

        public static void Preset_Label(IntPtr pPreset, IntPtr pStringHolder) 
        { 
            // Writes the preset's label into a caller-created holder.
            SubstanceInterface.Substance_Preset_Label(pPreset, pStringHolder); 
        }

        public static void Preset_Apply(IntPtr pPreset, IntPtr pInstance)
        {
            // Takes both a preset handle and a target instance handle. The preset is applied to
            // whichever instance is passed, not necessarily the one its description came from.
            SubstanceInterface.Substance_Preset_Apply(pPreset, pInstance);
        }

        #endregion GraphDescription

        #endregion Input

        #region Outputs

        #region File

        /// <summary>
        /// Gets a texture Output from the graph at a given index
        /// </summary>
        /// <param name="pFile">graph contains texture</param>
        /// <param name="i">index of the texture</param>
        /// <returns>texture</returns>
        public static IntPtr File_Output(IntPtr pFile, int i) { return SubstanceInterface.Substance_File_Output(pFile, i); }
        #endregion File

        #region Image

        /// <summary>
        /// Gives the bound for Output_ImageAt's index: 0 to this count minus one.
        /// </summary>
        public static int Output_ImageCount(IntPtr pOutput) 
            { return SubstanceInterface.Substance_Output_ImageCount(pOutput); }

        /// <summary>
        /// Returns an image handle for the Image_* wrappers, such as Image_Type and Image_Size.
        /// </summary>
        public static IntPtr Output_ImageAt(IntPtr pOutput, int index) 
            { return SubstanceInterface.Substance_Output_ImageAt(pOutput, index); }

        /// <summary>
        /// Gives the byte length to use with Image_Buffer. For example,
        /// Marshal.Copy(Image_Buffer(p), array, 0, Image_BufferSize(p)) copies the whole buffer
        /// into a managed array.
        /// </summary>
        public static int Image_BufferSize(IntPtr pImage) 
            { return SubstanceInterface.Substance_Image_BufferSize(pImage); }

        /// <summary>
        /// Returns a raw pointer into native memory. It is not freed or copied here, so read it
        /// while the image handle is still valid.
        /// </summary>
        public static IntPtr Image_Buffer(IntPtr pImage) { return SubstanceInterface.Substance_Image_Buffer(pImage); }

        /// <summary>
        /// Returns the type of the image
        /// </summary>
        public static String Image_Type(IntPtr pImage)
        {
            // The native call returns a pointer to a C string, or zero when there is none.
            IntPtr ptr = SubstanceInterface.Substance_Image_Type(pImage);

            // A zero pointer becomes an empty string, so callers never get null from this method.
            if (IntPtr.Zero == ptr) {
                return "";
            } else {
                // The pointer is read as a narrow ANSI string and is not freed here.
                return Marshal.PtrToStringAnsi(ptr);
            }
        }

        /// <summary>
        /// Returns the channel as an int. It can be compared with ChannelUse values by casting.
        /// </summary>
        public static int Image_Channel(IntPtr pImage) 
            { return SubstanceInterface.Substance_Image_Channel(pImage); }

        /// <summary>
        /// A plain forward that returns the native unsigned id for the image.
        /// </summary>
        public static uint Image_Id(IntPtr pImage) 
            { return SubstanceInterface.Substance_Image_Id(pImage); }

        /// <summary>
        /// Width and height are written only after the native call returns, both together in one
        /// step.
        /// </summary>
        public static void Image_Size(IntPtr pImage, ref int width, ref int height) 
        { 
            // The locals start at 0 because they are the out targets for the native call.
            int w = 0, h = 0;
            // The native call writes both dimensions through the out locals.
            SubstanceInterface.Substance_Image_Size(pImage, out w, out h);
            width = w; height = h;
        }


        #endregion Image

        #region Renderer

        /// <summary>
        /// Returns a renderer handle that must later be freed with Renderer_Delete.
        /// </summary>
        public static IntPtr Renderer_New() { return SubstanceInterface.Substance_Renderer_New(); }

        /// <summary>
        /// A plain forward that destroys the handle made by Renderer_New.
        /// </summary>
        public static void Renderer_Delete(IntPtr pRenderer) { SubstanceInterface.Substance_Renderer_Delete(pRenderer); }

        public static void Renderer_AddFile(IntPtr pRenderer, IntPtr pFile)
        {
            // Files are attached to the renderer by handle, so each file handle should stay alive
            // for as long as the renderer may use it.
            SubstanceInterface.Substance_Renderer_AddFile(pRenderer, pFile);
        }

        /// <summary>
        /// The bool argument uses default parameter marshalling, which passes a four-byte Win32
        /// BOOL, while the return value is marshalled as one byte through I1.
        /// </summary>
        public static bool Renderer_Render(IntPtr pRenderer, bool bForceOutputRendering) { 
            return SubstanceInterface.Substance_Renderer_Render(pRenderer, bForceOutputRendering); }

        /// <summary>
        /// Returns the native progress value as a plain int, separate from the values that reach
        /// OnProgress through the registered callback.
        /// </summary>
        public static int Renderer_Progress(IntPtr pRenderer) 
            { return SubstanceInterface.Substance_Renderer_Progress(pRenderer); }

        public static void Renderer_Timings(IntPtr pRenderer, ref uint total, ref uint rendering) {
            // The native call reports four values, and r1 and r2 receive the last two.
            uint t = 0, r = 0, r1 = 0, r2 = 0;
            SubstanceInterface.Substance_Renderer_Timings(pRenderer, out t, out r, out r1, out r2);
            // Only total and rendering are handed back to the caller; the other two values are
            // dropped.
            total = t; rendering = r;
        }

        #endregion Renderer

        #region Output

        #region GraphInstance

        public static int GraphInstance_OutputCount(IntPtr pGraphInstance) 
        { 
            // Gives the bound for GraphInstance_OutputGetAt.
            return SubstanceInterface.Substance_GraphInstance_OutputCount(pGraphInstance); 
        }

        public static IntPtr GraphInstance_OutputGetAt(IntPtr pGraphInstance, int index)
        {
            // The index is not checked against GraphInstance_OutputCount before it reaches native
            // code.
            return SubstanceInterface.Substance_GraphInstance_OutputGetAt(pGraphInstance, index);
        }

        /// <summary>
        /// A separate count from GraphInstance_OutputCount, with its own index range, used with
        /// GraphInstance_TexturedOutputGetAt.
        /// </summary>
        public static int GraphInstance_TexturedOutputCount(IntPtr pGraphInstance) 
            { return SubstanceInterface.Substance_GraphInstance_TexturedOutputCount(pGraphInstance); }

        public static IntPtr GraphInstance_TexturedOutputGetAt(IntPtr pGraphInstance, int index)
        {
            // Use indices below GraphInstance_TexturedOutputCount, not below
            // GraphInstance_OutputCount, since the two counts are separate.
            return SubstanceInterface.Substance_GraphInstance_TexturedOutputGetAt(pGraphInstance, index);
        }

        #endregion GraphInstance

        public static void Output_Label(IntPtr pOutput, IntPtr pStringHolder) 
        { 
            // Writes the output's label into a caller-created holder.
            SubstanceInterface.Substance_Output_Label(pOutput, pStringHolder); 
        }

        public static void Output_UserFriendlyId(IntPtr pOutput, IntPtr pStringHolder) 
        { 
            // Writes the identifier text into the holder; Output_Id returns the numeric id
            // separately.
            SubstanceInterface.Substance_Output_UserFriendlyId(pOutput, pStringHolder); 
        }

        /// <summary>
        /// A plain forward that returns the native unsigned id for the output.
        /// </summary>
        public static uint Output_Id(IntPtr pOutput) 
            { return SubstanceInterface.Substance_Output_Id(pOutput); }

        /// <summary>
        /// Returns the channel as an int, comparable with ChannelUse by casting.
        /// </summary>
        public static int Output_Channel(IntPtr pOutput) 
            { return SubstanceInterface.Substance_Output_Channel(pOutput); }

        /// <summary>
        /// Reads the flag set by Output_Enable, converted through the one-byte bool return
        /// marshalling.
        /// </summary>
        public static bool Output_IsEnabled(IntPtr pOutput) 
            { return SubstanceInterface.Substance_Output_IsEnabled(pOutput); }

        public static void Output_Enable(IntPtr pOutput, bool bEnable)
        {
            // The bool argument is passed with default four-byte BOOL marshalling.
            SubstanceInterface.Substance_Output_Enable(pOutput, bEnable);
        }

        /// <summary>
        /// Returns a texture handle for the Texture_* wrappers.
        /// </summary>
        public static IntPtr Output_Texture(IntPtr pOutput) 
            { return SubstanceInterface.Substance_Output_Texture(pOutput); }

        #endregion Output

        #region Texture

        /// <summary>
        /// Returns the native channel-order code as a raw int.
        /// </summary>
        public static int Texture_ChannelOrder(IntPtr pTexture) 
            { return SubstanceInterface.Substance_Texture_ChannelOrder(pTexture); }

        public static void Texture_Size(IntPtr pTexture, ref int width, ref int height) { 
            // Locals start at 0 and are copied to the ref parameters after the native call, as in
            // Image_Size.
            int w = 0, h = 0;
            SubstanceInterface.Substance_Texture_Size(pTexture, out w, out h);
            width = w; height = h;
        }

        /// <summary>
        /// Gives the byte length for copying from Texture_Buffer.
        /// </summary>
        public static int Texture_BufferSize(IntPtr pTexture) 
            { return SubstanceInterface.Substance_Texture_BufferSize(pTexture); }

        /// <summary>
        /// Returns a raw pointer into native memory that is neither copied nor freed here.
        /// </summary>
        public static IntPtr Texture_Buffer(IntPtr pTexture) 
            { return SubstanceInterface.Substance_Texture_Buffer(pTexture); }

        #endregion Texture

        #region Engine

        /// <summary>
        /// The native call receives minor before major, so the outputs come back in that order. The
        /// pEngineName pointer is passed through unchanged.
        /// </summary>
        public static void Engine_Info(
            ref uint minor, ref uint major, ref uint patch, ref uint EngineId, IntPtr pEngineName)
        { SubstanceInterface.Substance_Engine_Info(out minor, out major, out patch, out EngineId, pEngineName); }
        #endregion Engine

        #endregion Outputs

        #endregion SubstanceImporter API

        #region Setup CPP
        /// <summary>
        /// Registers the callback when bInitialize is true and clears it when it is false.
        /// </summary>
        internal static void SetCppHooks(bool bInitialize)
        {
            if (bInitialize)
            {
                // Passes the static m_Progress field, so the delegate that native code calls stays
                // reachable after this method returns.
                SubstanceSetCallbacks(m_Progress);
            }
            else
            {
                // Passing null marshals a null function pointer, which clears the registered
                // progress callback.
                SubstanceSetCallbacks(null);
            }
        }
        #endregion setup c++

        #region SubstanceImporter Functions

        #region Channels
        /// <summary>
        /// I1 return marshalling reads the native result as a one-byte bool, instead of the
        /// four-byte BOOL that is the default for bool returns.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool Substance_Channel_IsSupported(int channel);
        #endregion Channels

        #region StringHolders
        /// <summary>
        /// Allocates a native holder. The shown code never frees it automatically;
        /// StringHolder_Delete must be called.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_StringHolder_New();

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_StringHolder_Delete(IntPtr pSH);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_StringHolder_Get(IntPtr pSH);

        /// <summary>
        /// The String parameter has no CharSet or MarshalAs attribute, so the default DllImport
        /// narrow-string marshalling applies.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_StringHolder_Set(IntPtr pSH, String s);
        #endregion StringHolders

        #region File
        /// <summary>
        /// The path is marshalled with the same default narrow-string rules as the other String
        /// parameters.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_File_New(String path);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_File_Delete(IntPtr pFile);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool Substance_File_Open(IntPtr pFile);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_File_GraphInstance_Count(IntPtr pFile);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_File_GraphInstance_GetAt(IntPtr pFile, int index);

        /// <summary>
        /// The index and preset string are passed straight through to native code.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_File_SetCurrentPresetAt(IntPtr pFile, int index, String s);
        /// <summary>
        /// Writes into the holder passed as the second argument.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_File_Source(IntPtr pFile, IntPtr pStringHolder);
        #endregion File

        #region Inputs

        #region GraphInstance
        /// <summary>
        /// Returns the description handle used by the GraphDescription_* imports.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_GraphInstance_Description(IntPtr pGraphInstance);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_GraphInstance_InputCount(IntPtr pGraphInstance);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_GraphInstance_InputGetAt(IntPtr pGraphInstance, int index);
        #endregion GraphInstance

        #region Input

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Input_Label(IntPtr pInput, IntPtr pStringHolder);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Input_Group(IntPtr pInput, IntPtr pStringHolder);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Input_UserFriendlyId(IntPtr pInput, IntPtr pStringHolder);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint Substance_Input_Id(IntPtr pInput);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Input_Reset(IntPtr pInput);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Input_ValueType(IntPtr pInput);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Input_GetValue(IntPtr pInput, IntPtr pStringHolder);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Input_SetValue(IntPtr pInput, String s);
        
        /// <summary>
        /// Takes a raw pointer and a byte count, so no managed array is marshalled by this
        /// declaration.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Input_SetValueAsImage(IntPtr pInput, IntPtr pBytes, int size, int hash);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Input_ImageUserData(IntPtr pInput);

        /// <summary>
        /// Both holder pointers are written by native code; the bool result is marshalled as one
        /// byte.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool Substance_Input_MinMax(IntPtr pInput, IntPtr pStringHolder1, IntPtr pStringHolder2);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool Substance_Input_IsVisible(IntPtr pInput);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool Substance_Input_IsNumerical(IntPtr pInput);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Input_GuiWidget(IntPtr pInput);
        #endregion Input

        #region GraphDescription

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_GraphDescription_Label(IntPtr pDesc, IntPtr pStringHolder);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_GraphDescription_PackageUrl(IntPtr pDesc, IntPtr pStringHolder);

        /// <summary>
        /// Declared with out floats, which lets the wrapper pass its ref parameters straight
        /// through.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_GraphDescription_PhysicalSize(IntPtr pDesc, out float x, out float y, out float z);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_GraphDescription_SetPhysicalSize(IntPtr pDesc, float x, float y, float z);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_GraphDescription_Presets(IntPtr pDesc);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Presets_Count(IntPtr pPresets);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_Presets_GetAt(IntPtr pPresets, int index);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Preset_Label(IntPtr pPreset, IntPtr pStringHolder);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Preset_Apply(IntPtr pPreset, IntPtr pInstance);

        #endregion GraphDescription

        #endregion Inputs

        #region Outputs
        #region File

        /// <summary>
        /// The only import here whose parameters are named p and i.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_File_Output(IntPtr p, int i);

        #endregion File

        #region Image
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Output_ImageCount(IntPtr pOutput);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_Output_ImageAt(IntPtr pOutput, int index);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Image_BufferSize(IntPtr pImage);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_Image_Buffer(IntPtr pImage);
        
        /// <summary>
        /// Declared as returning IntPtr rather than string, so the wrapper can test for a zero
        /// pointer and read the text itself.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_Image_Type(IntPtr pImage);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Image_Channel(IntPtr pImage);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint Substance_Image_Id(IntPtr pImage);
        
        /// <summary>
        /// Both dimensions are returned through out ints.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Image_Size(IntPtr pImage, out int width, out int height);

        #endregion Image

        #region Renderer
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_Renderer_New();
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Renderer_Delete(IntPtr pRenderer);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Renderer_AddFile(IntPtr pRenderer, IntPtr pFile);
        
        /// <summary>
        /// Mixes a one-byte bool return with a default-marshalled bool parameter.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool Substance_Renderer_Render(IntPtr pRenderer, bool bForceOutputRendering);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Renderer_Progress(IntPtr pRenderer);
        
        /// <summary>
        /// Declares four out values, of which the wrapper keeps the first two.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Renderer_Timings(IntPtr pRenderer, out uint total, out uint rendering, out uint reserved1, out uint reserved2);
        #endregion Renderer

        #region Output

        #region GraphInstance

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_GraphInstance_OutputCount(IntPtr pGraphInstance);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_GraphInstance_OutputGetAt(IntPtr pGraphInstance, int index);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_GraphInstance_TexturedOutputCount(IntPtr pGraphInstance);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_GraphInstance_TexturedOutputGetAt(IntPtr pGraphInstance, int index);
        #endregion GraphInstance
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Output_Label(IntPtr pOutput, IntPtr pStringHolder);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Output_UserFriendlyId(IntPtr pOutput, IntPtr pStringHolder);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint Substance_Output_Id(IntPtr pOutput);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Output_Channel(IntPtr pOutput);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool Substance_Output_IsEnabled(IntPtr pOutput);
        
        /// <summary>
        /// The bool parameter has no MarshalAs attribute, so it is passed as a four-byte BOOL.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Output_Enable(IntPtr pOutput, bool bEnable);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_Output_Texture(IntPtr pOutput);

        #endregion Output

        #region Texture
       
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Texture_ChannelOrder(IntPtr pTexture);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Texture_Size(IntPtr pTexture, out int width, out int height);
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Substance_Texture_BufferSize(IntPtr pTexture);
        
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Substance_Texture_Buffer(IntPtr pTexture);

        #endregion Texture

        #region Engine
        /// <summary>
        /// The version parts are declared in the order minor, major, patch, followed by the engine
        /// id and a raw name pointer.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Substance_Engine_Info(
            out uint minor, out uint major, out uint patch, out uint EngineId, IntPtr EngineName);

        #endregion Engine

        #endregion Outputs

        #endregion SubstanceImporter Functions

        #region Callbacks

        // The delegate is marshalled to native code as a function pointer.
        [DllImport(SubstanceInterface.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SubstanceSetCallbacks(SubstanceInterface.Delegates.PROGRESSPROC progress);

        #endregion Callbacks
    }
}
