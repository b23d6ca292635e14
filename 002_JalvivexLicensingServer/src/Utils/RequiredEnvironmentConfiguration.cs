namespace Utils;

/// <summary>Settings that must come from the environment before the host starts.</summary>
public static class RequiredEnvironmentConfiguration
{
    /// <summary>
    /// Returns the PostgreSQL connection string in the named variable. Outside production a
    /// non-null development default stands in for a missing value.
    /// </summary>
    public static string RequirePostgresConnection(string name, bool isProduction, string? developmentDefault)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            if (!isProduction && developmentDefault is not null)
                return developmentDefault;
            throw new InvalidOperationException($"{name} is required (PostgreSQL connection string).");
        }

        return value.Trim();
    }
}
