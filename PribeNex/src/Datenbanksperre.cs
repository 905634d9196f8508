using System;
using System.Data;
using System.Data.SqlClient;

namespace PribeNex
{
/// <summary>
/// Eine benannte, exklusive Anwendungssperre (sp_getapplock/sp_releaseapplock) auf
/// einem SQL Server.
///
/// <para>Die Sperre gehört der Sitzung (<c>Session</c>) und hält daher eine eigene,
/// nicht gepoolte Verbindung offen. Sie endet mit <see cref="Dispose"/> oder spätestens
/// mit dem Schließen dieser Verbindung, etwa wenn der Prozess endet.</para>
/// </summary>
public sealed class Datenbanksperre : IDisposable
{
    private SqlConnection verbindung;

    private Datenbanksperre(SqlConnection verbindung, string ressource)
    {
        this.verbindung = verbindung;
        Ressource = ressource;
    }

    public string Ressource { get; private set; }

    /// <summary>
    /// Versucht, die Sperre zu erwerben. <see cref="TimeSpan.Zero"/> bedeutet
    /// ohne Warten; wirft nur bei Verbindungs- oder Parameterfehler - wird die Sperre
    /// nicht erhalten, ist das Ergebnis <see langword="null"/>.
    /// </summary>
    public static Datenbanksperre Versuche(string connectionString, string ressource, TimeSpan warten)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("Der Verbindungszeichenstring darf nicht leer sein.", "connectionString");
        }
        if (string.IsNullOrWhiteSpace(ressource) || ressource.Length > 255)
        {
            throw new ArgumentException("Der Name der Sperre muss 1 bis 255 Zeichen haben.", "ressource");
        }
        // A zero or negative wait becomes 0, meaning fail at once. Longer waits become
        // milliseconds capped at int.MaxValue, e.g. 2.5 s gives 2500.
        int zeitgrenze = warten <= TimeSpan.Zero ? 0 : (int)Math.Min(int.MaxValue, warten.TotalMilliseconds);
        // Pooling aus: Eine Sitzungssperre endet erst mit der Verbindung; eine in den Pool
        // zurückgelegte Verbindung behielte sie.
        SqlConnectionStringBuilder satz = new SqlConnectionStringBuilder(connectionString);
        // Turning off Enlist keeps the connection out of any ambient System.Transactions
        // transaction.
        satz.Enlist = false;
        satz.Pooling = false;
        SqlConnection verbindung = new SqlConnection(satz.ConnectionString);
        try
        {
            verbindung.Open();
            using (SqlCommand kommando = verbindung.CreateCommand())
            {
                kommando.CommandText = "sp_getapplock";
                kommando.CommandType = CommandType.StoredProcedure;
                // The command timeout outlasts the lock wait by 30 seconds, so the client does not
                // abort a wait the server may still take. For example, a wait of 5000 ms gives a
                // 35 s timeout.
                kommando.CommandTimeout = 30 + (zeitgrenze / 1000);
                kommando.Parameters.Add("@Resource", SqlDbType.NVarChar, 255).Value = ressource;
                kommando.Parameters.Add("@LockMode", SqlDbType.VarChar, 32).Value = "Exclusive";
                kommando.Parameters.Add("@LockOwner", SqlDbType.VarChar, 32).Value = "Session";
                kommando.Parameters.Add("@LockTimeout", SqlDbType.Int).Value = zeitgrenze;
                SqlParameter ergebnis = kommando.Parameters.Add("@Ergebnis", SqlDbType.Int);
                ergebnis.Direction = ParameterDirection.ReturnValue;
                kommando.ExecuteNonQuery();
                int rueckgabe = (int)ergebnis.Value;
                // Results 0 and 1 mean the lock was granted. The connection now belongs to the
                // returned object and stays open until Dispose.
                if (rueckgabe >= 0)
                {
                    // Sperre erhalten, sofort oder nach Warten.
                    return new Datenbanksperre(verbindung, ressource);
                }
                if (rueckgabe == -999)
                {
                    // Parameter- oder Aufruffehler.
                    throw new InvalidOperationException("sp_getapplock lehnte die Sperre \"" + ressource + "\" ab (Parameterfehler).");
                }
                // Other negative results, such as timeout, cancellation or deadlock, are not
                // errors: the connection is closed and null is returned.
                verbindung.Dispose();
                return null;
            }
        }
        catch
        {
            // Any failure, including the -999 case, closes the connection before rethrowing.
            verbindung.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Clearing the field first makes a second Dispose do nothing.
        SqlConnection alteVerbindung = verbindung;
        verbindung = null;
        if (alteVerbindung == null)
        {
            return;
        }
        try
        {
            if (alteVerbindung.State == ConnectionState.Open)
            {
                using (SqlCommand kommando = alteVerbindung.CreateCommand())
                {
                    kommando.CommandText = "sp_releaseapplock";
                    kommando.CommandType = CommandType.StoredProcedure;
                    // Name and owner must match the sp_getapplock call for the release to apply.
                    kommando.Parameters.Add("@Resource", SqlDbType.NVarChar, 255).Value = Ressource;
                    kommando.Parameters.Add("@LockOwner", SqlDbType.VarChar, 32).Value = "Session";
                    kommando.ExecuteNonQuery();
                }
            }
        }
        catch (SqlException)
        {
            // Das Schließen der Verbindung hebt die Sperre ohnehin auf.
        }
        catch (InvalidOperationException)
        {
            // Verbindung nicht mehr nutzbar; das Schließen hebt die Sperre auf.
        }
        finally
        {
            alteVerbindung.Dispose();
        }
    }
}
}
