/*
 * Mirrors the server's treasure hunt on the client. ApplyState and ApplyPrizes read the packets
 * from the two RPCs that Register sets up, store them in static properties, and refresh the
 * minimap pins, crate labels and menus. Remaining times arrive as seconds and are turned into
 * Time.time deadlines on receipt, so the countdown properties need no further packets. Tick keeps
 * the pins in step with the minimap. ReportFound sends a find to the server, or handles it
 * directly on a host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// One prize entry as read by ApplyPrizes, with durations in minutes as sent.
    /// </summary>
    internal sealed class HuntPrizeView
    {
        internal float Minutes;
        internal float CooldownMinutes;
        internal string Name = "";
        internal string Biomes = "";
        internal List<KeyValuePair<string, int>> Cost = new List<KeyValuePair<string, int>>();
        internal List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
    }

    internal static class HuntClient
    {
        internal static bool Active { get; private set; }
        internal static bool Found { get; private set; }
        internal static bool HasPrizes { get; private set; }
        internal static Vector3 Area { get; private set; }
        internal static float Radius { get; private set; }
        /// <summary>
        /// Example: 120 seconds received at Time.time 1000 sets _endTime to 1120, so at 1030 this
        /// reads 90; it never drops below 0.
        /// </summary>
        internal static float RemainingSeconds { get { return Active ? Mathf.Max(0f, _endTime - Time.time) : 0f; } }
        internal static float CooldownSeconds { get { return Mathf.Max(0f, _cooldownEnd - Time.time); } }
        internal static string Biome { get; private set; } = "";
        internal static string Prize { get; private set; } = "";
        internal static string Launcher { get; private set; } = "";
        internal static string Finder { get; private set; } = "";
        internal static readonly List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
        internal static readonly List<HuntPrizeView> Prizes = new List<HuntPrizeView>();
        internal static int SelectedBiome;

        private static float _endTime;
        private static float _cooldownEnd;
        private static Minimap.PinData _areaPin;
        private static Minimap.PinData _pin;

        internal static void Register(ZRpc rpc)
        {
            rpc.Register<ZPackage>("RoK_HuntState", (_, pkg) => ApplyState(pkg));
            rpc.Register<ZPackage>("RoK_HuntPrizes", (_, pkg) => ApplyPrizes(pkg));
        }

        internal static void Reset()
        {
            Active = false;
            Found = false;
            Items.Clear();
            Prizes.Clear();
            HasPrizes = false;
            _cooldownEnd = 0f;
            _areaPin = null;
            _pin = null;
        }

        internal static void ApplyState(ZPackage pkg)
        {
            Active = pkg.ReadBool();
            // The cooldown is sent whether or not a hunt is active.
            _cooldownEnd = Time.time + pkg.ReadSingle();
            Items.Clear();
            // Hunt details follow only when active; otherwise the previous biome, area, prize and
            // names are kept, but Found is cleared.
            if (Active)
            {
                Biome = pkg.ReadString();
                Area = pkg.ReadVector3();
                Radius = pkg.ReadSingle();
                _endTime = Time.time + pkg.ReadSingle();
                Prize = pkg.ReadString();
                Launcher = pkg.ReadString();
                Found = pkg.ReadBool();
                Finder = pkg.ReadString();
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    // Each item arrives as a name:amount string; entries without exactly one
                    // colon, or with a non-integer amount, are skipped.
                    string[] entry = pkg.ReadString().Split(':');
                    if (entry.Length == 2 && int.TryParse(entry[1], out int amount)) Items.Add(new KeyValuePair<string, int>(entry[0], amount));
                }
            }
            else Found = false;
            UpdatePins();
            HuntCrate.RefreshAll();
            TreasuryMenu.Refresh();
            RealmMenu.Refresh();
        }

        internal static void ApplyPrizes(ZPackage pkg)
        {
            Prizes.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                HuntPrizeView prize = new HuntPrizeView();
                prize.Name = pkg.ReadString();
                prize.Biomes = pkg.ReadString();
                prize.Minutes = pkg.ReadSingle();
                prize.CooldownMinutes = pkg.ReadSingle();
                prize.Cost = RoKNet.ReadAmounts(pkg);
                prize.Items = RoKNet.ReadAmounts(pkg);
                Prizes.Add(prize);
            }
            // Set by the first prize packet even when it holds zero prizes; only Reset clears it.
            HasPrizes = true;
            TreasuryMenu.Refresh();
        }

        internal static void Tick()
        {
            // Run each tick so pins are recreated after the minimap drops them, or once a Minimap
            // instance exists.
            UpdatePins();
        }

        private static void UpdatePins()
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null) return;
            if (!Active) { RemovePins(minimap); return; }
            Sprite sprite = HuntMapRing.Get(HuntRules.AreaMapColor);
            // HuntMapRing returns a new sprite when the area color changes, so a pin still holding
            // the old sprite is replaced.
            if (_areaPin != null && _areaPin.m_icon != sprite) { minimap.RemovePin(_areaPin); _areaPin = null; }
            if (_areaPin == null || !minimap.m_pins.Contains(_areaPin))
            {
                _areaPin = minimap.AddPin(Area, Minimap.PinType.EventArea, "", false, false, 0L, default(Splatform.PlatformUserID));
                _areaPin.m_icon = sprite;
            }
            _areaPin.m_pos = Area;
            // m_worldSize takes the diameter: a radius of 50 gives 100.
            _areaPin.m_worldSize = Radius * 2f;
            if (_pin == null || !minimap.m_pins.Contains(_pin))
            {
                _pin = minimap.AddPin(Area, Minimap.PinType.RandomEvent, "", false, false, 0L, default(Splatform.PlatformUserID));
                _pin.m_doubleSize = true;
                Sprite icon = CastleLocation.GetSprite("ico_reign_of_kings_treasure");
                // Without the custom sprite, the pin keeps the icon AddPin gave its type.
                if (icon != null) _pin.m_icon = icon;
            }
            _pin.m_pos = Area;
            _pin.m_name = RoKMessages.Localize("$rok_hunt_pin");
        }

        private static void RemovePins(Minimap minimap)
        {
            if (_areaPin != null) minimap.RemovePin(_areaPin);
            if (_pin != null) minimap.RemovePin(_pin);
            _areaPin = null;
            _pin = null;
        }

        internal static bool LocalBlocked(out string key)
        {
            key = "";
            // The king is always blocked; members of the king's guild are blocked too unless
            // HuntRules.KingGuildCanWin is set.
            if (KingClient.IsLocalKing) key = "$rok_hunt_king_cantopen";
            else if (!HuntRules.KingGuildCanWin && RoKGuilds.LocalInKingGuild) key = "$rok_hunt_guild_cantopen";
            return key.Length > 0;
        }

        internal static void ReportFound()
        {
            ZNet net = ZNet.instance;
            // Ignored when there is no network or no active hunt, or once the state already
            // reports the find.
            if (net == null || !Active || Found) return;
            // A host calls the server handler directly; a client sends the request, and nothing is
            // sent if there is no server RPC.
            if (net.IsServer()) HuntServer.HandleLocalFound();
            else net.GetServerRPC()?.Invoke("RoK_HuntFound");
        }
    }
}
