/*
 * Holds the PostgreSQL connection settings for the bot and gives static access to two prefixed
 * tables: a key-value store for settings and an admin action log. Init must run first, because it
 * sets the table prefix and the connection string and then creates the tables, and every later
 * call relies on both static fields. Each public operation opens its own pooled connection through
 * OpenConnection and disposes it when done. Admin log writes catch their errors and only log them,
 * while setting reads and writes let database exceptions reach the caller.
 */
using System;
using Npgsql;
using Telrarix.Laser.Bot.Settings;

namespace Telrarix.Laser.Bot.DataBase
{
    // Таблицы создаются с префиксом conf’а (bot_ по умолчанию), если уже не существуют. 
    public static class BotData
    {
        /// <summary>
        /// Built once by Init and used by OpenConnection for every connection, so it stays null
        /// until Init has run.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Inserted into every table name, so each statement targets the prefix plus a fixed
        /// suffix, e.g. bot_kv_store with the default prefix.
        /// </summary>
        private static string _prefix;

        public static void Init(Configuration.ResolvedMySql db, string tablePrefix)
        {
            // A null, empty or whitespace prefix falls back to bot_, and each double quote is
            // doubled so the prefix stays inside the double-quoted identifiers built below, e.g.
            // a"b becomes a""b and the table a""bkv_store names a"bkv_store.
            _prefix = (string.IsNullOrWhiteSpace(tablePrefix) ? "bot_" : tablePrefix).Replace("\"", "\"\"");

            // Pooling keeps between 1 and 20 connections, so the open-per-call pattern below
            // reuses pooled connections.
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = db.Host,
                Port = db.Port,
                Username = db.User,
                Password = db.Password,
                Database = db.Database,

                Pooling = true,
                MinPoolSize = 1,
                MaxPoolSize = 20
            };

            _connectionString = builder.ToString();

            // Must come after the connection string is set, since CreateTables opens its
            // connection through OpenConnection.
            CreateTables();
        }

        /// <summary>
        /// Returns an already opened connection; the caller owns it and must dispose it, as every
        /// method here does with using.
        /// </summary>
        public static NpgsqlConnection OpenConnection()
        {
            var connection = new NpgsqlConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// All statements use IF NOT EXISTS, so running this on every start leaves existing tables
        /// and rows untouched.
        /// </summary>
        private static void CreateTables()
        {
            using (NpgsqlConnection connection = OpenConnection())
            {
                using (NpgsqlCommand command = new NpgsqlCommand($@"
                CREATE TABLE IF NOT EXISTS ""{_prefix}kv_store"" (
                    ""key"" VARCHAR(191) NOT NULL PRIMARY KEY,
                    ""value"" TEXT NULL
                );", connection))
                {
                    command.ExecuteNonQuery();
                }

                using (NpgsqlCommand command = new NpgsqlCommand($@"
                CREATE TABLE IF NOT EXISTS ""{_prefix}admin_log"" (
                    ""id"" BIGSERIAL PRIMARY KEY,
                    ""telegram_user_id"" BIGINT NOT NULL,
                    ""action"" VARCHAR(64) NOT NULL,
                    ""created_at"" TIMESTAMP NOT NULL
                );", connection))
                {
                    command.ExecuteNonQuery();
                }

                // Added separately so an existing log table that lacks the details column gains
                // it; where the column exists this does nothing.
                using (NpgsqlCommand command = new NpgsqlCommand($@"
                ALTER TABLE ""{_prefix}admin_log""
                ADD COLUMN IF NOT EXISTS ""details"" VARCHAR(191) NULL;", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Any exception, including a failed connection, is only written to the console, so a
        /// failed log write never reaches the caller.
        /// </summary>
        public static void LogAdminAction(long telegramUserId, string action, string details = null)
        {
            try
            {
                using (NpgsqlConnection connection = OpenConnection())
                {
                    using (NpgsqlCommand command = new NpgsqlCommand($"INSERT INTO \"{_prefix}admin_log\" (telegram_user_id, action, details, created_at) VALUES (@uid, @action, @details, @now);", connection))
                    {
                        command.Parameters.AddWithValue("@uid", telegramUserId);
                        command.Parameters.AddWithValue("@action", action);
                        // A null details value must be sent as DBNull.Value; the cast to object
                        // lets ?? combine the string with DBNull.
                        command.Parameters.AddWithValue("@details", (object)details ?? DBNull.Value);
                        // The timestamp is UTC from the bot process clock, not the database clock.
                        command.Parameters.AddWithValue("@now", DateTime.UtcNow);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Start.Log("не удалось записать admin_log: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns defaultValue both when the key has no row and when the stored value is SQL NULL;
        /// database exceptions are not caught.
        /// </summary>
        public static string GetSetting(string key, string defaultValue = null)
        {
            using (NpgsqlConnection connection = OpenConnection())
            {
                using (NpgsqlCommand command = new NpgsqlCommand($"SELECT \"value\" FROM \"{_prefix}kv_store\" WHERE \"key\" = @key LIMIT 1;", connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    object result = command.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches and DBNull.Value for a NULL
                    // column, so both are checked.
                    return result != null && result != DBNull.Value ? result.ToString() : defaultValue;
                }
            }
        }

        /// <summary>
        /// Upsert: a new key inserts a row and an existing key has its value replaced through
        /// EXCLUDED, so repeated calls with one key keep a single row.
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            using (NpgsqlConnection connection = OpenConnection())
            {
                using (NpgsqlCommand command = new NpgsqlCommand($"INSERT INTO \"{_prefix}kv_store\" (\"key\", \"value\") VALUES (@key, @value) ON CONFLICT (\"key\") DO UPDATE SET \"value\" = EXCLUDED.\"value\";", connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    command.Parameters.AddWithValue("@value", value);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
