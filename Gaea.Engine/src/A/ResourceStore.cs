/*
 * Keeps an in-memory list of resources that can be looked up by either of two Guid keys, and
 * tracks whether it has changed since loading. Add, Remove and AddOrReplace edit the list and set
 * the dirty flag. Save first prunes masks that no layer refers to, then writes a copy of the list
 * on a background task with BinaryFormatter, or deletes the file when the list is empty. Load
 * replaces the list from such a file.
 */
using Gaea.Core.Resources;
using Gaea.Engine.Core.Layer;
using Gaea.Services.Renderer;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows.Ink;

namespace A
{
	internal class ResourceStore
	{
		/// <summary>
		/// Set by Add, Remove and every AddOrReplace; Save skips writing while it is false unless
		/// forced.
		/// </summary>
		private bool isDirty;

		private List<IResource> resources = new List<IResource>();

		private static Logger Log = LogManager.GetCurrentClassLogger();

		internal bool IsDirty
		{
			get
			{
				return this.isDirty;
			}
			set
			{
				this.isDirty = value;
			}
		}

		internal List<IResource> Resources
		{
			get
			{
				return this.resources;
			}
			set
			{
				this.resources = value;
			}
		}

		internal bool Contains(Guid id)
		{
			// Guid.Empty never matches, even if a stored resource's key is empty.
			return id != Guid.Empty && this.resources.Any((IResource x) => YJW.J(x) == id);
		}

		internal bool Exists(Guid id)
		{
			return id != Guid.Empty && this.resources.Any((IResource x) => GGW.J(x) == id);
		}

		/// <summary>
		/// True when id matches the YJW.J key or otherId matches the GGW.J key.
		/// </summary>
		internal bool Contains(Guid id, Guid otherId)
		{
			return this.Contains(id) || this.Exists(otherId);
		}

		public void SetName(Guid id, string name)
		{
			if (this.resources.Any((IResource x) => YJW.J(x) == id))
			{
				LZW.J(this.resources.First((IResource x) => YJW.J(x) == id), name);
			}
		}

		/// <summary>
		/// Returns an empty string when no resource matches; with duplicate keys the first match
		/// wins.
		/// </summary>
		public string GetName(Guid id)
		{
			if (!this.resources.Any((IResource x) => YJW.J(x) == id))
			{
				return string.Empty;
			}
			return BZW.J(this.resources.First((IResource x) => YJW.J(x) == id));
		}

		public void Add(IResource resource)
		{
			this.resources.Add(resource);
			this.isDirty = true;
		}

		public void Remove(Guid id)
		{
			if (this.resources.Any((IResource x) => YJW.J(x) == id))
			{
				this.resources.Remove(this.resources.First((IResource x) => YJW.J(x) == id));
				this.isDirty = true;
			}
		}

		internal void AddOrReplace(InkResource resource)
		{
			if (this.Exists(IZW.J(resource)))
			{
				// Overwrites the first match in place, so list order is kept; with no match the
				// resource is appended instead.
				this.resources[this.resources.IndexOf(this.resources.First((IResource x) => GGW.J(x) == IZW.J(resource)))] = (IResource)resource;
			}
			else
			{
				this.resources.Add((IResource)resource);
			}
			this.isDirty = true;
		}

		internal void AddOrReplace(GenericResource resource)
		{
			if (this.Exists(UZW.J(resource)))
			{
				this.resources[this.resources.IndexOf(this.resources.First((IResource x) => GGW.J(x) == UZW.J(resource)))] = (IResource)resource;
			}
			else
			{
				this.resources.Add((IResource)resource);
			}
			this.isDirty = true;
		}

		internal void AddOrReplace(MeshResource resource)
		{
			if (this.Exists(MZW.J(resource)))
			{
				this.resources[this.resources.IndexOf(this.resources.First((IResource x) => GGW.J(x) == MZW.J(resource)))] = (IResource)resource;
			}
			else
			{
				this.resources.Add((IResource)resource);
			}
			this.isDirty = true;
		}

		internal void AddOrReplace(MaskResource resource)
		{
			if (this.Exists(HZW.J(resource)))
			{
				this.resources[this.resources.IndexOf(this.resources.First((IResource x) => GGW.J(x) == HZW.J(resource)))] = (IResource)resource;
			}
			else
			{
				this.resources.Add((IResource)resource);
			}
			this.isDirty = true;
		}

		internal StrokeCollection GetStrokes(Guid id)
		{
			// First throws InvalidOperationException when nothing matches; if the match is not an
			// InkResource, the cast yields null.
			return (this.resources[this.resources.IndexOf(this.resources.First((IResource x) => GGW.J(x) == id))] as InkResource).J();
		}

		public float[] GetMesh(Guid id)
		{
			return DZW.J(this.resources[this.resources.IndexOf(this.resources.First((IResource x) => YJW.J(x) == id))] as MeshResource);
		}

		public byte[] GetMask(Guid id)
		{
			return EZW.J(this.resources[this.resources.IndexOf(this.resources.First((IResource x) => YJW.J(x) == id))] as MaskResource);
		}

		public object GetData(Guid id)
		{
			return CZW.J(this.resources[this.resources.IndexOf(this.resources.First((IResource x) => YJW.J(x) == id))] as GenericResource);
		}

		internal void Load(string path)
		{
			using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				// Replaces the whole list and leaves isDirty unchanged; the result is null if the
				// file holds anything other than a List<IResource>.
				this.resources = (new BinaryFormatter().Deserialize(fileStream) as List<IResource>);
			}
		}

		internal void Save(string path, bool force)
		{
			// Runs before the dirty check, and Remove sets isDirty, so pruning a mask alone is
			// enough to cause a write.
			this.RemoveOrphanedMasks();
			if (!this.IsDirty && !force)
			{
				return;
			}
			// Copied so the background task serializes a fixed set while the live list keeps
			// changing.
			List<IResource> snapshot = new List<IResource>(this.resources);
			Task.Run(delegate()
			{
				try
				{
					// An empty store deletes the file instead of writing an empty list, and RGW.J
					// then gets false.
					if (snapshot.Count == 0)
					{
						File.Delete(path);
						RGW.J(VMJ.J(), false);
					}
					else
					{
						using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
						{
							new BinaryFormatter().Serialize(fileStream, snapshot);
							RGW.J(VMJ.J(), true);
						}
					}
				}
				catch (Exception ex)
				{
					// Errors are only logged, because Save has already returned to its caller by
					// the time the task runs.
					ResourceStore.Log.Error(ex);
				}
			});
		}

		private void RemoveOrphanedMasks()
		{
			// Walks backwards so that removing an entry does not shift the entries still to be
			// visited.
			for (int counter1 = this.resources.Count - 1; counter1 >= 0; counter1--)
			{
				// All is true when there are no layers, so in that case every mask is removed.
				if (ZJW.J(this.resources[counter1]) == ResourceType.Mask && XMJ.J(VMJ.J()).All((LayerBase i) => YHJ.W(i) != YJW.J(this.resources[counter1])))
				{
					this.Remove(YJW.J(this.resources[counter1]));
				}
			}
		}
	}
}
