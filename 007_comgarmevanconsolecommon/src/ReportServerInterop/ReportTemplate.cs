namespace ReportServerInterop
{
    /// <summary>
    /// A report the report server can run, with the parameters it asks for.
    /// </summary>
    public class ReportTemplate
    {
        public string Name { get; set; }
        public string Desc { get; set; } = string.Empty;
        public string Category { get; set; }
        public ReportParams Params { get; set; } = new ReportParams();

        public void AddParam(ReportParam param)
        {
            Params.Add(param);
        }
    }
}
