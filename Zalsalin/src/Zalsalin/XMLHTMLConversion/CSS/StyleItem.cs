/*
 * Holds one style: an HTML class name, the style text, and the conditions that choose the XML
 * elements it applies to. The two constructors fill different fields. One takes a list of selector
 * objects, the other a base tag name, a class selector, parent names and an adjacent sibling name.
 * Fields the chosen constructor does not set stay null. Used is a plain flag, false until set.
 */
using System.Collections.ObjectModel;

namespace Zalsalin.XMLHTMLConversion.CSS
{
    public class StyleItem
    {
        protected string htmlStyleClass;
        protected Collection<Zalsalin.XMLHTMLConversion.CSS.Selector.BaseSelector> selectors;
        protected string xmlBaseTagName;
        protected string classSelector;
        protected string style;
        protected Collection<string> parents;
        protected string adjacentSibling;
        private bool used = false;

        public bool Used
        {
            get { return used; }
            set { used = value; }
        }

        /// <summary>
        /// Leaves the tag, class, parent and sibling fields null, so their getters return null for
        /// items built this way.
        /// </summary>
        public StyleItem(string _htmlStyleClass, Collection<Zalsalin.XMLHTMLConversion.CSS.Selector.BaseSelector> _selectors, string _style)
        {
            htmlStyleClass = _htmlStyleClass;
            selectors = _selectors;
            style = _style;
        }

        /// <summary>
        /// Returns the stored collection itself, so a caller's changes to it show in this item. It
        /// is null for items built with the other constructor.
        /// </summary>
        public Collection<Zalsalin.XMLHTMLConversion.CSS.Selector.BaseSelector> GetSelectors()
        {
            return selectors;
        }


        public StyleItem(string _htmlStyleClass, string _xmlBaseTagName, string _classSelector, Collection<string> _parents, string _adjacentSibling, string _style)
        {
            htmlStyleClass = _htmlStyleClass;
            xmlBaseTagName = _xmlBaseTagName;
            classSelector = _classSelector;
            style = _style;
            parents =_parents;
            adjacentSibling = _adjacentSibling;
        }

        public string GetHtmlStyleClass()
        {
            return htmlStyleClass;
        }
        public string GetXmlBaseTagName()
        {
            return xmlBaseTagName;
        }
        public string GetClassSelector()
        {
            return classSelector;
        }
        public string GetStyle()
        {
            return style;
        }
        public Collection<string> GetParents()
        {
            return parents;
        }
        public string GetAdjacentSibling()
        {
            return adjacentSibling;
        }
    }
}
