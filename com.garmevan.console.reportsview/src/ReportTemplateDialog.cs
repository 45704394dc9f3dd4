/*
 * A properties dialog for one report template. The constructor keeps the template and asks the
 * static ReportTemplatePage.CreatePage factory for a page bound to this dialog and that template.
 * It adds the page to the inherited notebook, using the template's Name as the tab label, and then
 * calls Setup. The page keeps a back reference to its dialog and its own template reference.
 */
using Gtk;
using CookComputing.XmlRpc;

namespace com.garmevan.console.reportsview
{
	using guiutil;

	public class ReportTemplateDialog : PropertiesDialog
	{
		private readonly ReportTemplatePage page;
		private readonly ReportServerInterop.ReportTemplate template;
		
		public ReportTemplateDialog(string title, Window owner, ReportServerInterop.ReportTemplate template) : base (title, owner)
		{			
			this.template = template;
			// The page is created, given its border and added to the notebook before Setup is
			// called, so Setup runs with the page already in place.
			this.page = ReportTemplatePage.CreatePage(this, template);
			this.page.BorderWidth = 5;			
			this.notebook.AppendPage(page, new Label(template.Name));
			this.Setup();
		}

		public ReportServerInterop.ReportTemplate Template
		{
			get {return this.template; }
		}

		/// <summary>
		/// Causes the page to commit any unsaved data.  
		/// </summary>
		/// <returns>True if all entries are valid.</returns>
		public override bool SaveProperties()
		{
			return true;			
		}
	}

	public abstract class ReportTemplatePage : PropertiesPage
	{
		private readonly ReportTemplateDialog parent;
		/// <summary>
		/// This field is protected and can be replaced through Info, so after construction it can
		/// point to a different object than ParentDialog.Template.
		/// </summary>
		protected ReportServerInterop.ReportTemplate template;

		protected ReportTemplatePage(ReportTemplateDialog parent, ReportServerInterop.ReportTemplate template)
		{
			this.parent = parent;
			this.template = template;
		}

		public ReportServerInterop.ReportTemplate Info
		{
			get {return this.template;}
			set {this.template = value;}
		}

		public ReportTemplateDialog ParentDialog
		{
			get {return this.parent;}
		}

		public override void ValidateProperties()
		{
		}

		public static ReportTemplatePage CreatePage(ReportTemplateDialog dialog, ReportServerInterop.ReportTemplate template)
		{
			return null;
		}
	}
}
