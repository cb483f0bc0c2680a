using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ReignOfKings;

/// <summary>
/// Loads and saves YAML files. Keys in a file that match no property are
/// ignored.
/// </summary>
internal static class RoKYaml
{
    /// <summary>
    /// Deserializes the file at path into T. A missing file is not an error: it
    /// yields a fresh T. A file that is empty or will not parse returns null
    /// and is logged by tag.
    /// </summary>
    [CanBeNull]
    internal static T Load<T>(string path, string tag) where T : class, new()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Creating the folder first means a later Save to this path has a folder to write
            // into.
            if (!File.Exists(path)) return new();

            var deserializer = new DeserializerBuilder()
              .IgnoreUnmatchedProperties().Build();

            var content = File.ReadAllText(path);
            // YamlDotNet returns null for an empty or comment-only document, so that case is
            // turned into an exception and logged like a parse error.
            var result = deserializer.Deserialize<T>(content);
            if (result == null)
            {
                throw new InvalidDataException("Empty save file.");
            }
            return result;
        }
        catch (Exception e)
        {
            ReignOfKingsPlugin.Log.LogError($"[{tag}] Failed to load {path}: {e.Message}");
            // Null, not a fresh T, so callers can tell a broken file apart from a missing one and
            // avoid saving over it.
            return null;
        }
    }

    /// <summary>
    /// Writes data to path through a temporary file. An existing file is
    /// replaced and its previous content kept as a .bak.
    /// </summary>
    internal static bool Save(string path, object data, string tag)
    {
        try
        {
            var serializer = new SerializerBuilder()
                .Build();

            var tmp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing the whole text to the .tmp first means a failed write leaves the real file
            // as it was.
            File.WriteAllText(tmp, serializer.Serialize(data));
            // File.Replace needs the destination to exist, so a first save moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
            return true;
        }
        catch (Exception e)
        {
            ReignOfKingsPlugin.Log.LogError($"[{tag}] Failed to save {path}: {e.Message}");
            return false;
        }
    }
}
