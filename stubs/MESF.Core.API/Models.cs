// Stand-in for the host MES system's MESF.Core.API framework: only the request and result types
// that EmailSenderService uses.
namespace MESF.Core.API.Models;

/// <summary>A call of the procedure named by Method with its named parameters.</summary>
public class ExecuteRequest
{
    public string Method { get; set; } = string.Empty;
    public List<Parameter> Parameters { get; set; } = [];
}

public class Parameter
{
    public string Name { get; set; } = string.Empty;
    public object? Value { get; set; }
}

/// <summary>Every result set that the procedure gives, in order.</summary>
public class ExecuteResponse
{
    public List<ResultTable> Tables { get; } = [];
}

/// <summary>
/// Each row maps its column names, matched without regard to case, to the values. A NULL is
/// DBNull.Value.
/// </summary>
public class ResultTable
{
    public List<Dictionary<string, object>> Rows { get; } = [];
}
