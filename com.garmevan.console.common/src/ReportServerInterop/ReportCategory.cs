using System.Collections;

namespace ReportServerInterop
{
    /// <summary>
    /// A group of report templates as the report server lists them ("KEY:Name").
    /// </summary>
    public class ReportCategory
    {
        private readonly ArrayList templates = new ArrayList();

        public string Key { get; set; }
        public string Name { get; set; }

        public IEnumerable Templates
        {
            get { return templates; }
        }

        public void AddTemplate(ReportTemplate template)
        {
            templates.Add(template);
        }

        /// <summary>
        /// The category's template of that name, or null.
        /// </summary>
        public ReportTemplate TemplateFor(string templateName)
        {
            foreach (ReportTemplate template in templates)
            {
                if (template.Name == templateName)
                    return template;
            }
            return null;
        }
    }
}
