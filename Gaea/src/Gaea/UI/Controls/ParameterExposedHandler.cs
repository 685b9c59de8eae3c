/*
 * Delegate type that takes a reflected PropertyInfo and an optional flag; callers that leave the
 * flag out pass true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Reflection;

namespace Gaea.UI.Controls
{
	public delegate void ParameterExposedHandler(PropertyInfo p, bool active = true);
}
