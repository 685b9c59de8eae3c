/*
 * Maps a point in a host control to the image pixel under it, for an image drawn at uniform scale
 * and centered in the host. Returns false for empty sizes or points in the bands left empty around
 * the image.
 */
using System.Windows;

namespace DalsaTec.Gaea.Editors.GradientCapture;

public readonly record struct Int32Point(int X,int Y);

public static class ImageCoordinateMapper
{
    public static bool TryMapUniform(Size hostSize,Size imageSize,Point hostPoint,out Int32Point pixel)
    {
        pixel=default;
        if(hostSize.Width<=0||hostSize.Height<=0||imageSize.Width<=0||imageSize.Height<=0)
            return false;

        // The smaller ratio fits the whole image. Example: a 400x300 host and a 200x200 image give
        // a scale of 1.5, a 300x300 render and offsets of (50,0); host point (125,150) maps to
        // pixel (50,100).
        var scale=Math.Min(hostSize.Width/imageSize.Width,hostSize.Height/imageSize.Height);
        var renderWidth=imageSize.Width*scale;
        var renderHeight=imageSize.Height*scale;
        var offsetX=(hostSize.Width-renderWidth)*0.5;
        var offsetY=(hostSize.Height-renderHeight)*0.5;
        var localX=hostPoint.X-offsetX;
        var localY=hostPoint.Y-offsetY;
        if(localX<0||localY<0||localX>=renderWidth||localY>=renderHeight)
            return false;

        // The clamp keeps rounding near the far edge inside the pixel grid.
        var x=Math.Clamp((int)(localX/scale),0,(int)imageSize.Width-1);
        var y=Math.Clamp((int)(localY/scale),0,(int)imageSize.Height-1);
        pixel=new Int32Point(x,y);
        return true;
    }
}
