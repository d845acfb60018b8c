/*
 * STAND-IN for the Inovar sign-in service (InovarServices) and its membership and role provider.
 * The real one is an outside sign-in service. Here the password and the roles are checked against
 * the schema's tables utilizador and utilizador_perfil; the Inovar technician sign-in, which only
 * the real service can grant, always answers not valid.
 */
using System;
using System.Linq;
using System.Web.Security;
using ContabilidadeDAL;
using ContabilidadeDAL.Acessibilidade;
using Dapper;
using InovarMais.Core.Shared;

namespace InovarMais.Core.Ext { }

namespace InovarMais.Core.Shared
{
    public enum AppItem { ContabilidadeModerna }
}

namespace InovarServices
{
    public static class InovarLoginManager
    {
        public class ValidationStatus
        {
            public bool Valid { get; set; }
            public string UserName { get; set; }
        }

        public static ValidationStatus Validate(string user, AppItem app, string urlBase, string nomeEscola)
        {
            return new ValidationStatus { Valid = false, UserName = user };
        }
    }

    public static class InovarMembership
    {
        public static bool ValidateUser(string user, string password)
        {
            using (var db = BaseDados.Abrir())
                return db.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM utilizador WHERE nome = @user AND senha_hash = @hash)",
                    new { user, hash = PoliticaSessao.ResumoToken(password) });
        }

        public static int GetPkUtilizador(string user)
        {
            using (var db = BaseDados.Abrir())
                return db.ExecuteScalar<int>("SELECT id FROM utilizador WHERE nome = @user", new { user });
        }
    }

    /// <summary>Role provider over utilizador_perfil; only GetRolesForUser and IsUserInRole are served.</summary>
    public class InovarRoleProvider : RoleProvider
    {
        public override string ApplicationName { get; set; }

        public override string[] GetRolesForUser(string username)
        {
            using (var db = BaseDados.Abrir())
                return db.Query<string>("SELECT p.perfil FROM utilizador_perfil p JOIN utilizador u ON u.id = p.id_utilizador WHERE u.nome = @username ORDER BY p.perfil",
                    new { username }).ToArray();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return GetRolesForUser(username).Contains(roleName);
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override void CreateRole(string roleName) { throw new NotSupportedException(); }
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) { throw new NotSupportedException(); }
        public override string[] FindUsersInRole(string roleName, string usernameToMatch) { throw new NotSupportedException(); }
        public override string[] GetAllRoles() { throw new NotSupportedException(); }
        public override string[] GetUsersInRole(string roleName) { throw new NotSupportedException(); }
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override bool RoleExists(string roleName) { throw new NotSupportedException(); }
    }
}
