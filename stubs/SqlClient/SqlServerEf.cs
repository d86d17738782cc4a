// Parte del sustituto de SQL Server: UseSqlServer de EF Core pone el proveedor de PostgreSQL
// (Npgsql) sobre el SqlConnection del sustituto, para que GetDbConnection() sea un SqlConnection,
// GetDbTransaction() un SqlTransaction y un SaveChanges fallido traiga un SqlException.
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Update.Internal;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerDbContextOptionsExtensions
{
    public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder,
        string connectionString, Action<NpgsqlDbContextOptionsBuilder>? sqlServerOptionsAction = null) where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString, sqlServerOptionsAction);

    /// <summary>
    /// The options action gets Npgsql's builder, not SqlServerDbContextOptionsBuilder, so only
    /// options that Npgsql's builder has can be set.
    /// </summary>
    public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder,
        string connectionString, Action<NpgsqlDbContextOptionsBuilder>? sqlServerOptionsAction = null)
    {
        optionsBuilder.UseNpgsql(connectionString, o => sqlServerOptionsAction?.Invoke(o));
        optionsBuilder.ReplaceService<INpgsqlRelationalConnection, ConexionRelacional>();
        optionsBuilder.ReplaceService<IRelationalDatabaseCreator, CreadorBase>();
        optionsBuilder.ReplaceService<IModificationCommandBatchFactory, FabricaLotes>();
        optionsBuilder.ReplaceService<IMigrationsSqlGenerator, GeneradorMigraciones>();
        optionsBuilder.ReplaceService<IQueryCompiler, CompiladorConsultas>();
        optionsBuilder.ConfigureWarnings(w => w.Ignore(CoreEventId.ManyServiceProvidersCreatedWarning));
        return optionsBuilder;
    }
}

/// <summary>Cada contexto tiene su propio SqlConnection.</summary>
internal sealed class ConexionRelacional(RelationalConnectionDependencies dependencias) : NpgsqlRelationalConnection(dependencias)
{
    protected override DbConnection CreateDbConnection() => new SqlConnection(ConnectionString);
}

/// <summary>Crea, revisa y borra la base por medio de una conexión a la base de sistema.</summary>
internal sealed class CreadorBase(RelationalDatabaseCreatorDependencies dependencias) : RelationalDatabaseCreator(dependencias)
{
    private string Nombre => new SqlConnection(Dependencies.Connection.ConnectionString).Interna.Database!;

    private T EnMaestra<T>(Func<SqlConnection, T> hacer)
    {
        var b = new DbConnectionStringBuilder { ConnectionString = Dependencies.Connection.ConnectionString };
        foreach (var clave in new[] { "Database", "Initial Catalog" }) b.Remove(clave);
        b["Database"] = "master";
        using var cn = new SqlConnection(b.ConnectionString);
        cn.Open();
        return hacer(cn);
    }

    public override bool Exists() => EnMaestra(cn =>
    {
        using var cmd = new SqlCommand("SELECT count(*) FROM pg_database WHERE datname = @n", cn);
        cmd.Parameters.AddWithValue("@n", Nombre);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    });

    public override void Create() => EnMaestra(cn =>
    {
        using var cmd = new NpgsqlCommand("CREATE DATABASE " + Comillas(Nombre), cn.Interna);
        try { return cmd.ExecuteNonQuery(); }
        catch (PostgresException ex) { throw SqlException.Desde(ex); }
    });

    public override void Delete()
    {
        SqlConnection.ClearAllPools();
        EnMaestra(cn =>
        {
            using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS {Comillas(Nombre)} WITH (FORCE)", cn.Interna);
            return cmd.ExecuteNonQuery();
        });
    }

    public override bool HasTables()
    {
        Dependencies.Connection.Open();
        try
        {
            using var cmd = Dependencies.Connection.DbConnection.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind = 'r' AND n.nspname NOT LIKE 'pg\\_%' AND n.nspname <> 'information_schema'";
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }
        finally { Dependencies.Connection.Close(); }
    }

