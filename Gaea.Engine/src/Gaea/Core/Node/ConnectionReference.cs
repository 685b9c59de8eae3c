/*
 * An immutable pair of a layer Guid and a port name, exposed through getters. The default value
 * holds Guid.Empty and a null port.
 */
using System;

namespace Gaea.Core.Node
{
	public struct ConnectionReference
	{
		private readonly Guid layer;

		private readonly string port;

		public ConnectionReference(Guid l, string p)
		{
			this.layer = l;
			this.port = p;
		}

		public Guid Layer
		{
			get
			{
				return this.layer;
			}
		}

		public string Port
		{
			get
			{
				return this.port;
			}
		}
	}
}
