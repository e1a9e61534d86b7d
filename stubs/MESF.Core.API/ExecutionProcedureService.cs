// Stand-in for the host MES system's MESF.Core.API framework: runs the named procedure on the
// PostgreSQL database named by ConnectionStrings:MES.
using MESF.Core.API.Models;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace MESF.Core.API.Services;

public class ExecutionProcedureService(IConfiguration configuration)
{
    /// <summary>
    /// Runs the procedure as SELECT * FROM Method(Name => @Name, ...), with each parameter bound by
    /// name, and returns every result set.
    /// </summary>
    public ExecuteResponse ExecuteWithoutUser(ExecuteRequest request)
    {
        using var connection = new NpgsqlConnection(configuration.GetConnectionString("MES"));
        connection.Open();

        var arguments = string.Join(", ", request.Parameters.Select(p => $"{p.Name} => @{p.Name}"));
        using var command = new NpgsqlCommand($"SELECT * FROM {request.Method}({arguments})", connection);

        foreach (var parameter in request.Parameters)
            command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);

        var response = new ExecuteResponse();
        using var reader = command.ExecuteReader();

        do
        {
            var table = new ResultTable();

            while (reader.Read())
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                for (var i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.GetValue(i);

                table.Rows.Add(row);
            }

            response.Tables.Add(table);
        } while (reader.NextResult());

        return response;
    }
}
