using System;

namespace Gaea;
internal static class Paths
{
    /// <summary>
    /// Built from the current user's roaming AppData folder when the class initialises. The literal
    /// backslash makes this a Windows-style path.
    /// </summary>
    internal static string Data = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "\\DalsaTec\\Gaea");

    /// <summary>
    /// The same directory as QPE.S, the application base directory.
    /// </summary>
    internal static string CommonData = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// This path and all the ones below are produced by a delegate on every read, and this class
    /// caches none of them.
    /// </summary>
    internal static string Screenshots
    {
        get
        {
            return A.QXT.C.Invoke();
        }
    }

    internal static string Animations
    {
        get
        {
            return A.DXT.C.Invoke();
        }
    }

    internal static string ObjImport
    {
        get
        {
            return A.GXT.C.Invoke();
        }
    }

    internal static string Logs
    {
        get
        {
            return A.YXT.C.Invoke();
        }
    }

    internal static string Thumbs
    {
        get
        {
            return A.XXT.C.Invoke();
        }
    }

    internal static string Plugins
    {
        get
        {
            return A.HXT.C.Invoke();
        }
    }

    internal static string StartFile
    {
        get
        {
            return A.KXT.C.Invoke();
        }
    }

    internal static string FBXC
    {
        get
        {
            return A.UXT.C.Invoke();
        }
    }

    internal static string BaseResources
    {
        get
        {
            return A.OXT.C.Invoke();
        }
    }

    internal static string Presets
    {
        get
        {
            return A.FXT.C.Invoke();
        }
    }

    internal static string Projects
    {
        get
        {
            return A.NXT.C.Invoke();
        }
    }

    internal static string Resources
    {
        get
        {
            return A.BXT.C.Invoke();
        }
    }

    internal static string Updates
    {
        get
        {
            return A.WXT.C.Invoke();
        }
    }

    internal static string Autosave
    {
        get
        {
            return A.LXT.C.Invoke();
        }
    }

    internal static string Settings
    {
        get
        {
            return A.JXT.C.Invoke();
        }
    }

    internal static string RegistryHive
    {
        get
        {
            return A.RHT.C.Invoke();
        }
    }

    internal static string NewsFeed
    {
        get
        {
            return A.CHT.C.Invoke();
        }
    }

    internal static string UpdateFeed
    {
        get
        {
            return A.SHT.C.Invoke();
        }
    }
}
