/*
 * STAND-IN for ServiceStack.OrmLite (not served by the package registry): only Where<T>(filter)
 * and DeleteById<T>(id), handed on to Dapper. Tables and columns carry the type's and properties'
 * names; a List<string> column is kept as JSON text.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Newtonsoft.Json;

namespace ServiceStack.OrmLite
{
    public static class OrmLiteReadApi
    {
        private class ListaComoTexto : SqlMapper.TypeHandler<List<string>>
        {
            public override void SetValue(IDbDataParameter parameter, List<string> value)
            {
                parameter.Value = JsonConvert.SerializeObject(value);
            }

            public override List<string> Parse(object value)
            {
                return JsonConvert.DeserializeObject<List<string>>((string)value);
            }
        }

        private static bool registados;

        public static void RegistarTipos()
        {
            if (registados) return;
            SqlMapper.AddTypeHandler(new ListaComoTexto());
            registados = true;
        }

        public static List<T> Where<T>(this IDbConnection db, object filtro)
        {
            var filtros = filtro.GetType().GetProperties().Select(p => "\"" + p.Name + "\" = @" + p.Name);
            return db.Query<T>("SELECT * FROM \"" + typeof(T).Name + "\" WHERE " + string.Join(" AND ", filtros), filtro).ToList();
        }

        public static int DeleteById<T>(this IDbConnection db, object id)
        {
            return db.Execute("DELETE FROM \"" + typeof(T).Name + "\" WHERE \"Id\" = @id", new { id });
        }
    }
}
