/*
 * File organisation, with None at 0, NodeSubfolder at 1 and NodeAndPortSubfolder at 2.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum OrganizeFiles
	{
		None,
		NodeSubfolder,
		NodeAndPortSubfolder
	}
}
