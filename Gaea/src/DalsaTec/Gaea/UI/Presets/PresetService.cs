using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Gaea.Defaults;
using Gaea.Documentation;
using Gaea.Nodes.Terrain.Constructs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Presets;
using Serilog;

namespace DalsaTec.Gaea.UI.Presets
{
	public static class PresetService
	{

		public static List<Preset> Presets = new List<Preset>();
		
		/// <summary>
		/// Specific preset folder.
		/// </summary>
		public static string PresetFolder;

		/// <summary>
		/// Extension of preset files.
		/// </summary>
		public static string PresetExtension = ".gpreset";

		/// <summary>
		/// Initialize service.
		/// </summary>
		/// <param name="location"></param>
		public static void Initialize( string location )
		{
			
			PresetFolder = location;
			
			// Folder does not exist? Create it!
			if ( !Directory.Exists( PresetFolder ) )
			{
				Directory.CreateDirectory(PresetFolder);
			}
			
		}

		internal static void MigrateDataToDocs()
		{
			try
			{
				if ( Directory.Exists(ApplicationPaths.OldAppDataFolder) )
				{
					FileService.FileCopy(ApplicationPaths.OldAppDataFolder, ApplicationPaths.GetApplicationFolder() );
					DirectoryService.DirectoryCopy(ApplicationPaths.OldAppDataFolder, true );
				}
			}
			catch ( Exception ex )
			{
				Log.Logger.Warning( ex.ToDetailedString() );
			}
		}
		
		internal static string StoreProperties( PropertyInfo[] properties, Node node )
		{
			Dictionary<string, object?> list = new Dictionary<string, object?>();
			foreach ( PropertyInfo property in properties )
			{
				string name = PropertyService.Name(property);
				object? value = property.GetValue( node );
				// Add throws on a duplicate key, so two properties that resolve to the same name
				// abort the whole store.
				list.Add( name, value );
			}
			return JsonConvert.SerializeObject( list );
		}

		// Preview applied event
		public delegate void NodePresetAppliedHandler();
		public static event NodePresetAppliedHandler NodePresetApplied;
		private static void OnNodePresetApplied()
		{
			NodePresetApplied?.Invoke();
		}

		internal static Dictionary<string, object?>? GetProperties( string json, Node node )
		{
			Dictionary<string, object?>? dict = JsonConvert.DeserializeObject<Dictionary<string, object?>>( json );

			return dict;
		}
		
		/// <summary>
		/// Load all presets found in <see cref="PresetFolder"/>.
		/// </summary>
		public static void LoadAllPresets()
		{
			// A new list is assigned rather than cleared, so a missing folder leaves the service
			// with no presets instead of stale ones.
			Presets = new List<Preset>();
			
			if ( !Directory.Exists(PresetFolder) )
			{
				return;
			}

			string[] files = Directory.GetFiles( PresetFolder );
			for ( int i = 0; i < files.Length; i++ )
			{
				// Every file in the folder is tried, whatever its extension. Files that load as
				// null are skipped.
				Preset? load = FileService.LoadJson<Preset>(files[i]);
				if ( load != null )
				{
					Presets.Add( load );
				}
			}
		}

		
		/// <summary>
		/// The file name is "&lt;ApplicableType&gt;_&lt;label&gt;.gpreset". An existing file is
		/// only renamed when the label is exactly "Preset". Any other label overwrites the file
		/// with the same name.
		/// </summary>
		public static void SavePreset( Preset preset, string label )
		{
			
			
			string presetName = $"{preset.ApplicableType}_{label}";
			
			// Determine file location
			string fileLocation = Path.Combine( PresetFolder, $"{presetName}{PresetExtension}" );
			bool removable = false;

			try
			{

				// If file exists, force a new file name
				if ( File.Exists( fileLocation ) )
				{
					// Generic label? Give the preset a unique name.
					if ( label == "Preset" )
					{
						// Create new GUID, trim out the GUID dashes.
						Guid g = Guid.NewGuid();
						string guid = g.ToString("N");
						// "N" format gives 32 hex digits with no dashes, so the Min caps at 32 and
						// the whole GUID is used as the postfix.
						string postFix = guid.Substring(0, Math.Min(43, guid.Length));
						
						preset.Name = $"{label}-{postFix}";
						// The postfix is added to both the display name and the file name, so each
						// generic preset gets its own file and a distinct Name.
						presetName = $"{presetName}_{postFix}";
						fileLocation = Path.Combine( PresetFolder, $"{presetName}{PresetExtension}" );
					}
				}
			
				// Save the preset
				removable = !File.Exists( fileLocation );
				FileService.SaveJson(fileLocation, preset);
				removable = false;
			
				// Reload all presets from disk
				LoadAllPresets();
			
			}
			catch ( Exception ex )
			{
				Log.Logger.Warning(@"Preset failed to save.");
				Log.Logger.Warning(ex.ToDetailedString());
				if ( removable ) File.Delete( fileLocation );
			}
		}
		
		/// <summary>
		/// Get preset by name.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public static Preset? GetPresetByName( string name )
		{
			return Presets.FirstOrDefault(x => x.Name == name);
		}

		/// <summary>
		/// Get preset by name.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public static Preset? GetPresetByName( string name, string type )
		{
			return Presets.FirstOrDefault(x => x.Name == name && x.ApplicableType == type);
		}
		
		
		/// <summary>
		/// Get default preset by type.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static Preset? GetDefaultPreset( string type )
		{
			// A preset named "Undefined" acts as the default for its type.
			return Presets.FirstOrDefault(x => x.Name == "Undefined" && x.ApplicableType == type);
		}
		
		/// <summary>
		/// Find all presets by type of node.
		/// </summary>
		/// <param name="Type"></param>
		/// <returns></returns>
		public static List<Preset>? GetPresetsByType( string Type )
		{
			// Filtering works on a copy of the list, so the result is never null, only empty.
			return Presets.ToList()
				.Where(p => p.ApplicableType == Type)
				.ToList();
		}


		/// <summary>
		/// Create a preset using supplied information.
		/// </summary>
		/// <param name="node">Node to read from.</param>
		/// <param name="properties">Properties to store.</param>
		/// <returns>New preset.</returns>
		public static Preset CreatePreset( Node node, PropertyInfo[] properties )
		{
			// ApplicableType stores the full type name. Lookups by type must pass the full name
			// too, or nothing matches.
			return new Preset() { ApplicableType = node.GetType().FullName, Type = Gaea.Serialization.Core.PresetType.NodeSettings, Json = StoreProperties( properties, node ) };
		}
		
		
		public static void ApplyPreset( Node node, Preset preset, bool skipEvent = false )
		{
			Dictionary<string, object?>? properties = GetProperties( preset.Json, node );
			NodeService.SetProperties( node, properties );
			// Pass skipEvent when applying presets in bulk, so that listeners are not notified
			// once per node.
			if ( !skipEvent ) OnNodePresetApplied();
		}
	}
	
}
