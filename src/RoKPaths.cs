/*
 * Builds the mod's file locations under the BepInEx config folder: a ReignOfKings folder holding
 * SavedData and Configs, with the database at <config>/ReignOfKings/SavedData/ReignOfKings.db.
 */
using System.IO;
using HarmonyLib;
using LiteDB;
using UnityEngine;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.Audio;

namespace ReignOfKings
{
    internal static class RoKPaths
    {
        /// <summary>
        /// Paths are recomputed on each access and no folder is created here; RoKDatabase creates
        /// SavedData before opening the file.
        /// </summary>
        internal static string DataFolder
        {
            get
            {
                return Path.Combine(Paths.ConfigPath, DataFolderName);
            }
        }

        internal static string SavedDataFolder
        {
            get
            {
                return Path.Combine(RoKPaths.DataFolder, "SavedData");
            }
        }

        internal static string ConfigFolder
        {
            get
            {
                return Path.Combine(RoKPaths.DataFolder, "Configs");
            }
        }

        internal static string DatabaseFile
        {
            get
            {
                return Path.Combine(RoKPaths.SavedDataFolder, "ReignOfKings.db");
            }
        }

        internal const string DataFolderName = "ReignOfKings";
    }
}