    private static string Comillas(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";
}

/// <summary>Lotes de SaveChanges: el error de PostgreSQL llega como SqlException.</summary>
internal sealed class FabricaLotes(ModificationCommandBatchFactoryDependencies dependencias) : IModificationCommandBatchFactory
{
    public ModificationCommandBatch Create() => new LoteSql(dependencias);
}

internal sealed class LoteSql(ModificationCommandBatchFactoryDependencies dependencias) : NpgsqlModificationCommandBatch(dependencias, null)
{
    private IRelationalConnection? _conexion;

    public override void Execute(IRelationalConnection connection)
    {
        _conexion = connection;
        try
        {
            base.Execute(connection);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException pg)
        {
            throw new DbUpdateException(ex.Message, SqlException.Desde(pg), ModificationCommands.SelectMany(c => c.Entries).ToList());
        }
    }

    /// <summary>El lote de Npgsql lee las filas de cada sentencia del lector de Npgsql.</summary>
    protected override void Consume(RelationalDataReader reader)
    {
        var interno = ((SqlDataReader)reader.DbDataReader).Interno;
        base.Consume(new RelationalDataReader(_conexion!, reader.DbCommand, interno, Guid.Empty, Dependencies.Logger));
    }
}

/// <summary>Migraciones escritas como para SQL Server: una columna SqlServer:Identity es de identidad.</summary>
internal sealed class GeneradorMigraciones(MigrationsSqlGeneratorDependencies dependencias, IMigrationsAnnotationProvider anotaciones, INpgsqlOptions opciones)
    : NpgsqlMigrationsSqlGenerator(dependencias, anotaciones, opciones)
{
    protected override void ColumnDefinition(string schema, string table, string name, ColumnOperation operation, IModel model, MigrationCommandListBuilder builder)
    {
        // Only the presence of SqlServer:Identity is checked, so a seed and increment such as
        // "100, 5" are ignored and the column numbers from PostgreSQL's default start. The SQL
        // Server provider would apply that seed and increment.
        if (operation["SqlServer:Identity"] is not null && operation["Npgsql:ValueGenerationStrategy"] is null)
            operation.AddAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);
        base.ColumnDefinition(schema, table, name, operation, model, builder);
    }
}

/// <summary>
/// Con C# 14, <c>arreglo.Contains(x)</c> dentro de una consulta se compila como
/// Contains sobre un ReadOnlySpan (MemoryExtensions, o Polyfill en .NET Framework), que EF Core 3.1 no sabe traducir (el EF de
/// SQL Server de hoy sí): se vuelve Enumerable.Contains antes de traducir.
/// </summary>
internal sealed class CompiladorConsultas(IQueryContextFactory fabrica, ICompiledQueryCache cache, ICompiledQueryCacheKeyGenerator llaves,
    IDatabase database, IDiagnosticsLogger<DbLoggerCategory.Query> logger, ICurrentDbContext contexto,
    IEvaluatableExpressionFilter filtro, IModel model)
    : QueryCompiler(fabrica, cache, llaves, database, logger, contexto, filtro, model)
{
    public override Expression ExtractParameters(Expression query, IParameterValues parameterValues,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger, bool parameterize = true, bool generateContextAccessors = false)
        => base.ExtractParameters(new SinSpans().Visit(query), parameterValues, logger, parameterize, generateContextAccessors);

    private sealed class SinSpans : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            // MemoryExtensions.Contains, o el de Polyfill en .NET Framework.
            if (m.Method.Name == "Contains" && m.Arguments.Count == 2 && m.Method.IsGenericMethod
                && Origen(m.Arguments[0]) is { } coleccion)
            {
                var tipo = m.Method.GetGenericArguments()[0];
                var contains = typeof(Enumerable).GetMethods().First(x => x.Name == "Contains" && x.GetParameters().Length == 2).MakeGenericMethod(tipo);
                return Expression.Call(contains, Visit(coleccion), Visit(m.Arguments[1]));
            }
            return base.VisitMethodCall(m);
        }

        /// <summary>El arreglo detrás de la conversión implícita a (ReadOnly)Span.</summary>
        private static Expression? Origen(Expression e) => e switch
        {
            MethodCallExpression { Method.Name: "op_Implicit" } c when c.Arguments.Count == 1 => c.Arguments[0],
            UnaryExpression { NodeType: ExpressionType.Convert, Method.Name: "op_Implicit" } u => u.Operand,
            _ => null,
        };
    }
}
