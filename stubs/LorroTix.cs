/*
 * STAND-IN for LorroTix, the shared identity library: the ApiUserSession row, the connection
 * factory over the "Contabilidade" connection string and its Save(row, user) extension
 * (insert when Id is 0, else update), written with Dapper over Npgsql.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Dapper;
using Npgsql;

namespace LorroTix.IdentOrmModel
{
    public class ApiUserSession
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string IP { get; set; }
        public string Scope { get; set; }
        public DateTime Start { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string SessionId { get; set; }
        public List<string> Roles { get; set; }
    }
}

namespace LorroTix
{
    public class IdentDataConnection
    {
        public static readonly IdentDataConnection DBFactory = new IdentDataConnection();

        public IDbConnection OpenDbConnection()
        {
            ServiceStack.OrmLite.OrmLiteReadApi.RegistarTipos();
            var db = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Contabilidade"].ConnectionString);
            db.Open();
            return db;
        }
    }

    public static class IdentOrmExtensions
    {
        public static void Save<T>(this IDbConnection db, T row, string user)
        {
            var id = typeof(T).GetProperty("Id");
            var colunas = typeof(T).GetProperties().Where(p => p.Name != "Id").Select(p => p.Name).ToList();
            if ((int)id.GetValue(row) == 0)
                id.SetValue(row, db.ExecuteScalar<int>("INSERT INTO \"" + typeof(T).Name + "\" (" + string.Join(", ", colunas.Select(c => "\"" + c + "\"")) +
                    ") VALUES (" + string.Join(", ", colunas.Select(c => "@" + c)) + ") RETURNING \"Id\"", row));
            else
                db.Execute("UPDATE \"" + typeof(T).Name + "\" SET " + string.Join(", ", colunas.Select(c => "\"" + c + "\" = @" + c)) +
                    " WHERE \"Id\" = @Id", row);
        }
    }
}
