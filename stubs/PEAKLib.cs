// Stand-in for PEAKLib.Core: loads a bundle file found beside the plug-in's DLL; the bundle lists its materials as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PEAKLib.Core;

public static class BundleLoader
{
    public static event Action<PeakBundle> OnBundleLoaded;

    public static void LoadBundleWithName(BaseUnityPlugin plugin, string fileName, Action<PeakBundle> onLoaded)
    {
        var path = Path.Combine(Path.GetDirectoryName(plugin.GetType().Assembly.Location), fileName);
        var bundle = new PeakBundle(File.ReadAllLines(path));
        onLoaded(bundle);
        OnBundleLoaded?.Invoke(bundle);
    }
}

public class PeakBundle
{
    private readonly Dictionary<string, string[]> _assets = new();

    internal PeakBundle(string[] lines)
    {
        foreach (var words in lines.Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(words => words.Length > 1))
        {
            _assets[words[0]] = words;
        }
    }

    public T LoadAsset<T>(string name) where T : UnityEngine.Object
    {
        if (!_assets.TryGetValue(name, out var words))
        {
            return null;
        }

        var material = new Material(new Shader(words[1])) { name = Path.GetFileNameWithoutExtension(name) };
        foreach (var property in words.Skip(2).Select(word => word.Split('=')))
        {
            var rgba = property.Skip(1).SelectMany(value => value.Split(',')).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            material.SetColor(Shader.PropertyToID(property[0]), rgba.Length == 4 ? new Color(rgba[0], rgba[1], rgba[2], rgba[3]) : new Color(1f, 1f, 1f, 1f));
        }

        return (T)(UnityEngine.Object)material;
    }
}
