/*
 * School, year, ASE and entry-log services over the accounting database.
 */
using System;
using Dapper;

namespace ContabilidadeDAL.DAL
{
    public class DTODadosEscola
    {
        public string NomeEscola { get; set; }
    }

    public class TabelasService
    {
        /// <summary>
        /// Takes the highest year among this school's rows flagged active; when none matches,
        /// Dapper's ExecuteScalar&lt;int&gt; gets no value and returns 0.
        /// </summary>
        public int GetAnoEconomicoAtivo(int idEscola)
        {
            using (var db = BaseDados.Abrir())
                return db.ExecuteScalar<int>("SELECT ano FROM ano_economico WHERE id_escola = @idEscola AND ativo ORDER BY ano DESC LIMIT 1", new { idEscola });
        }
    }

    public class SaseService
    {
        /// <summary>
        /// There is no school filter here: bool_or over every escola row is true when any row has
        /// tem_inovar_ase set, and COALESCE turns the null that bool_or gives for an empty table
        /// into false.
        /// </summary>
        public bool checkTemInovarASE()
        {
            using (var db = BaseDados.Abrir())
                return db.ExecuteScalar<bool>("SELECT COALESCE(bool_or(tem_inovar_ase), false) FROM escola");
        }
    }

    public class EscolaService
    {
        public DTODadosEscola GetValoresDTODadosEscola(int idEscola, string ip)
        {
            // QueryFirst throws when no escola row has this id.
            using (var db = BaseDados.Abrir())
                return db.QueryFirst<DTODadosEscola>("SELECT nome AS NomeEscola FROM escola WHERE id = @idEscola", new { idEscola });
        }
    }
}

namespace ContabilidadeDAL
{
    public class GestaoAcessosContabilidade
    {
        public void GravaRegistoEntradaUtilizador(int idUtilizador, string nome, string ip)
        {
            // The entry time is the server's local clock at the moment of the insert.
            using (var db = BaseDados.Abrir())
                db.Execute("INSERT INTO registo_entrada (id_utilizador, nome, ip, data) VALUES (@idUtilizador, @nome, @ip, @data)",
                    new { idUtilizador, nome, ip, data = DateTime.Now });
        }
    }
}
