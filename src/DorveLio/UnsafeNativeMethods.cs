/*
 * Loads a native library from the folder this assembly was loaded from and exposes its exports as
 * public static delegates that callers invoke directly. setup must run first. It loads the library
 * through a DllLoadUtilsWindows loader, stores the module handle, then looks up each export by
 * name and turns its address into a typed delegate through resolveFunctionPointer. The delegate
 * fields are process-wide shared state. Any field setup did not reach keeps its previous value,
 * which is null unless an earlier setup assigned it. The delegate types at the end fix the cdecl
 * calling convention and the parameter layout each export is marshalled with.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DorveLio
{

   /// <summary>
   /// Static holder for the loaded library and its delegates; there is no instance state, so every
   /// caller shares one set of function pointers, and a second setup overwrites the handle and
   /// fields left by the first.
   /// </summary>
   internal static class UnsafeNativeMethods
   {
      public static string getCurrentDirectory()
      {
         // there is no good cross platform way to determine the current directory when using .NET
         // hack it by using the assembly location
         var path = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
         // Unescaping has to come before GetDirectoryName; otherwise sequences such as %20 stay in
         // the folder name and the path handed to LoadLibrary names a folder that does not exist.
         return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(path.Path));
      }

      /// <summary>
      /// Module handle from LoadLibrary; every GetProcAddress lookup in resolveFunctionPointer uses
      /// it, so it must be set before any lookup runs, and IntPtr.Zero marks a failed load.
      /// </summary>
      private static IntPtr pDll;
      /// <summary>
      /// Loader used both to load the library and to look up its exports; setup assigns it before
      /// anything else, and resolveFunctionPointer dereferences it, so no lookup may run before
      /// setup.
      /// </summary>
      private static DllLoadUtils utils;

      /// <summary>
      /// Session exports. Each field is null until setup resolves it, and callers invoke them
      /// directly, so calling one before a successful setup throws a NullReferenceException rather
      /// than reaching native code.
      /// </summary>
      public static setActiveCamFunc setActiveCam;
      public static connectFunc connect;
      public static hadModelFunc hadModel;
      public static disconnectFunc disconnect;
      public static getLastErrorFunc getLastError;

      /// <summary>
      /// Scene-structure and mesh exports, named in begin/end pairs for groups, instance objects
      /// and triangle objects, with transform, flags and geometry arrays in between; nothing on
      /// this side checks that the calls come in a matching order.
      /// </summary>
      public static openFileFunc openFile;
      public static closeFileFunc closeFile;
      public static beginGroupFunc beginGroup;
      public static endGroupFunc endGroup;
      public static transformFunc transform;
      public static setFlagsFunc setFlags;
      public static beginInstanceObjectFunc beginInstanceObject;
      public static endInstanceObjectFunc endInstanceObject;
      public static setInstanceIdFunc setInstanceId;
      public static beginTriangleObjectFunc beginTriangleObject;
      public static endTriangleObjectFunc endTriangleObject;
      public static addVerticesFunc addVertices;
      public static addIndicesFunc addIndices;
      public static addNormalsFunc addNormals;
      public static addUvsFunc addUvs;

      /// <summary>
      /// NURBS surface and trim-curve exports. Surfaces are described by parameter ranges and
      /// orders, knot arrays and control points carrying a w component. Trims are described by
      /// count, inside flag, order, knots, domain and weighted 2D points.
      /// </summary>
      public static beginNURBSObjectFunc beginNURBSObject;
      public static beginNURBSInstanceFunc beginNURBSInstance;
      public static endNURBSObjectFunc endNURBSObject;
      public static endNURBSInstanceFunc endNURBSInstance;
      public static setNURBSParamsFunc setNURBSParams;
      public static addSurfaceKnotsFunc addSurfaceKnots;
      public static addSurfaceControlPointFunc addSurfaceControlPoint;
      public static addTrimCountFunc addTrimCount;
      public static addTrimInsideFunc addTrimInside;
      public static addTrimOrderFunc addTrimOrder;
      public static addTrimKnotsFunc addTrimKnots;
      public static addTrimDomainFunc addTrimDomain;
      public static addTrimControlPointFunc addTrimControlPoint;

      /// <summary>
      /// Layered material exports: base, specular, transmission, subsurface, coat, fuzz, emission,
      /// thin film and geometry each have their own weight, color or scalar setters, while the
      /// texture setters pick their target parameter by an integer code.
      /// </summary>
      public static setMaterialNameFunc setMaterialName;
      public static setMaterialFunc setMaterial;
      public static setBaseWeightFunc setBaseWeight;
      public static setBaseColorFunc setBaseColor;
      public static setBaseMetalnessFunc setBaseMetalness;
      public static setBaseDiffuseRoughnessFunc setBaseDiffuseRoughness;
      public static setSpecularWeightFunc setSpecularWeight;
      public static setSpecularColorFunc setSpecularColor;
      public static setSpecularRoughnessFunc setSpecularRoughness;
      public static setSpecularRoughnessAnisotropyFunc setSpecularRoughnessAnisotropy;
      public static setSpecularIorFunc setSpecularIor;
      public static setTransmissionWeightFunc setTransmissionWeight;
      public static setTransmissionColorFunc setTransmissionColor;
      public static setTransmissionDepthFunc setTransmissionDepth;
      public static setTransmissionScatterFunc setTransmissionScatter;
      public static setTransmissionScatterAniFunc setTransmissionScatterAni;
      public static setTransmissionDispScaleFunc setTransmissionDispScale;
      public static setTransmissionDispAbbeNumberFunc setTransmissionDispAbbeNumber;
      public static setSubsurfaceWeightFunc setSubsurfaceWeight;
      public static setSubsurfaceColorFunc setSubsurfaceColor;
      public static setSubsurfaceRadiusFunc setSubsurfaceRadius;
      public static setSubsurfaceRadiusScaleFunc setSubsurfaceRadiusScale;
      public static setSubsurfaceScatterAnisotropyFunc setSubsurfaceScatterAnisotropy;
      public static setCoatWeightFunc setCoatWeight;
      public static setCoatColorFunc setCoatColor;
      public static setCoatRoughnessFunc setCoatRoughness;
      public static setCoatRoughnessAnisotropyFunc setCoatRoughnessAnisotropy;
      public static setCoatIORFunc setCoatIOR;
      public static setCoatDarkeningFunc setCoatDarkening;
      public static setFuzzWeightFunc setFuzzWeight;
      public static setFuzzColorFunc setFuzzColor;
      public static setFuzzRoughnessFunc setFuzzRoughness;
      public static setEmissionLuminanceFunc setEmissionLuminance;
      public static setEmissionColorFunc setEmissionColor;
      public static setThinFilmWeightFunc setThinFilmWeight;
      public static setThinFilmThicknessFunc setThinFilmThickness;
      public static setThinFilmIORFunc setThinFilmIOR;
      public static setGeometryOpacityFunc setGeometryOpacity;
      public static setGeometryThinWalledFunc setGeometryThinWalled;
      public static setTextureFunc setTexture;
      public static setTextureScaleFunc setTextureScale;
      public static setTextureShiftFunc setTextureShift;
      public static setTextureAngleFunc setTextureAngle;
      
      /// <summary>
      /// A second, smaller set of material setters with single diffuse, specular, roughness,
      /// metallic and IOR values and three named texture slots; setMaterialType takes an integer
      /// whose meaning is defined on the native side.
      /// </summary>
      public static setDiffuseFunc setDiffuse;
      public static setSpecularFunc setSpecular;
      public static setRoughnessFunc setRoughness;
      public static setMetallicFunc setMetallic;
      public static setIORFunc setIOR;
      public static setMaterialTypeFunc setMaterialType;
      public static setDiffuseTextureFunc setDiffuseTexture;
      public static setBumpTextureFunc setBumpTexture;
      public static setOpacityTextureFunc setOpacityTexture;
      public static setDiffuseTextureScaleFunc setDiffuseTextureScale;
      public static setBumpTextureScaleFunc setBumpTextureScale;
      public static setOpacityTextureScaleFunc setOpacityTextureScale;
      public static setMeterScaleFunc setMeterScale;

      /// <summary>
      /// Camera exports, opened with a name and closed with endCamera; location, direction and up
      /// are double-precision vectors, and setWindow gives a left, right, bottom, top extent.
      /// </summary>
      public static beginCameraFunc beginCamera;
      public static setLocationFunc setLocation;
      public static setDirectionFunc setDirection;
      public static setUpFunc setUp;
      public static setFovFunc setFov;
      public static setWindowFunc setWindow;
      public static setProjectionFunc setProjection;
      public static endCameraFunc endCamera;
      /// <summary>
      /// getKSSVersion reports a major and a minor number through ref parameters; setUseOpenPBR
      /// passes a single flag.
      /// </summary>
      public static getKSSVersionFunc getKSSVersion;
      public static setUseOpenPBRFunc setUseOpenPBR;

      /// <summary>
      /// Looks up one export and stores it as a delegate of type T in the field passed by ref, so
      /// one generic helper can fill every field. Returns false when the export is missing and
      /// leaves func unchanged; setup relies on that return value to stop further lookups.
      /// </summary>
      static bool resolveFunctionPointer<T>(string name, ref T func)
      {
         // The name must match the exported symbol exactly, including case; any other spelling
         // fails here and comes back only as a false result.
         var p = utils.GetProcAddress(pDll, name);
         if (p == IntPtr.Zero)
            return false;
         // GetDelegateForFunctionPointer returns Delegate, and C# will not cast that straight to
         // an unconstrained type parameter, so it goes through object first. T must be a
         // non-generic delegate type, and its UnmanagedFunctionPointer attribute governs how
         // arguments are marshalled on each call.
         func = (T) (object) Marshal.GetDelegateForFunctionPointer(p, typeof(T));
         return true;
      }

      /// <summary>
      /// Loads the DorveLio Scene Syncronizer core DLL.
      /// </summary>
      public static bool setup()
      {
         // The library is expected next to the assembly; the name is joined with a backslash,
         // matching the Windows loader chosen below.
         var name = getCurrentDirectory() + @"\sceneapi_wrapper_rhino.dll";

         // Windows loader implementation; resolveFunctionPointer reuses this same instance for
         // every lookup.
         utils = new DllLoadUtilsWindows();
         
         pDll = utils.LoadLibrary(name);
         // If the library cannot be loaded, setup returns before any lookup, so every delegate
         // field keeps whatever value it already had.
         if (pDll == IntPtr.Zero)
            return false;

         // success is chained with && on each line, so after the first missing export the
         // remaining lookups are skipped and their fields are left as they were. For example, if
         // hadModel were missing, setActiveCam and connect would be assigned, the hadModel lookup
         // would return false, and disconnect through setUseOpenPBR would never be looked up.
         bool success = true;

         // Session exports are resolved first, so a library lacking any of them fails before the
         // scene, material or camera lookups run.
         success = success && resolveFunctionPointer<setActiveCamFunc>("setActiveCam", ref setActiveCam);
         success = success && resolveFunctionPointer<connectFunc>("connect", ref connect);
         success = success && resolveFunctionPointer<hadModelFunc>("hadModel", ref hadModel);
         success = success && resolveFunctionPointer<disconnectFunc>("disconnect", ref disconnect);
         // The export is named getError while the field is getLastError; the string here is what
         // has to match the library.
         success = success && resolveFunctionPointer<getLastErrorFunc>("getError", ref getLastError);

         success = success && resolveFunctionPointer<openFileFunc>("openFile", ref openFile);
         success = success && resolveFunctionPointer<closeFileFunc>("closeFile", ref closeFile);
         success = success && resolveFunctionPointer<beginGroupFunc>("beginGroup", ref beginGroup);
         success = success && resolveFunctionPointer<endGroupFunc>("endGroup", ref endGroup);
         success = success && resolveFunctionPointer<transformFunc>("transform", ref transform);
         success = success && resolveFunctionPointer<setFlagsFunc>("setFlags", ref setFlags);
         success = success && resolveFunctionPointer<beginInstanceObjectFunc>("beginInstanceObject", ref beginInstanceObject);
         success = success && resolveFunctionPointer<endInstanceObjectFunc>("endInstanceObject", ref endInstanceObject);
         success = success && resolveFunctionPointer<setInstanceIdFunc>("setInstanceId", ref setInstanceId);
         success = success && resolveFunctionPointer<beginTriangleObjectFunc>("beginTriangleObject", ref beginTriangleObject);
         success = success && resolveFunctionPointer<endTriangleObjectFunc>("endTriangleObject", ref endTriangleObject);
         success = success && resolveFunctionPointer<addVerticesFunc>("addVertices", ref addVertices);
         success = success && resolveFunctionPointer<addIndicesFunc>("addIndices", ref addIndices);
         success = success && resolveFunctionPointer<addNormalsFunc>("addNormals", ref addNormals);
         success = success && resolveFunctionPointer<addUvsFunc>("addUvs", ref addUvs);

         // NURBS exports are resolved as one run; a failure here leaves every material and camera
         // field untouched.
         success = success && resolveFunctionPointer<beginNURBSObjectFunc>("beginNURBSObject", ref beginNURBSObject);
         success = success && resolveFunctionPointer<beginNURBSInstanceFunc>("beginNURBSInstance", ref beginNURBSInstance);
         success = success && resolveFunctionPointer<endNURBSObjectFunc>("endNURBSObject", ref endNURBSObject);
         success = success && resolveFunctionPointer<endNURBSInstanceFunc>("endNURBSInstance", ref endNURBSInstance);
         success = success && resolveFunctionPointer<setNURBSParamsFunc>("setNURBSParams", ref setNURBSParams);
         success = success && resolveFunctionPointer<addSurfaceKnotsFunc>("addSurfaceKnots", ref addSurfaceKnots);
         success = success && resolveFunctionPointer<addSurfaceControlPointFunc>("addSurfaceControlPoint", ref addSurfaceControlPoint);
         success = success && resolveFunctionPointer<addTrimCountFunc>("addTrimCount", ref addTrimCount);
         success = success && resolveFunctionPointer<addTrimInsideFunc>("addTrimInside", ref addTrimInside);
         success = success && resolveFunctionPointer<addTrimOrderFunc>("addTrimOrder", ref addTrimOrder);
         success = success && resolveFunctionPointer<addTrimKnotsFunc>("addTrimKnots", ref addTrimKnots);
         success = success && resolveFunctionPointer<addTrimDomainFunc>("addTrimDomain", ref addTrimDomain);
         success = success && resolveFunctionPointer<addTrimControlPointFunc>("addTrimControlPoint", ref addTrimControlPoint);

         // Lookup order does not have to follow field order; it only decides which fields are
         // already filled when a missing export ends the chain.
         success = success && resolveFunctionPointer<setMaterialFunc>("setMaterial", ref setMaterial);
         success = success && resolveFunctionPointer<setMaterialNameFunc>("setMaterialName", ref setMaterialName);
         success = success && resolveFunctionPointer<setBaseWeightFunc>("setBaseWeight", ref setBaseWeight);
         success = success && resolveFunctionPointer<setBaseColorFunc>("setBaseColor", ref setBaseColor);
         success = success && resolveFunctionPointer<setBaseMetalnessFunc>("setBaseMetalness", ref setBaseMetalness);
         success = success && resolveFunctionPointer<setBaseDiffuseRoughnessFunc>("setBaseDiffuseRoughness", ref setBaseDiffuseRoughness);
         success = success && resolveFunctionPointer<setSpecularWeightFunc>("setSpecularWeight", ref setSpecularWeight);
         success = success && resolveFunctionPointer<setSpecularColorFunc>("setSpecularColor", ref setSpecularColor);
         success = success && resolveFunctionPointer<setSpecularRoughnessFunc>("setSpecularRoughness", ref setSpecularRoughness);
         success = success && resolveFunctionPointer<setSpecularRoughnessAnisotropyFunc>("setSpecularRoughnessAnisotropy", ref setSpecularRoughnessAnisotropy);
         success = success && resolveFunctionPointer<setSpecularIorFunc>("setSpecularIor", ref setSpecularIor);
         success = success && resolveFunctionPointer<setTransmissionWeightFunc>("setTransmissionWeight", ref setTransmissionWeight);
         success = success && resolveFunctionPointer<setTransmissionColorFunc>("setTransmissionColor", ref setTransmissionColor);
         success = success && resolveFunctionPointer<setTransmissionDepthFunc>("setTransmissionDepth", ref setTransmissionDepth);
         success = success && resolveFunctionPointer<setTransmissionScatterFunc>("setTransmissionScatter", ref setTransmissionScatter);
         success = success && resolveFunctionPointer<setTransmissionScatterAniFunc>("setTransmissionScatterAni", ref setTransmissionScatterAni);
         success = success && resolveFunctionPointer<setTransmissionDispScaleFunc>("setTransmissionDispScale", ref setTransmissionDispScale);
         success = success && resolveFunctionPointer<setTransmissionDispAbbeNumberFunc>("setTransmissionDispAbbeNumber", ref setTransmissionDispAbbeNumber);
         success = success && resolveFunctionPointer<setSubsurfaceWeightFunc>("setSubsurfaceWeight", ref setSubsurfaceWeight);
         success = success && resolveFunctionPointer<setSubsurfaceColorFunc>("setSubsurfaceColor", ref setSubsurfaceColor);
         success = success && resolveFunctionPointer<setSubsurfaceRadiusFunc>("setSubsurfaceRadius", ref setSubsurfaceRadius);
         success = success && resolveFunctionPointer<setSubsurfaceRadiusScaleFunc>("setSubsurfaceRadiusScale", ref setSubsurfaceRadiusScale);
         success = success && resolveFunctionPointer<setSubsurfaceScatterAnisotropyFunc>("setSubsurfaceScatterAnisotropy", ref setSubsurfaceScatterAnisotropy);
         success = success && resolveFunctionPointer<setCoatWeightFunc>("setCoatWeight", ref setCoatWeight);
         success = success && resolveFunctionPointer<setCoatColorFunc>("setCoatColor", ref setCoatColor);
         success = success && resolveFunctionPointer<setCoatRoughnessFunc>("setCoatRoughness", ref setCoatRoughness);
         success = success && resolveFunctionPointer<setCoatRoughnessAnisotropyFunc>("setCoatRoughnessAnisotropy", ref setCoatRoughnessAnisotropy);
         success = success && resolveFunctionPointer<setCoatIORFunc>("setCoatIOR", ref setCoatIOR);
         success = success && resolveFunctionPointer<setCoatDarkeningFunc>("setCoatDarkening", ref setCoatDarkening);
         success = success && resolveFunctionPointer<setFuzzWeightFunc>("setFuzzWeight", ref setFuzzWeight);
         success = success && resolveFunctionPointer<setFuzzColorFunc>("setFuzzColor", ref setFuzzColor);
         success = success && resolveFunctionPointer<setFuzzRoughnessFunc>("setFuzzRoughness", ref setFuzzRoughness);
         success = success && resolveFunctionPointer<setEmissionLuminanceFunc>("setEmissionLuminance", ref setEmissionLuminance);
         success = success && resolveFunctionPointer<setEmissionColorFunc>("setEmissionColor", ref setEmissionColor);
         success = success && resolveFunctionPointer<setThinFilmWeightFunc>("setThinFilmWeight", ref setThinFilmWeight);
         success = success && resolveFunctionPointer<setThinFilmThicknessFunc>("setThinFilmThickness", ref setThinFilmThickness);
         success = success && resolveFunctionPointer<setThinFilmIORFunc>("setThinFilmIOR", ref setThinFilmIOR);
         success = success && resolveFunctionPointer<setGeometryOpacityFunc>("setGeometryOpacity", ref setGeometryOpacity);
         success = success && resolveFunctionPointer<setGeometryThinWalledFunc>("setGeometryThinWalled", ref setGeometryThinWalled);
         success = success && resolveFunctionPointer<setTextureFunc>("setTexture", ref setTexture);
         success = success && resolveFunctionPointer<setTextureScaleFunc>("setTextureScale", ref setTextureScale);
         success = success && resolveFunctionPointer<setTextureShiftFunc>("setTextureShift", ref setTextureShift);
         success = success && resolveFunctionPointer<setTextureAngleFunc>("setTextureAngle", ref setTextureAngle);
         success = success && resolveFunctionPointer<setDiffuseFunc>("setDiffuse", ref setDiffuse);
         success = success && resolveFunctionPointer<setSpecularFunc>("setSpecular", ref setSpecular);
         success = success && resolveFunctionPointer<setRoughnessFunc>("setRoughness", ref setRoughness);
         success = success && resolveFunctionPointer<setMetallicFunc>("setMetallic", ref setMetallic);
         success = success && resolveFunctionPointer<setIORFunc>("setIOR", ref setIOR);
         success = success && resolveFunctionPointer<setMaterialTypeFunc>("setMaterialType", ref setMaterialType);
         success = success && resolveFunctionPointer<setDiffuseTextureFunc>("setDiffuseTexture", ref setDiffuseTexture);
         success = success && resolveFunctionPointer<setBumpTextureFunc>("setBumpTexture", ref setBumpTexture);
         success = success && resolveFunctionPointer<setOpacityTextureFunc>("setOpacityTexture", ref setOpacityTexture);
         success = success && resolveFunctionPointer<setDiffuseTextureScaleFunc>("setDiffuseTextureScale", ref setDiffuseTextureScale);
         success = success && resolveFunctionPointer<setBumpTextureScaleFunc>("setBumpTextureScale", ref setBumpTextureScale);
         success = success && resolveFunctionPointer<setOpacityTextureScaleFunc>("setOpacityTextureScale", ref setOpacityTextureScale);
         success = success && resolveFunctionPointer<setMeterScaleFunc>("setMeterScale", ref setMeterScale);
         
         // Camera lookups come after all geometry and material lookups, so a library lacking any
         // earlier export leaves every camera field unassigned.
         success = success && resolveFunctionPointer<beginCameraFunc>("beginCamera", ref beginCamera);
         success = success && resolveFunctionPointer<setLocationFunc>("setLocation", ref setLocation);
         success = success && resolveFunctionPointer<setDirectionFunc>("setDirection", ref setDirection);
         success = success && resolveFunctionPointer<setUpFunc>("setUp", ref setUp);
         success = success && resolveFunctionPointer<setFovFunc>("setFov", ref setFov);
         success = success && resolveFunctionPointer<setWindowFunc>("setWindow", ref setWindow);
         success = success && resolveFunctionPointer<setProjectionFunc>("setProjection", ref setProjection);
         success = success && resolveFunctionPointer<endCameraFunc>("endCamera", ref endCamera);
         success = success && resolveFunctionPointer<getKSSVersionFunc>("getKSSVersion", ref getKSSVersion);
         success = success && resolveFunctionPointer<setUseOpenPBRFunc>("setUseOpenPBR", ref setUseOpenPBR);

         // True only when the library loaded and every lookup succeeded; after a false result some
         // fields may be set and others not, so no delegate should be relied on.
         return success;
      }
      
      /// <summary>
      /// Each delegate type carries cdecl so the caller-cleans-stack convention matches the native
      /// exports; changing it on one type affects only calls through that delegate. byte[]
      /// parameters reach native code as a pointer to the first element with no length beside it,
      /// so the native side can find the end only from the contents.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate bool setActiveCamFunc(byte[] activeCamName);
      /// <summary>
      /// The bool parameter and the bool result use default marshalling as a 4-byte value, so the
      /// native signature must use that width.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate bool connectFunc(byte[] modelName, int minVersion, int maxVersion, bool update, byte[] rhinoVersion);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate bool hadModelFunc();
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void disconnectFunc();
      /// <summary>
      /// The native side writes text into the StringBuilder, and len tells it how much room there
      /// is, so the builder's capacity has to be at least len for the write to stay inside the
      /// buffer.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void getLastErrorFunc(StringBuilder str, int len);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void openFileFunc(byte[] fileName);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void closeFileFunc();
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void beginGroupFunc(byte[] name);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void endGroupFunc();
      /// <summary>
      /// Only the array pointer is passed, so the native side reads a fixed number of floats, and
      /// the array must hold at least that many.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void transformFunc(float[] transform);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setFlagsFunc(int flags);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void beginInstanceObjectFunc(byte[] name);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void endInstanceObjectFunc();
      /// <summary>
      /// Int32 and int are the same type, so the mix of both names in these signatures makes no
      /// difference to marshalling.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setInstanceIdFunc(Int32 id);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void beginTriangleObjectFunc(byte[] name);
      /// <summary>
      /// The native side writes an id back through the ref parameter when the object is closed;
      /// endNURBSObject returns one the same way.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void endTriangleObjectFunc(ref Int32 id);
      /// <summary>
      /// Each array is paired with an explicit count because the marshalled pointer carries no
      /// length; the count must not exceed what the array holds.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addVerticesFunc(float[] vertices, int numVertices);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addIndicesFunc(int[] indices, int numIndices);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addNormalsFunc(float[] normals, Int32 numNormals);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addUvsFunc(float[] uvs, Int32 numUvs);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void beginNURBSObjectFunc(byte[] name);
      /// <summary>
      /// beginNURBSInstance pairs with endNURBSInstance, which, unlike endNURBSObject, writes no id
      /// back.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void beginNURBSInstanceFunc(byte[] name);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void endNURBSObjectFunc(ref Int32 id);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void endNURBSInstanceFunc();
      /// <summary>
      /// Parameter domain in u and v plus the order in each direction, all passed by value as
      /// doubles and 32-bit integers.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setNURBSParamsFunc(double uMin, double uMax, double vMin, double vMax, Int32 uOrder, Int32 vOrder);
      /// <summary>
      /// Knot arrays for both directions travel in one call, each with its own count.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addSurfaceKnotsFunc(double[] uKnots, Int32 uNumKnots, double[] vKnots, Int32 vNumKnots);
      /// <summary>
      /// Surface control points are sent one per call as four doubles, so a surface with n points
      /// takes n calls.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addSurfaceControlPointFunc(double x, double y, double z, double w);
      /// <summary>
      /// Trim data goes over in separate calls rather than as one structure, so nothing in these
      /// signatures ties a trim count to the order, knots and points that follow it.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addTrimCountFunc(Int32 trimCount);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addTrimInsideFunc(Int32 inside);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addTrimOrderFunc(Int32 order);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addTrimKnotsFunc(double[] knots, Int32 numKnots);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addTrimDomainFunc(double min, double max);
      /// <summary>
      /// Trim control points are 2D with a w component, unlike surface points, which carry x, y, z
      /// and w.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void addTrimControlPointFunc(double x, double y, double w);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setMaterialNameFunc(byte[] name);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setMaterialFunc();

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setBaseWeightFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setBaseColorFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setBaseMetalnessFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setBaseDiffuseRoughnessFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSpecularWeightFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSpecularColorFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSpecularRoughnessFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSpecularRoughnessAnisotropyFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSpecularIorFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTransmissionWeightFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTransmissionColorFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTransmissionDepthFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTransmissionScatterFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTransmissionScatterAniFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTransmissionDispScaleFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTransmissionDispAbbeNumberFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSubsurfaceWeightFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSubsurfaceColorFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSubsurfaceRadiusFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSubsurfaceRadiusScaleFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSubsurfaceScatterAnisotropyFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setCoatWeightFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setCoatColorFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setCoatRoughnessFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setCoatRoughnessAnisotropyFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setCoatIORFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setCoatDarkeningFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setFuzzWeightFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setFuzzColorFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setFuzzRoughnessFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setEmissionLuminanceFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setEmissionColorFunc(float r, float g, float b);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setThinFilmWeightFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setThinFilmThicknessFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setThinFilmIORFunc(float value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setGeometryOpacityFunc(float value);

      /// <summary>
      /// This bool is marshalled as a 4-byte value by default, as are the bool parameters of
      /// setProjection and setUseOpenPBR below.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setGeometryThinWalledFunc(bool value);

      /// <summary>
      /// The integer selects which layered parameter the texture belongs to; the scale, shift and
      /// angle setters that follow take the same code.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTextureFunc(int openPBRParameter, byte[] value);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTextureScaleFunc(int openPBRParameter, float scaleU, float scaleV);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTextureShiftFunc(int openPBRParameter, float shiftU, float shiftV);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setTextureAngleFunc(int openPBRParameter, float angle);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setDiffuseFunc(float red, float green, float blue);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setSpecularFunc(float specular);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setRoughnessFunc(float roughness);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setMetallicFunc(float metallic);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setIORFunc(float ior);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setMaterialTypeFunc(Int32 matType);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setDiffuseTextureFunc(byte[] texture);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setBumpTextureFunc(byte[] texture);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setOpacityTextureFunc(byte[] texture);

      /// <summary>
      /// The older texture-scale setters take only u and v scale with no parameter code, since each
      /// one is tied to a single named texture slot.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setDiffuseTextureScaleFunc(float scaleU, float scaleV);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setBumpTextureScaleFunc(float scaleU, float scaleV);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setOpacityTextureScaleFunc(float scaleU, float scaleV);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setMeterScaleFunc(float meterScale);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void beginCameraFunc(byte[] name);

      /// <summary>
      /// Camera vectors use double while mesh data uses float, so the native parameters must match
      /// each width or the values arrive garbled.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setLocationFunc(double x, double y, double z);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setDirectionFunc(double x, double y, double z);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setUpFunc(double x, double y, double z);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setFovFunc(double fov);

      /// <summary>
      /// Four doubles giving the view extent, passed in left, right, bottom, top order.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setWindowFunc(double left, double right, double bottom, double top);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setProjectionFunc(bool ortho);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void endCameraFunc();

      /// <summary>
      /// Both outputs are written by the native side; callers pass variables in and read them after
      /// the call returns.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void getKSSVersionFunc(ref Int32 major, ref Int32 minor);

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate void setUseOpenPBRFunc(bool useOpenPBR);
   }
}
