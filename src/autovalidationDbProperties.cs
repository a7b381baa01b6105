namespace gardenor.lims.autovalidation;

public static class autovalidationDbProperties
{
    public static string DbTablePrefix { get; set; } = "";

    /// <summary>
    /// Null keeps the tables in the connection's default schema.
    /// </summary>
    public static string? DbSchema { get; set; } = null;
}
