// Stands in for Telerik.Web.UI's tab strip, multi-page and page views: tabs are links that post
// back, the multi-page shows the page view of the selected tab; plain HTML through the WebForms
// base controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public enum TabStripAlign
    {
        Left,
        Center,
        Right,
        Justify
    }

    /// <summary>An item of a list control: text, value, attributes.</summary>
    public class ControlItem
    {
        private AttributeCollection attributes;

        public string Text { get; set; }
        public string Value { get; set; }
        public bool Visible { get; set; } = true;
        public AttributeCollection Attributes => attributes ?? (attributes = new AttributeCollection(new StateBag()));
    }

    public class RadTab : ControlItem
    {
        internal RadTabStrip Strip { get; set; }

        public bool Selected
        {
            get => Strip != null && Strip.SelectedIndex == Strip.Tabs.IndexOf(this);
            set { if (value) Strip.SelectedIndex = Strip.Tabs.IndexOf(this); }
        }
    }

    public class RadTabCollection : List<RadTab>
    {
        public RadTab FindTabByValue(string value) => this.FirstOrDefault(t => t.Value == value);
    }

    /// <summary>Tabs as links; a click posts back and selects the tab and the page view of the same index.</summary>
    [ParseChildren(true), PersistChildren(false)]
    public class RadTabStrip : WebControl, IPostBackEventHandler
    {
        private readonly RadTabCollection tabs = new RadTabCollection();

        public RadTabStrip() : base(HtmlTextWriterTag.Div) { }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public RadTabCollection Tabs
        {
            get
            {
                foreach (RadTab tab in tabs)
                    tab.Strip = this;
                return tabs;
            }
        }

        public RadTab FindTabByValue(string value) => Tabs.FindTabByValue(value);

        public string MultiPageID { get; set; }
        public TabStripAlign Align { get; set; }
        public int SelectedIndex { get => (int?)ViewState["SelectedIndex"] ?? 0; set => ViewState["SelectedIndex"] = value; }

        /// <summary>The tabs' texts and visibility are kept across postbacks.</summary>
        protected override object SaveViewState() => new Pair(base.SaveViewState(), tabs.Select(t => (object)new Pair(t.Text, t.Visible)).ToArray());

        protected override void LoadViewState(object savedState)
        {
            Pair state = (Pair)savedState;
            base.LoadViewState(state.First);
            object[] saved = (object[])state.Second;
            for (int i = 0; i < saved.Length && i < tabs.Count; i++)
            {
                tabs[i].Text = (string)((Pair)saved[i]).First;
                tabs[i].Visible = (bool)((Pair)saved[i]).Second;
            }
        }

        /// <summary>
        /// A tab click arrives here as a postback. Telerik's RadTabStrip switches the linked page
        /// view on the client without one.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            SelectedIndex = int.Parse(eventArgument);
            if (MultiPageID != null && NamingContainer.FindControl(MultiPageID) is RadMultiPage multiPage)
                multiPage.SelectedIndex = SelectedIndex;
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddStyleAttribute("text-align", Align.ToString().ToLowerInvariant());
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            for (int i = 0; i < Tabs.Count; i++)
            {
                if (!tabs[i].Visible)
                    continue;
                string text = HttpUtility.HtmlEncode(tabs[i].Text);
                if (i == SelectedIndex)
                    writer.Write("<b class=\"rtsSelected\">{0}</b> ", text);
                else
                    writer.Write("<a class=\"rtsLink\" href=\"javascript:{0}\">{1}</a> ",
                        HttpUtility.HtmlAttributeEncode(Page.ClientScript.GetPostBackEventReference(this, i.ToString())), text);
            }
        }
    }

    /// <summary>Holds the page views; only the selected one is shown.</summary>
    [ParseChildren(false), PersistChildren(true)]
    public class RadMultiPage : WebControl
    {
        public RadMultiPage() : base(HtmlTextWriterTag.Div) { }

        public int SelectedIndex { get => (int?)ViewState["SelectedIndex"] ?? 0; set => ViewState["SelectedIndex"] = value; }

        public IList<RadPageView> PageViews => Controls.OfType<RadPageView>().ToList();

        public RadPageView FindPageViewByID(string id) => PageViews.FirstOrDefault(v => v.ID == id);
    }

    [ParseChildren(false), PersistChildren(true)]
    public class RadPageView : WebControl
    {
        public RadPageView() : base(HtmlTextWriterTag.Div) { }

        private RadMultiPage MultiPage => (RadMultiPage)Parent;

        public bool Selected
        {
            get => MultiPage.PageViews.IndexOf(this) == MultiPage.SelectedIndex;
            set { if (value) MultiPage.SelectedIndex = MultiPage.PageViews.IndexOf(this); }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (!Selected)
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
        }
    }
}
