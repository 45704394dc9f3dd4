// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>The seed's "ReportServer" section: the report server's settings and its report templates by category.</summary>
public class ReportServerSeed
{
    /// <summary>EnforceRetention ("True"/"False"), RetentionDays, DataCollectIntervalMinutes, ...</summary>
    public Dictionary<string, string> AppSettings { get; set; } = new();
    public List<ReportCategorySeed> Categories { get; set; } = new();
}

public class ReportCategorySeed
{
    /// <summary>The category's key, e.g. AUDITTRAIL; the console shows Name.</summary>
    public string Key { get; set; }
    public string Name { get; set; }
    public List<ReportTemplateSeed> Templates { get; set; } = new();
}

/// <summary>A report the report server can run; Admin ones are for administrators only.</summary>
public class ReportTemplateSeed
{
    public string Name { get; set; }
    public string Desc { get; set; } = "";
    public bool Admin { get; set; }
    public string ReportFilename { get; set; }
    public List<ReportParamSeed> Params { get; set; } = new();
}

/// <summary>A template's parameter; Type is String, Bool, DateTime, LocalDateTime or LocalTime.</summary>
public class ReportParamSeed
{
    public string Alias { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Type { get; set; } = "String";
    public string Value { get; set; }
}
