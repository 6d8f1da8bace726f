/*
 * Holds the settings for one conversion: the Xml and Hmtl strings, a Processor string, parent
 * names, attribute conversions and attribute additions. The three lists are created lazily by
 * their Add methods, so GetParents, AttributeConversions and AttributeAdditions return null until
 * the first add, and callers must allow for that. Xml and Hmtl start as empty strings, while
 * Processor starts as null.
 */
using System;

using System.Collections.ObjectModel;

namespace Zalsalin.XMLHTMLConversion
{
    public class ConversionItem
    {
        private Collection<string> parents;
        private string processor;
        private Collection<AttributeConversion> attributeConversions;
        private Collection<AttributeAddition> attributeAdditions;
        private string xml="";
        private string hmtl="";

        public string Xml
        {
            get { return xml; }
            set { xml = value; }
        }
        public string Hmtl
        {
            get { return hmtl; }
            set { hmtl = value; }
        }

        public string Processor
        {
            get { return processor; }
            set { processor = value; }
        }

        public Collection<string> GetParents()
        {
            return this.parents;
        }

        /// <summary>
        /// Duplicates are kept, so adding the same parent twice stores it twice.
        /// </summary>
        public void AddParent(string parent)
        {
            if (parents == null)
            {
                this.parents = new Collection<string>();
            }
            this.parents.Add(parent);
        }

        public Collection<AttributeConversion> AttributeConversions
        {
            get
            {
                return attributeConversions;
            }
        }

        /// <summary>
        /// Each call appends a new pair, even for an xml name already added, so pairs sit in
        /// insertion order.
        /// </summary>
        public void AddAttributeConversion(string xml, string html)
        {
            if (this.attributeConversions == null)
            {
                this.attributeConversions = new Collection<AttributeConversion>();
            }
            AttributeConversion conv = new AttributeConversion();
            conv.Html = html;
            conv.Xml = xml;
            attributeConversions.Add(conv);
        }
        public Collection<AttributeAddition> AttributeAdditions
        {
            get
            {
                return attributeAdditions;
            }
        }

        /// <summary>
        /// Like the attribute conversions, additions keep duplicates and insertion order.
        /// </summary>
        public void AddAttributeAddition(string attribute, string value)
        {
            if (this.attributeAdditions == null)
            {
                this.attributeAdditions = new Collection<AttributeAddition>();
            }
            AttributeAddition attr = new AttributeAddition();
            attr.Attribute = attribute;
            attr.Value = value;
            attributeAdditions.Add(attr);
        }
    }
}
