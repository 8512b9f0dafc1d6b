using System;
using System.IO;
using System.Reflection;
using log4net;
using Npgsql;

namespace Utility.Schema
{
    /// <summary>
    /// Lo schema del database PDS che accompagna questa libreria (db/schema.sql, risorsa
    /// "schema.sql") e la sua versione. Il database tiene la versione applicata nella tabella
    /// versione_schema; un database senza quella tabella ha lo schema di base, 1.0.
    /// </summary>
    public class AggiornamentoSchemaDll
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AggiornamentoSchemaDll));

        /// <summary>La versione di db/schema.sql: il minore sale per ogni modifica compatibile.</summary>
        private const string VersioneSchema = "1.1";
        private const string VersioneBase = "1.0";

        public string DammiUltimaVersioneSchema()
        {
            return VersioneSchema;
        }

        public string DammiVersioneDatabase()
        {
            using (NpgsqlConnection conn = Connessione())
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT to_regclass('versione_schema') IS NULL", conn))
                {
                    if ((bool)cmd.ExecuteScalar())
                    {
                        return VersioneBase;
                    }
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT max(versione) FROM versione_schema", conn))
                {
                    object v = cmd.ExecuteScalar();
                    return v == DBNull.Value ? VersioneBase : (string)v;
                }
            }
        }

        /// <summary>Applica lo schema (idempotente) e ne registra la versione, senza chiedere nulla all'utente.</summary>
        public void AggiornaSchema(bool silenzioso)
        {
            string sql;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("schema.sql"))
            using (StreamReader reader = new StreamReader(s))
            {
                sql = reader.ReadToEnd();
            }
            using (NpgsqlConnection conn = Connessione())
            using (NpgsqlTransaction tx = conn.BeginTransaction())
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn, tx))
                {
                    cmd.ExecuteNonQuery();
                }
                using (NpgsqlCommand cmd = new NpgsqlCommand("CREATE TABLE IF NOT EXISTS versione_schema (versione varchar(20) NOT NULL); DELETE FROM versione_schema; INSERT INTO versione_schema (versione) VALUES (@versione)", conn, tx))
                {
                    cmd.Parameters.AddWithValue("versione", VersioneSchema);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            logger.Info("Schema del database aggiornato alla versione " + VersioneSchema);
        }

        private static NpgsqlConnection Connessione()
        {
            NpgsqlConnection conn = new NpgsqlConnection(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()).ConnectionString());
            conn.Open();
            return conn;
        }
    }
}
