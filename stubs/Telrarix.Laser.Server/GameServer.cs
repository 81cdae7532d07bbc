// Stand-in for the game server Telrarix.Laser.Server: the part of it that the bot sees. It builds a ServerLink
// over the players of players.json (kept in memory under one lock) and hands in the database credentials of config.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telrarix.Laser.Bot;
using Telrarix.Laser.Bot.Utils;

namespace Telrarix.Laser.Server
{
    public class Player
    {
        [JsonProperty("account_id")] public long AccountId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("gems")] public int Gems;
        [JsonProperty("gold")] public int Gold;
        [JsonProperty("online")] public bool Online;
    }

    public static class GameServer
    {
        // Читает config.json и players.json из папки сервера.
        public static ServerLink LoadLink(string folder)
        {
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(folder, "config.json")));
            List<Player> players = JsonConvert.DeserializeObject<List<Player>>(File.ReadAllText(Path.Combine(folder, "players.json")));
            object sync = new object();

            PlayerInfo Info(Player p) => new PlayerInfo
            {
                AccountId = p.AccountId, Tag = LogicTag.ToTag(p.AccountId), Name = p.Name, Gems = p.Gems, Gold = p.Gold
            };

            // Баланс сдвигается на delta, но не ниже 0 и не выше int.MaxValue.
            ResourceChange Change(long accountId, int delta, Func<Player, int> get, Action<Player, int> set)
            {
                lock (sync)
                {
                    Player player = players.FirstOrDefault(p => p.AccountId == accountId);
                    if (player == null)
                        return null;

                    int oldValue = get(player);
                    int newValue = (int)Math.Clamp((long)oldValue + delta, 0, int.MaxValue);
                    set(player, newValue);
                    return new ResourceChange
                    {
                        Player = Info(player), OldValue = oldValue, NewValue = newValue, Applied = Math.Abs(newValue - oldValue)
                    };
                }
            }

            return new ServerLink
            {
                DatabaseUsername = (string)config["database_username"],
                DatabasePassword = (string)config["database_password"],
                DatabaseName = (string)config["database_name"],
                GetOnlineCount = () => { lock (sync) return players.Count(p => p.Online); },
                GetPlayer = id =>
                {
                    lock (sync)
                    {
                        Player player = players.FirstOrDefault(p => p.AccountId == id);
                        return player == null ? null : Info(player);
                    }
                },
                ChangeGems = (id, delta) => Change(id, delta, p => p.Gems, (p, v) => p.Gems = v),
                ChangeGold = (id, delta) => Change(id, delta, p => p.Gold, (p, v) => p.Gold = v),
            };
        }
    }
}
