/*
 * Sets the diagram control's cursors and this window's own cursor from cursor files under the
 * application's base directory, and calls A.RHD.D on the window in between.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;

namespace Gaea.UI.Editors.Dialogs
{
  /// <summary>
  /// Interaction logic for TransformUI.xaml
  /// </summary>
  public partial class TransformUI : Window
  {
    internal Guid Identifier;

    public TransformUI()
    {
        // DiagramCursors members are static, so these assignments affect every diagram in the
        // process; Dragging and Panning get the same key, 26179, and so the same file.
        DiagramCursors.Pointer= new Cursor (AppDomain.CurrentDomain.BaseDirectory+A.AV.D(26110));
        DiagramCursors.Dragging= new Cursor (AppDomain.CurrentDomain.BaseDirectory+A.AV.D(26179));
        DiagramCursors.Connection= new Cursor (AppDomain.CurrentDomain.BaseDirectory+A.AV.D(26236));
        DiagramCursors.Panning= new Cursor (AppDomain.CurrentDomain.BaseDirectory+A.AV.D(26179));
        DiagramCursors.RectSelection= new Cursor (AppDomain.CurrentDomain.BaseDirectory+A.AV.D(26291));
        A.RHD.D(this );
      
        Cursor = new Cursor(AppDomain.CurrentDomain.BaseDirectory+A.AV.D(26110));
    }
  }    
} 
