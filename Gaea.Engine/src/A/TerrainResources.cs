/*
 * Keeps the list of resources embedded in a terrain and a dirty flag that records unsaved changes.
 * Lookups match either by ID or by ForeignID. Each Store overload replaces the first resource with
 * the same ForeignID in place, or appends if there is none. Save first prunes layer previews whose
 * layer is gone, then writes a copy of the list with BinaryFormatter on a background task. Load
 * replaces the whole list from a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows.Ink;
using Gaea.Core;
using Gaea.Core.Resources;
using Gaea.Engine.Core.Layer;
using NLog;

namespace A
{
	/// <summary>
	/// All embedded resources for a given terrain
	/// </summary>
	internal sealed class TerrainResources
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Add, Remove and each Store set this to true, and Save skips writing while it is false
		/// unless forced. No code in this class sets it back to false.
		/// </summary>
		private bool isDirty;

		private List<IResource> resources = new List<IResource>();

		internal bool IsDirty
		{
			get
			{
				try 
				{
					return this.isDirty;
				}
				catch (Exception e) {
					Log.D(e, this);
					throw;
				}
			}
			set
			{
				try 
				{
					this.isDirty = value;
				}
				catch (Exception e) {
					Log.J(e, this, value);
					throw;
				}
			}
		}

		internal List<IResource> Resources
		{
			get
			{
				try 
				{
					return this.resources;
				}
				catch (Exception e) {
					Log.D(e, this);
					throw;
				}
			}
			set
			{
				try 
				{
					this.resources = value;
				}
				catch (Exception e) {
					Log.J(e, this, value);
					throw;
				}
			}
		}

		internal bool Contains(Guid id)
		{
			try 
			{
				// Guid.Empty never matches, so resources with an empty ID are never reported as
				// present.
				if (id != Guid.Empty)
				{
					return this.Resources.Any((IResource m) => m.ID == id);
				}
				return false;
			}
			catch (Exception e) {
				Log.J(e, this, id);
				throw;
			}
		}

		internal bool ContainsForeign(Guid foreignId)
		{
			try 
			{
				if (foreignId != Guid.Empty)
				{
					return this.Resources.Any((IResource m) => m.ForeignID == foreignId);
				}
				return false;
			}
			catch (Exception e) {
				Log.J(e, this, foreignId);
				throw;
			}
		}

		/// <summary>
		/// Returns true if either key matches, checking the ID first. For example, an unknown id
		/// paired with a known foreign id still returns true.
		/// </summary>
		internal bool Contains(Guid id, Guid foreignId)
		{
			try 
			{
				if (!this.Contains(id))
				{
					return this.ContainsForeign(foreignId);
				}
				return true;
			}
			catch (Exception e) {
				Log.O(e, this, id, foreignId);
				throw;
			}
		}

		public void SetBAString(Guid id, string value)
		{
			try 
			{
				// An unknown id is ignored. When IDs repeat, only the first match is updated.
				// IsDirty is left unchanged.
				if (this.Resources.Any((IResource m) => m.ID == id))
				{
					this.Resources.First((IResource m) => m.ID == id).BAString = value;
				}
			}
			catch (Exception e) {
				Log.O(e, this, id, value);
				throw;
			}
		}

		public string GetBAString(Guid id)
		{
			try 
			{
				// Returns an empty string rather than null when the id is absent.
				if (!this.Resources.Any((IResource m) => m.ID == id))
				{
					return string.Empty;
				}
				return this.Resources.First((IResource m) => m.ID == id).BAString;
			}
			catch (Exception e) {
				Log.J(e, this, id);
				throw;
			}
		}

		public void Add(IResource resource)
		{
			try 
			{
				this.Resources.Add(resource);
				this.IsDirty = true;
			}
			catch (Exception e) {
				Log.J(e, this, resource);
				throw;
			}
		}

		public void Remove(Guid id)
		{
			try 
			{
				// Only the first resource with this id is removed, and IsDirty is set only when
				// something was actually removed.
				if (this.Resources.Any((IResource m) => m.ID == id))
				{
					this.Resources.Remove(this.Resources.First((IResource m) => m.ID == id));
					this.IsDirty = true;
				}
			}
			catch (Exception e) {
				Log.J(e, this, id);
				throw;
			}
		}

		internal void Store(InkResource resource)
		{
			try 
			{
				// Replacing by index keeps the resource's position. For example, with [A(f1),
				// B(f2)], storing C with foreign id f2 gives [A, C]. A Guid.Empty foreign id never
				// matches, so such a resource is always appended.
				if (this.ContainsForeign(resource.ForeignID))
				{
					this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ForeignID == resource.ForeignID))] = resource;
				}
				else
				{
					this.Resources.Add(resource);
				}
				this.IsDirty = true;
			}
			catch (Exception e) {
				Log.J(e, this, resource);
				throw;
			}
		}

		internal void Store(GenericResource resource)
		{
			try 
			{
				if (this.ContainsForeign(resource.ForeignID))
				{
					this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ForeignID == resource.ForeignID))] = resource;
				}
				else
				{
					this.Resources.Add(resource);
				}
				this.IsDirty = true;
			}
			catch (Exception e) {
				Log.J(e, this, resource);
				throw;
			}
		}

		internal void Store(MeshResource resource)
		{
			try 
			{
				if (this.ContainsForeign(resource.ForeignID))
				{
					this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ForeignID == resource.ForeignID))] = resource;
				}
				else
				{
					this.Resources.Add(resource);
				}
				this.IsDirty = true;
			}
			catch (Exception e) {
				Log.J(e, this, resource);
				throw;
			}
		}

		internal void Store(MaskResource resource)
		{
			try 
			{
				if (this.ContainsForeign(resource.ForeignID))
				{
					this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ForeignID == resource.ForeignID))] = resource;
				}
				else
				{
					this.Resources.Add(resource);
				}
				this.IsDirty = true;
			}
			catch (Exception e) {
				Log.J(e, this, resource);
				throw;
			}
		}

		internal StrokeCollection GetStrokes(Guid foreignId)
		{
			try 
			{
				// First throws InvalidOperationException when nothing matches. If the match is not
				// an InkResource, the as cast yields null and the call on it throws.
				return (this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ForeignID == foreignId))] as InkResource).D();
			}
			catch (Exception e) {
				Log.J(e, this, foreignId);
				throw;
			}
		}

		public float[] GetMesh(Guid id)
		{
			try 
			{
				// Same lookup pattern as GetStrokes, but matched by ID and cast to MeshResource.
				IResource resource = this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ID == id))];
				return (resource as MeshResource).GetMesh();
			}
			catch (Exception e) {
				Log.J(e, this, id);
				throw;
			}
		}

		public byte[] GetMask(Guid id)
		{
			try 
			{
				IResource resource = this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ID == id))];
				return (resource as MaskResource).GetMask();
			}
			catch (Exception e) {
				Log.J(e, this, id);
				throw;
			}
		}

		public object GetResource(Guid id)
		{
			try 
			{
				IResource resource = this.Resources[this.Resources.IndexOf(this.Resources.First((IResource m) => m.ID == id))];
				return (resource as GenericResource).GetResource();
			}
			catch (Exception e) {
				Log.J(e, this, id);
				throw;
			}
		}

		internal void Load(string path)
		{
			try 
			{
				using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					// Replaces the whole list, discarding anything added before the load.
					this.Resources = new BinaryFormatter().Deserialize(fileStream) as List<IResource>;
				}
			}
			catch (Exception e) {
				Log.O(e, this, path, default(object));
				throw;
			}
		}

		internal void Save(string path, bool force)
		{
			try 
			{
				// Pruning runs before the dirty check, so any preview it removes sets IsDirty and
				// causes a write.
				this.RemoveOrphanedPreviews();
				if (!this.IsDirty && !force)
				{
					return;
				}
				// The list is copied so the background task serializes a fixed set of entries
				// while callers keep changing Resources. The resource objects themselves are
				// shared.
				List<IResource> snapshot = new List<IResource>(this.Resources);
				Task.Run((Action)delegate
				{
					try
					{
						// An empty list deletes the file instead of writing an empty one. AutoSave
						// is requested in both branches.
						if (snapshot.Count == 0)
						{
							File.Delete(path);
							AppManagerService.D(Services.Get).AutoSave();
						}
						else
						{
							using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Write))
							{
								new BinaryFormatter().Serialize(fileStream, snapshot);
								AppManagerService.D(Services.Get).AutoSave();
							}
						}
					}
					catch (Exception ex)
					{
						// Save has already returned by now, so failures inside the task are only
						// logged and never reach the caller.
						logger.Error(ex);
					}
				});
			}
			catch (Exception e) {
				Log.O(e, this, path, force);
				throw;
			}
		}

		/// <summary>
		/// clears out resources associated with destroyed layers
		/// </summary>
		private void RemoveOrphanedPreviews()
		{
			try 
			{
				// The i-- after a removal keeps the index on the element that shifted into slot i.
				// For example, removing index 2 of 5 moves the old index 3 to 2, which is checked
				// next.
				for (int i = 0; i < this.Resources.Count; i++)
				{
					// A resource is removed when it is a Preview for a Layer and no element of
					// LayerManager.D() has an ID equal to its ForeignID.
					if (this.Resources[i].ResourceType == EResourceType.Preview && this.Resources[i].ResourceFor == EResourceFor.Layer && LayerManager.D().All((LayerBase l) => l.ID != this.Resources[i].ForeignID))
					{
						this.Remove(this.Resources[i].ID);
						i--;
					}
				}
			}
			catch (Exception e) {
				Log.D(e, this);
				throw;
			}
		}
	}
}
