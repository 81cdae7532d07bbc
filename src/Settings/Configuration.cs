/*
 * Deserializes the bot's JSON config with Newtonsoft.Json and resolves the database settings it
 * names. FindOwnConfigPath locates the file by walking up from the assembly folder, LoadFromFile
 * turns it into an instance that Start keeps in the static Instance, and ResolveMySql later turns
 * the raw string fields into a ResolvedMySql. A database field left blank or set to default is
 * taken from the attached server link, else from a server config.json found above the assembly;
 * host and port fall back to localhost and 5432, and a credential with no source throws.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telrarix.Laser.Bot.Settings
{
    public class Configuration
    {
        /// <summary>
        /// Set by Start.Run after a successful load; other code reads the config through this
        /// field.
        /// </summary>
        public static Configuration Instance;

        // "default" в mysql_* = взять значения у сервера или из его config.json.
        [JsonProperty("bot_token")] public readonly string BotToken;
        /// <summary>
        /// A missing or empty array makes HasAdmins false and IsAdmin false for every id.
        /// </summary>
        [JsonProperty("telegram_admins")] public readonly long[] TelegramAdmins;
        [JsonProperty("mysql_host")] public readonly string MySqlHost;
        /// <summary>
        /// Kept as a string so blank or default can be written; ResolveMySql parses it to an int.
        /// </summary>
        [JsonProperty("mysql_port")] public readonly string MySqlPort;
        [JsonProperty("mysql_user")] public readonly string MySqlUser;
        [JsonProperty("mysql_password")] public readonly string MySqlPassword;
        [JsonProperty("mysql_name")] public readonly string MySqlName;
        /// <summary>
        /// Passed to BotData.Init, which uses bot_ when this is blank.
        /// </summary>
        [JsonProperty("table_prefix")] public readonly string TablePrefix;
        [JsonProperty("bot_api_url")] public readonly string BotApiUrl;

        public bool HasAdmins
        {
            get { return TelegramAdmins != null && TelegramAdmins.Length > 0; }
        }

        public bool IsAdmin(long telegramUserId)
        {
            // Linear search over the admin ids, e.g. with [10, 20] the id 20 passes and 30 does
            // not.
            return TelegramAdmins != null && Array.IndexOf(TelegramAdmins, telegramUserId) >= 0;
        }

        public static Configuration LoadFromFile(string filename)
        {
            return JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(filename));
        }

        // Учётные данные БД при "default" берутся у присоединённого сервера, а без него — из
        // Telrarix.Laser.Server/config.json (database_username, database_password, database_name).
        // Хост и порт по умолчанию — localhost:5432.
        public ResolvedMySql ResolveMySql(ServerLink server)
        {
            JObject serverConfigJson = null;
            // The server config file is read only when no server is attached and at least one
            // credential needs a default, so a fully specified config never reads it.
            if (server == null && (IsDefault(MySqlUser) || IsDefault(MySqlPassword) || IsDefault(MySqlName)))
                serverConfigJson = TryLoadServerConfig();

            return new ResolvedMySql
            {
                Host = IsDefault(MySqlHost) ? "localhost" : MySqlHost,
                Port = IsDefault(MySqlPort) || string.IsNullOrWhiteSpace(MySqlPort) ? 5432 : int.Parse(MySqlPort),
                User = ResolveCredential(MySqlUser, server?.DatabaseUsername, serverConfigJson, "database_username"),
                Password = ResolveCredential(MySqlPassword, server?.DatabasePassword, serverConfigJson, "database_password"),
                Database = ResolveCredential(MySqlName, server?.DatabaseName, serverConfigJson, "database_name"),
            };
        }

        private static bool IsDefault(string value)
        {
            // Null, whitespace and default in any letter case with surrounding spaces all count,
            // e.g. ' Default ' is treated as default.
            return string.IsNullOrWhiteSpace(value) || value.Trim().Equals("default", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks sources in a fixed order: an explicit config value, then the attached server's
        /// value, then the key in the server config file; a null server value moves on to the file,
        /// and with no source at all it throws.
        /// </summary>
        private static string ResolveCredential(string configured, string fromServer, JObject serverConfigJson, string serverConfigKey)
        {
            if (!IsDefault(configured))
                return configured;

            if (fromServer != null)
                return fromServer;

            // A key whose value is JSON null still passes this check, since the indexer returns a
            // token for it.
            if (serverConfigJson?[serverConfigKey] != null)
                return serverConfigJson[serverConfigKey].ToString();

            throw new InvalidOperationException(
                "config.json бота: '" + serverConfigKey + "' указан как \"default\", но Telrarix.Laser.Server/config.json не найден рядом, а бот не присоединён к серверу. " +
                "Укажи значение вручную вместо \"default\"."
            );
        }

        // Проверяем несколько уровней вверх от сборки.
        private static JObject TryLoadServerConfig()
        {
            // Starts in the assembly folder and checks it plus up to five parents, six levels in
            // all, for Telrarix.Laser.Server/config.json.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            for (int i = 0; i < 6 && dir != null; i++)
            {
                string candidate = Path.Combine(dir, "Telrarix.Laser.Server", "config.json");
                if (File.Exists(candidate))
                {
                    // The first file found wins; if it fails to parse the search stops with null
                    // instead of trying higher folders, and ResolveCredential then throws for any
                    // credential that needs it.
                    try { return JObject.Parse(File.ReadAllText(candidate)); }
                    catch { return null; }
                }

                dir = Path.GetDirectoryName(dir);
            }

            return null;
        }

        /// <summary>
        /// Путь к конфигурации бота: ищем папку <c>Telrarix.Laser.Bot/</c> с <c>config.json</c>,
        /// поднимаясь вверх от места сборки.
        /// </summary>
        public static string FindOwnConfigPath()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string above = dir;
            for (int i = 0; i < 8 && above != null; i++)
            {
                string candidate = Path.Combine(above, "Telrarix.Laser.Bot", "config.json");
                if (File.Exists(candidate))
                    return candidate;

                above = Path.GetDirectoryName(above);
            }

            // When dir is non-null this is the loop's first candidate again, so it only adds a
            // check when dir is null, resolving against the working directory.
            string belowCandidate = Path.Combine(dir ?? ".", "Telrarix.Laser.Bot", "config.json");
            if (File.Exists(belowCandidate))
                return belowCandidate;

            // Запасной вариант — config.json рядом со сборкой, если в нём есть bot_token.
            string sameDir = Path.Combine(dir ?? ".", "config.json");
            if (File.Exists(sameDir))
            {
                try
                {
                    // A file that fails to parse or lacks bot_token is skipped silently, which
                    // leads to the exception below.
                    if (JObject.Parse(File.ReadAllText(sameDir))["bot_token"] != null)
                        return sameDir;
                }
                catch { }
            }

            throw new FileNotFoundException("Не найден config.json бота. Ожидался в 'Telrarix.Laser.Bot/config.json' рядом с проектом сервера.");
        }

        /// <summary>
        /// Holds the final connection values that BotData.Init reads.
        /// </summary>
        public class ResolvedMySql
        {
            public string Host;
            public int Port;
            public string User;
            public string Password;
            public string Database;
        }
    }
}
