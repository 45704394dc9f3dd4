/*
 * Runs a multi-page wizard that collects a report's category, template, name and description,
 * parameters, schedule and delivery, and then submits the result to the report server. The pages
 * share their choices through WizardSettings under the keys CATEGORY, TEMPLATE, NAME, DESCRIPTION,
 * PARAMS, SCHEDULE and DELIVERY. Setting Request before the wizard is shown seeds those keys, so
 * the pages open on an existing report. On finish, OnFinishEvent reads the keys back into a
 * ReportRequest, serializes it to XML, and creates or updates it over XML-RPC; a failure leaves
 * Request null.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Text;
using CookComputing.XmlRpc;
using com.garmevan.rpc;
using com.garmevan.REST;
using ReportServerInterop;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.reportsview
{
    public class AddReportWizard : Wizard
    {
        protected ArrayList categories;
        protected ReportCategoryPage catPage;
        protected ReportDeliveryPage deliveryPage;
        protected ReportDetailsPage detailsPage;
        protected ReportParametersPage paramsPage;
        protected ReportPage reportPage;
        /// <summary>
        /// Null until Request is set for editing. OnFinishEvent uses this to choose between create
        /// and update, and resets it to null when sending fails.
        /// </summary>
        protected ReportRequest request;
        protected ReportSchedulePage schedulePage;
        /// <summary>
        /// Rebuilt against the active server on every ValidateGroup.
        /// </summary>
        private AsReportApi _reportApi;

        public AddReportWizard(ArrayList categories, Window parent, String title, bool allowBack = true)
            : base(title, parent, true, allowBack)
        {
            if (null != categories)
            {
                this.categories = categories;
                catPage = new ReportCategoryPage(this, categories);
            }
            reportPage = new ReportPage(this);
            detailsPage = new ReportDetailsPage(this);
            paramsPage = new ReportParametersPage(this, categories);
            schedulePage = new ReportSchedulePage(this);
            deliveryPage = new ReportDeliveryPage(this);
            // Pages are added in the order the wizard steps through them: category, template,
            // details, parameters, schedule, delivery.
            AddWizardPage(catPage);
            AddWizardPage(reportPage);
            AddWizardPage(detailsPage);
            AddWizardPage(paramsPage);
            AddWizardPage(schedulePage);
            AddWizardPage(deliveryPage);
            FinishEvent += OnFinishEvent;
            ValidateGroup += OnValidateGroup;

            SetSizeRequest(580, 434);
        }

        public ReportRequest Request
        {
            get { return request; }
            set
            {
                request = value;
                // Finds the category by name. If none matches, CATEGORY and TEMPLATE stay unset
                // and the category and template pages open with nothing preselected.
                foreach (ReportCategory cat in categories)
                {
                    if (cat.Name.Equals(request.Category))
                    {
                        WizardSettings.Add("CATEGORY", cat);
                        WizardSettings.Add("TEMPLATE", cat.TemplateFor(request.Template));
                        break;
                    }
                }
                WizardSettings.Add("NAME", request.Name);
                WizardSettings.Add("DESCRIPTION", request.Description);
                WizardSettings.Add("SCHEDULE", request.Schedule);
                WizardSettings.Add("DELIVERY", request.Delivery);

                // PARAMS is stored only when the request has at least one parameter.
                if (((ArrayList)request.Params).Count > 0)
                {
                    WizardSettings.Add("PARAMS", request.Params);
                }
            }
        }

        private void OnFinishEvent()
        {
            // A request that is already present means the wizard was opened on an existing report,
            // so finishing updates it rather than creating a new one.
            bool isNew = true;
            if (null != request)
            {
                isNew = false;
            }
            else
            {
                request = new ReportRequest();
            }
            ReportCategory category = WizardSettings["CATEGORY"] as ReportCategory;
            // With no category chosen, the request gets an empty category name.
            if (null == category)
            {
                category = new ReportCategory();
                category.Name = "";
            }
            request.Category = category.Name;
            ReportTemplate template = WizardSettings["TEMPLATE"] as ReportTemplate;
            // Without a template nothing is serialized or sent, and the method returns with
            // request still non-null.
            if (null == template)
            {
                return;
            }
            request.Template = template.Name;
            request.Name = detailsPage.ReportName;
            request.Description = detailsPage.ReportDescription;
            // Only new requests take the active server's user name; an edited request keeps its
            // Username.
            if (isNew)
            {
                request.Username = AccountServerManager.Instance.ActiveServer.UserName;
            }

            ReportParams rparams = WizardSettings["PARAMS"] as ReportParams;
            // When no PARAMS were stored, the request keeps whatever Params it already had.
            if (null != rparams)
            {
                request.Params = rparams;
            }
            // Schedule and delivery are always overwritten, with null if their pages stored
            // nothing.
            ReportSchedule schedule = WizardSettings["SCHEDULE"] as ReportSchedule;
            request.Schedule = schedule;
            ReportDelivery delivery = WizardSettings["DELIVERY"] as ReportDelivery;
            request.Delivery = delivery;
            String xml = request.ToXml();

            try
            {
                var ai = AccountServerManager.Instance.ActiveServer as AccountServerInfo;
                RSServiceXmlRpc rsService = new RSServiceXmlRpc(ai.ReportServerIP, ai.UserName, ai.Password);
                // The XML is sent as UTF-8 bytes.
                Byte[] buffer = Encoding.UTF8.GetBytes(xml);
                if (isNew)
                {
                    // Creation returns the new request's identifier, which is kept as Uid.
                    String res = rsService.CreateReportRequest(buffer);
                    request.Uid = res;
                }
                else
                {
                    String res = rsService.UpdateReportRequest(buffer);
                    // Any reply other than OK is raised with the server's text and reported
                    // through the general handler below.
                    if (!res.Equals("OK"))
                    {
                        throw new Exception(res);
                    }
                }
            }
            catch (XmlRpcFaultException ex)
            {
                DialogUtils.ShowErrorDialog(this, string.Format(ResMan.GetString("XmlRpcFaultError"), ex.FaultCode, ex.FaultString));
                // Each failure path shows an error and clears request, so the caller can tell the
                // submission did not succeed.
                request = null;
                return;
            }
            catch (XmlRpcException ex)
            {
                DialogUtils.ShowErrorDialog(this, string.Format(ResMan.GetString("XmlRpcError"), ex.Message));
                request = null;
                return;
            }
            catch (Exception ex)
            {
                DialogUtils.ShowErrorDialog(this, string.Format(ResMan.GetString("GeneralError"), ex.Message));
                request = null;
                return;
            }
        }

        private void OnValidateGroup()
        {
            // Hands the values collected by the parameters page to the report API for the active
            // server.
            _reportApi = new AsReportApi(AccountServerManager.Instance.ActiveServer);
            ReportParams rparams = WizardSettings["PARAMS"] as ReportParams;
            _reportApi.ValidateParams(rparams);
        }
    }
}
