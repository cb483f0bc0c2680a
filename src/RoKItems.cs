/*
 * Looks up item prefabs in the game's ObjectDB, returning their ItemDrop or their shared display
 * name.
 */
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
    internal static class RoKItems
    {
        /// <summary>
        /// Falls back to the prefab name itself when ObjectDB doesn't exist yet or has no such
        /// item.
        /// </summary>
        internal static string SharedName(string prefab)
        {
            ItemDrop item = RoKItems.Find(prefab);
            if (item == null)
            {
                return prefab;
            }
            return item.m_itemData.m_shared.m_name;
        }

        internal static ItemDrop Find(string prefab)
        {
            GameObject item = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null)
            {
                return null;
            }
            return item.GetComponent<ItemDrop>();
        }      
    }
}
