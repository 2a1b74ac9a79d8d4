/*
 * Opens streams for manifest resources embedded in the running assembly, or for Avalonia assets
 * addressed by URI.
 */
using System;
using System.IO;
using System.Reflection;
using Avalonia.Platform;

namespace VelleRen.Helpers;

public static class ResourceHelper
{
    public static Stream GetResourceStream(string resourcePath)
    {
        var assembly = Assembly.GetExecutingAssembly();        
        string assemblyNamespace = assembly.GetName().Name.Replace(" ", "_");
        // Example: path Images/a.png in an assembly named My App becomes My_App.Images.a.png.
        string fullResourcePath = assemblyNamespace + "." + resourcePath.Replace("/", ".");       
        return assembly.GetManifestResourceStream(fullResourcePath);
    }

    public static Stream GetAssetStream(string uri)
    {
        return AssetLoader.Open(new Uri(uri));
    }
}
