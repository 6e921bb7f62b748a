/*
 * Keeps settings and other local data in the SQLite file ClientService.db beside the executable,
 * and opens a fresh connection for every call. Init sets up the SQLite provider and runs the
 * Schema.sql script shipped with the program. GetSettingValue, GetDataTable and GetScalar all go
 * through Run, which opens the connection, sets the SQL text and passes the command to a callback.
 * Run returns the callback's result after disposing the command and the connection, so no result
 * may hold on to either of them.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using Solsatra.Printer.Common;

namespace Solsatra.Printer.ClientCommon
{
    /// <summary>
    /// 本地SQLite数据库，文件在程序目录下
    /// </summary>
    public static class DatabaseHelper
    {
        /// <summary>
        /// Built from BaseDirectory rather than the working directory, so a service started from
        /// another folder still finds the same file.
        /// </summary>
        private static readonly string _connectionString = "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientService.db");

        /// <summary>
        /// 按随程序发布的Schema.sql建表并写入默认设置
        /// </summary>
        public static void Init()
        {
            SQLitePCL.Batteries_V2.Init();
            // The whole script goes in as one CommandText; Microsoft.Data.Sqlite runs every
            // statement in it in turn. A missing Schema.sql makes File.ReadAllText throw before
            // any SQL runs.
            Run(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")), command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// 读取设置，没有时返回默认值；encrypted为true时存的是加密值，返回解密后的值
        /// </summary>
        public static string GetSettingValue(string key, string defaultValue = null, bool encrypted = false)
        {
            // ExecuteScalar gives null when no row has the key and DBNull when Value is NULL. The
            // "as string" cast turns both, and any non-text value, into null, so the default is
            // returned in all three cases.
            var value = Run("SELECT Value FROM Setting WHERE Key = @key", command =>
            {
                command.Parameters.AddWithValue("@key", key);
                return command.ExecuteScalar();
            }) as string;
            if (value == null)
            {
                return defaultValue;
            }
            // The stored text must be Base64 written by EncryptionHelper.DES; other text makes the
            // decryption throw.
            return encrypted ? DecryptionHelper.DES(value) : value;
        }

        public static DataTable GetDataTable(string sql)
        {
            return Run(sql, command =>
            {
                var table = new DataTable();
                // The reader is closed inside the callback, before Run disposes the connection;
                // the DataTable keeps its own copy of the rows.
                using (var reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            });
        }

        public static object GetScalar(string sql)
        {
            // Runs every statement in the text, so it also serves for INSERTs. It returns the
            // first column of the first row produced, or null when nothing comes back.
            return Run(sql, command => command.ExecuteScalar());
        }

        private static T Run<T>(string sql, Func<SqliteCommand, T> action)
        {
            using (var connection = new SqliteConnection(_connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                return action(command);
            }
        }
    }
}
