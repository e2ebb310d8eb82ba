/*
 * Holds a Rhino plug-in together with per-layer and per-object snapshots (name, visibility,
 * parent, material properties) that keep current values beside pending ones so changes can be
 * detected. The plug-in loads a native library, registers an Eto settings panel, and on a version
 * change deletes stale .rui files. The panel and plug-in share one boolean export setting through
 * the static Instance and the plug-in's persisted Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.DocObjects;
using System.Reflection;
using System.IO;


namespace EltaLor
{
	public class ObjectData
	{
		// Member variables.
		public uint serialNumber;
		/// <summary>
		/// Stays null when the source of the copy constructor has no material, yet isUpdated reads
		/// material properties on both sides, so both objects need a material before comparison.
		/// </summary>
		public Material material;
		public bool visible = true;
		public string name = "";

		// Constructor.
		public ObjectData()
		{
			name = "";
			serialNumber = 0;
			material = null;
			visible = true;
		}
		// Constructor.
		public ObjectData(ObjectData newObjectData)
		{
			name = newObjectData.name;
			serialNumber = newObjectData.serialNumber;
			visible = newObjectData.visible;

			// In a freshly constructed copy material is still null, so this branch runs whenever
			// the source has a material; only diffuse, specular, name, bitmap texture and
			// reflectivity are carried into the new Material.
			if (material == null && newObjectData.material != null)
			{
				material = new Material();
				material.DiffuseColor = newObjectData.material.DiffuseColor;
				material.SpecularColor = newObjectData.material.SpecularColor;
				material.Name = newObjectData.material.Name;
				if ((newObjectData.material.GetTexture(TextureType.Bitmap) != null))
				{
					material.SetTexture(newObjectData.material.GetTexture(TextureType.Bitmap), TextureType.Bitmap);
				}

				material.Reflectivity = newObjectData.material.Reflectivity;
			}
		}
		/// <summary>
		/// Checks every tracked property and returns true if any one differs; it does not stop at
		/// the first difference.
		/// </summary>
		public bool isUpdated(ObjectData newObjectData)
		{
			bool isUpdated = false;
			if (name != newObjectData.name)
				isUpdated = true;
			if (serialNumber != newObjectData.serialNumber)
				isUpdated = true;
			if (material.DiffuseColor != newObjectData.material.DiffuseColor)
				isUpdated = true;
			if (material.SpecularColor != newObjectData.material.SpecularColor)
				isUpdated = true;
			if (material.Name != newObjectData.material.Name)
				isUpdated = true;
			if (visible != newObjectData.visible)
				isUpdated = true;
			// A bitmap texture present on one side but not the other counts as a change; when both
			// have one, only their FileName values are compared.
			if (newObjectData.material.GetTexture(TextureType.Bitmap) != null)
			{
				if ((material.GetTexture(TextureType.Bitmap) == null) || 
					(newObjectData.material.GetTexture(TextureType.Bitmap).FileName != material.GetTexture(TextureType.Bitmap).FileName))
				{
					isUpdated = true;
				}
			}
			else
			{
				if (material.GetTexture(TextureType.Bitmap) != null)
				{
					isUpdated = true;
				}
			}
			if (material.Reflectivity != newObjectData.material.Reflectivity)
				isUpdated = true;		

			return isUpdated;
		}
	}
	/// <summary>
	/// Each current field has a new-prefixed pending counterpart that update() promotes.
	/// </summary>
	public class LayerData
	{
		public Dictionary<Guid, ObjectData> objectDatas;
		public Dictionary<Guid, ObjectData> newObjectDatas;
		public Guid parentId;
		public Guid newParentId;
		public bool   visibility;
		public bool   newVisibility;
		public string name;
		public string newName;
		// Constructor.
		public LayerData()
		{
			objectDatas = new Dictionary<Guid, ObjectData>();
			newObjectDatas = new Dictionary<Guid, ObjectData>();
			parentId = newParentId = Guid.Empty;
			visibility = newVisibility = true;
			name = newName = "";
		}
		/// <summary>
		/// Replaces the current objects with copies of the pending ones, so an object missing from
		/// newObjectDatas is dropped; afterwards the pending dictionary is empty and must be
		/// refilled before the next call.
		/// </summary>
		public void update()
		{
			objectDatas.Clear();
			foreach (Guid i in newObjectDatas.Keys)
			{
				// Copies through the copy constructor, so later edits to a pending ObjectData do
				// not reach the stored one.
				objectDatas[i] = new ObjectData(newObjectDatas[i]);
			}
			newObjectDatas.Clear();
			parentId = newParentId;
			visibility = newVisibility;
			name = newName;
		}
	}

	/// <summary>
	/// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
	/// class. DO NOT create instances of this class yourself. It is the
	/// responsibility of Rhino to create an instance of this class.</para>
	/// </summary>
	public class DorveLioPlugin : Rhino.PlugIns.PlugIn
	{
		public int KSSMajorVersion;
		public int KSSMinorVersion;
		public bool useOpenPBR = false;
		public bool exportingScene = false;

		public static DorveLioPlugin Instance { get; private set; }
		private bool DllLoaded { get; }
		public Dictionary<Guid, LayerData> LayerDatas = new Dictionary<Guid, LayerData>();
		public Dictionary<Guid, int> instanceMap = new Dictionary<Guid, int>();
		public Dictionary<Guid, List<int>> nurbsInstanceMap = new Dictionary<Guid, List<int>>();
		public bool useOpenPBRonExport = true;

		/// <summary>
		/// A failed native setup only prints a message; construction continues and Instance is
		/// still set, which the settings panel relies on.
		/// </summary>
		public DorveLioPlugin()
		{
			DllLoaded = DorveLio.UnsafeNativeMethods.setup();
			if (!DllLoaded)
			{
				RhinoApp.Write("Unable to load the DorveLio Studio connection library. Please check your plugin installation.");
				RhinoApp.WriteLine();
			}
			// Set the static instance.
			Instance = this;

		}

		/// <summary>
		/// The path is built by plain concatenation, so dir must end with a separator: dir "C:\X\"
		/// and assembly name "Foo" give "C:\X\Foo.rui". Delete errors are swallowed.
		/// </summary>
		private void removeRuiFromDir(string dir)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(dir);
			sb.AppendFormat("{0}.rui", base.Assembly.GetName().Name);
			string path = sb.ToString();
			if (File.Exists(path))
			{
				try
				{
					File.Delete(path);
				}
				catch
				{
				}
			}
		}
		/// <summary>Called when the plug-in is being loaded.</summary>
		protected override LoadReturnCode OnLoad(ref string errorMessage)
		{
			// Read before panel registration; the panel is registered on every load, whatever the
			// stored version.
			var version = Settings.GetString("PlugInVersion", null);
			// Load settings
			useOpenPBRonExport = Settings.GetBool("useOpenPBRonExport", true);

			try
			{
				// Try to load icon, continue without it if it fails
				System.Drawing.Icon dorvelioIcon = new System.Drawing.Icon(Path.Combine(
					Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
					"dorvelio.ico"));
				Rhino.UI.Panels.RegisterPanel(this, typeof(DorveLioSettingsPanel), "DorveLio Settings", dorvelioIcon);
			}
			catch (Exception ex)
			{
				// Continue without icon if loading fails
				Rhino.UI.Panels.RegisterPanel(this, typeof(DorveLioSettingsPanel), "DorveLio Settings", null);
				RhinoApp.WriteLine("Warning: Could not load DorveLio icon: " + ex.Message);
			}

			// Returns early when the stored version matches Version ignoring case, so the .rui
			// cleanup runs only on a first load or after a version change.
			if (!string.IsNullOrEmpty(version) &&
				 string.Compare(Version, version, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return LoadReturnCode.Success;
			}

			// Indexing [0] throws if the assembly has no GuidAttribute.
			var id = ((GuidAttribute)Assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;

			StringBuilder dir = new StringBuilder();
			dir.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
			dir.Append(@"\McNeel\Rhinoceros\8.0\Plug-ins\");
			dir.Append(string.Format("{0} ({1})\\", base.Assembly.GetName().Name, id));

			removeRuiFromDir(dir.ToString());
			dir.Clear();
			dir.Append(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
			dir.Append(@"\McNeel\Rhinoceros\8.0\UI\Plug-ins\");
			removeRuiFromDir(dir.ToString());
			dir.Clear();
			dir.Append(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
			dir.Append(@"\McNeel\Rhinoceros\8.0\Plug-ins\");
			dir.Append(string.Format("{0} ({1})\\settings\\", base.Assembly.GetName().Name, id));

			removeRuiFromDir(dir.ToString());
			// Stores the current version so the next load takes the early return.
			Settings.SetString("PlugInVersion", Version);
			return Rhino.PlugIns.LoadReturnCode.Success;
		}
		public override PlugInLoadTime LoadTime
		{
			// Loading at startup means Instance and its settings exist before the panel can be
			// created.
			get { return Rhino.PlugIns.PlugInLoadTime.AtStartup; }
		}
	}

	// Settings Panel
	[Guid("A8B4C3D2-E1F0-4A5B-8C7D-9E6F1A2B3C4D")]
	public class DorveLioSettingsPanel : Eto.Forms.Panel, Rhino.UI.IPanel
	{
		private Eto.Forms.GroupBox exportGroupBox;
		/// <summary>
		/// Comes from the Guid attribute on this class.
		/// </summary>
		public static Guid PanelId
		{
			get { return typeof(DorveLioSettingsPanel).GUID; }
		}
		public DorveLioSettingsPanel()
		{
			InitializeComponent();
			LoadSettings();
			// Subscribed after LoadSettings sets Checked, so that initial assignment does not
			// write the setting back.
			useOpenPBRCheckBox.CheckedChanged += OnCheckBoxChanged;
		}

		// Eto UI controls
		private Eto.Forms.CheckBox useOpenPBRCheckBox;
		private Eto.Forms.GroupBox manualGroupBox;
		private Eto.Forms.Button manualButton;

		/// <summary>
		/// Reads DorveLioPlugin.Instance directly, so the plug-in must already be constructed.
		/// </summary>
		private void InitializeComponent()
		{
			// Set panel size
			Size = new Eto.Drawing.Size(300, 500);

			// Create main layout
			var mainLayout = new Eto.Forms.DynamicLayout
			{
				DefaultSpacing = new Eto.Drawing.Size(5, 5),
				Padding = new Eto.Drawing.Padding(10)
			};

			// Export Settings Group
			exportGroupBox = new Eto.Forms.GroupBox { Text = "Export Settings" };
			useOpenPBRCheckBox = new Eto.Forms.CheckBox
			{
				Text = "Use OpenPBR Materials",
				Checked = DorveLioPlugin.Instance.useOpenPBRonExport,
				ToolTip = "OpenPBR Materials are available in DorveLio Studio 2025.3+."
			};

			var exportContent = new Eto.Forms.DynamicLayout
			{
				DefaultSpacing = new Eto.Drawing.Size(5, 5),
				Padding = new Eto.Drawing.Padding(10)
			};

			exportContent.AddRow(useOpenPBRCheckBox);
			exportGroupBox.Content = exportContent;

			// Manual Group
			manualGroupBox = new Eto.Forms.GroupBox { Text = "Manual" };
			manualButton = new Eto.Forms.Button { Text = "Open Manual", Size = new Eto.Drawing.Size(120, 30) };

			manualButton.Click += (sender, e) => OpenManual();
			var manualContent = new Eto.Forms.DynamicLayout
			{
				DefaultSpacing = new Eto.Drawing.Size(5, 5),
				Padding = new Eto.Drawing.Padding(10)
			};

			manualContent.AddRow(manualButton);
			manualGroupBox.Content = manualContent;

			// Add groups to main layout
			mainLayout.AddRow(exportGroupBox);
			mainLayout.AddRow(manualGroupBox);
			mainLayout.Add(null); // Spacer

			Content = mainLayout;
		}

		// Load settings
		private void LoadSettings()
		{


			DorveLioPlugin instance = DorveLioPlugin.Instance;
			if (instance?.Settings != null)
			{
				// Refreshes the field from the persisted value, defaulting to true when none is
				// stored.
				instance.useOpenPBRonExport = instance.Settings.GetBool("useOpenPBRonExport", true); 
			}

			UpdateUI();
		}

		// Update UI controls
		private void UpdateUI()
		{
			if (useOpenPBRCheckBox != null)
			{
				useOpenPBRCheckBox.Checked = DorveLioPlugin.Instance.useOpenPBRonExport;
			}
		}

		// Open manual in browser
		private void OpenManual()
		{
			string manualUrl = "https://www.vendor.example/rhino/";

			System.Diagnostics.ProcessStartInfo ps = new System.Diagnostics.ProcessStartInfo
			{
				FileName = manualUrl,
				UseShellExecute = true
			};
			// On Windows the shell opens the address with its default handler; on Linux and macOS
			// the open program is started with the address as its argument.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				ps.UseShellExecute = true;
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				ps.FileName = "/usr/bin/open";

				ps.Arguments = manualUrl;
				ps.UseShellExecute = false;
			}
			System.Diagnostics.Process.Start(ps);
		}
		public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
		{
			// Keeps the checkbox in step with the stored value each time the panel appears.
			LoadSettings();  // Reload settings when panel is shown
		}

		public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
		{
		}

		public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
		{
		}
		private void OnCheckBoxChanged(object sender, EventArgs e)
		{
			var checkBox = sender as Eto.Forms.CheckBox;
			DorveLioPlugin pluginInstance = DorveLioPlugin.Instance;

			// Update settings
			pluginInstance.useOpenPBRonExport = checkBox.Checked.Value;

			if (pluginInstance?.Settings != null)
			{
				pluginInstance.Settings.SetBool("useOpenPBRonExport",pluginInstance.useOpenPBRonExport);
			}

		}

	}
}
