// Stands in for Telerik.Web.UI's combo box, date picker and numeric text box: an HTML select, a
// date input and a text input, through the WebForms base controls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public class RadComboBoxItem : ControlItem
    {
        public RadComboBoxItem(string text) { Text = text; }

        public bool Selected { get; set; }
    }

    /// <summary>A select list of its items.</summary>
    public class RadComboBox : WebControl
    {
        public RadComboBox() : base(HtmlTextWriterTag.Select) { }

        /// <summary>
        /// Items live only in this list, not in view state, and no posted selection is read back,
        /// unlike Telerik's combo box, which keeps both across postbacks.
        /// </summary>
        public List<RadComboBoxItem> Items { get; } = new List<RadComboBoxItem>();

        public RadComboBoxItem FindItemByText(string text) => Items.FirstOrDefault(i => i.Text == text);

        protected override void RenderContents(HtmlTextWriter writer)
        {
            foreach (RadComboBoxItem item in Items)
                writer.Write("<option value=\"{0}\"{1}>{2}</option>", HttpUtility.HtmlAttributeEncode(item.Value ?? item.Text),
                    item.Selected ? " selected=\"selected\"" : "", HttpUtility.HtmlEncode(item.Text));
        }
    }

    /// <summary>A date input (yyyy-MM-dd); validators read the same text.</summary>
    [ValidationProperty("ValidationDate")]
    public class RadDatePicker : WebControl, IPostBackDataHandler
    {
        public RadDatePicker() : base(HtmlTextWriterTag.Input) { }

        public DateTime? SelectedDate { get => (DateTime?)ViewState["SelectedDate"]; set => ViewState["SelectedDate"] = value; }

        public string ValidationDate => SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "date");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, ValidationDate);
            base.AddAttributesToRender(writer);
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            DateTime date;
            SelectedDate = DateTime.TryParse(postCollection[postDataKey], CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
            // Raises nothing, unlike Telerik's date picker, which raises SelectedDateChanged on a
            // changed date.
            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }
    }

    /// <summary>A text input for a number.</summary>
    public class RadNumericTextBox : TextBox
    {
    }
}
