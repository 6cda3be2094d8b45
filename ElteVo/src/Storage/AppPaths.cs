using System;
using System.IO;

namespace ElteVo.Storage;

/// <summary>The per-user app data folder (LocalApplicationData/ElteVo) and paths inside it.</summary>
public static class AppPaths
{
    public static string Root
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "ElteVo");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string Combine(string fileName) => Path.Combine(Root, fileName);

    /// <summary>A sub-folder of <see cref="Root"/>, created when missing.</summary>
    public static string Sub(string dir)
    {
        var path = Path.Combine(Root, dir);
        Directory.CreateDirectory(path);
        return path;
    }
}
