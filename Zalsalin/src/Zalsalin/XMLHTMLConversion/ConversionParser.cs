/*
 * Reads a conversion configuration XML file into the caller's collections of element conversions,
 * entity conversions and protection items, after first handing the loaded document to the
 * next-change converter. Each element.conversion element becomes a ConversionItem through
 * ParseElement, and each entity.conversion element becomes an EntityItem through ParseEntity. The
 * first one that fails stops Parse, which returns false with a message in errors. The collections
 * are only appended to, so items added before a failure remain, and a second call with the same
 * collections adds every entry again.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using BralaRen.Compare;

namespace Zalsalin.XMLHTMLConversion
{
    internal class ConversionParser
    {
        public bool Parse(string conversionFileName, ref Collection<ConversionItem> conversionItems, ref Collection<EntityItem> entityItems, ref NextChangeConversion nextChangeConverter, ref Collection<ProtectionItem> protectionItems, ref string errors)
        {
            try
            {
                XmlDocument cfg = new XmlDocument();
                // With XmlResolver set to null, Load does not fetch external resources, such as a
                // DTD the file refers to.
                cfg.XmlResolver = null;
                cfg.Load(conversionFileName);

                // Parse the next id conversion element if it exists.
                nextChangeConverter.SetNextChangeConversion(cfg);

                // Grab the element.conversion elements and parse them.
                XmlNodeList items = cfg.DocumentElement.GetElementsByTagName("element.conversion");
                // GetElementsByTagName finds element.conversion elements at any depth under the
                // root, in document order, and that order becomes the order of conversionItems.
                if (items != null)
                {
                    for (int i = 0; i < items.Count; ++i)
                    {
                        System.Xml.XmlElement item = (XmlElement)items[i];
                        if (!ParseElement(item, ref conversionItems, ref errors))
                            return false;
                    }
                }

                // Create a conversion to catch character entities
                ConversionItem ciEntities = new ConversionItem();
                // The wrapper element that ComparisonUtilities.FixEntities places around named
                // entities converts to an HTML span that keeps its name attribute under the same
                // name, so the entity name is still present in the HTML. This item comes after the
                // configured conversions.
                ciEntities.Xml = BralaRen.Compare.ComparisonUtilities.zalsalinCharacterEntityTag;
                ciEntities.Hmtl = "span";
                ciEntities.AddAttributeConversion("name", "name");
                conversionItems.Add(ciEntities);

                // Grab the entity.conversion elements and parse them.
                XmlNodeList entities = cfg.DocumentElement.GetElementsByTagName("entity.conversion");
                // entity.conversion elements are likewise found at any depth, and the first one
                // lacking a name or value child stops Parse.
                if (entities != null)
                {
                    for (int i = 0; i < entities.Count; ++i)
                    {
                        System.Xml.XmlElement entity = (XmlElement)entities[i];
                        if (!ParseEntity(entity, ref entityItems, ref errors))
                            return false;
                    }
                }

                // Grab the element.protection elements and parse them.
                XmlNodeList protections = cfg.DocumentElement.SelectNodes("//element.protection/*");
                foreach (System.Xml.XmlElement protection in protections)
                {
                    ProtectionItem protectItem = null;
                    // Only children named attribute are understood; any other child leaves
                    // protectItem null and is skipped without an error.
                    switch (protection.Name)
                    {
                        case "attribute":
                            // An attribute protection needs a non-empty name attribute. Value is
                            // only assigned when the value attribute is non-empty; otherwise it
                            // stays as the new ProtectionItem set it.
                            if (!string.IsNullOrEmpty(protection.GetAttribute("name")))
                            {
                                protectItem = new ProtectionItem();
                                protectItem.Method = ProtectionMethod.Attribute;
                                protectItem.Name = protection.GetAttribute("name");
                                if (!string.IsNullOrEmpty(protection.GetAttribute("value")))
                                {
                                    protectItem.Value = protection.GetAttribute("value");
                                }

                            }
                            break;
                    }

                    if (protectItem != null)
                        protectionItems.Add(protectItem);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Catches any exception from loading or parsing, such as a missing file or
                // malformed XML, and replaces whatever errors held with its message.
                errors = ("Error while trying to parse file: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds an EntityItem from the direct name and value children of an entity.conversion
        /// element, using each child's full text. For example, a name child holding copy and a
        /// value child holding X give EntityName copy and EntityValue X. The item is added only
        /// when both children exist.
        /// </summary>
        private bool ParseEntity(System.Xml.XmlElement ele, ref Collection<EntityItem> items, ref string errors)
        {
            EntityItem newEntityItem = new EntityItem();
            XmlNode entityNameNode = ele.SelectSingleNode("./name");

            if (entityNameNode != null && entityNameNode.NodeType == System.Xml.XmlNodeType.Element)
            {
                XmlElement entityNameElement = (XmlElement)entityNameNode;
                newEntityItem.EntityName = entityNameElement.InnerText;

                XmlNode entityValueNode = ele.SelectSingleNode("./value");
                if (entityValueNode != null && entityValueNode.NodeType == System.Xml.XmlNodeType.Element)
                {
                    XmlElement entityValueElement = (XmlElement)entityValueNode;
                    newEntityItem.EntityValue = entityValueElement.InnerText;
                    items.Add(newEntityItem);
                    return true;
                }
            }

            // Reached when either child is missing; the entity element's text is appended so the
            // entry can be found in the map file.
            errors = "Map file error. Could not find name and/or value node while parsing entity conversion element - " +
                     ele.InnerText;
            return false;
        }

        /// <summary>
        /// Builds a ConversionItem from one element.conversion element. The xml child gives the
        /// source name and allowed parents, and the html child gives the target name; attribute
        /// conversions, an optional processor and attribute additions follow. Any missing required
        /// piece returns false with a message, and the partly built item is dropped.
        /// </summary>
        private bool ParseElement(System.Xml.XmlElement ele, ref Collection<ConversionItem> items, ref string errors)
        {
            ConversionItem newConvertItem = new ConversionItem();
            System.Xml.XmlNode xmlNode = ele.SelectSingleNode("./xml");
            if (xmlNode != null && xmlNode.NodeType == System.Xml.XmlNodeType.Element)
            {
                System.Xml.XmlElement xmlElement = (System.Xml.XmlElement)xmlNode;
                // The name is the xml node's own text. Parent names are read from its parent child
                // elements, not from the conversion element itself.
                newConvertItem.Xml = "";
                // For example, <xml>p<parent>div</parent></xml> gives Xml p and one parent div.
                // Text split around parent elements is joined, so
                // <xml>ta<parent>div</parent>ble</xml> gives table.
                foreach (XmlNode textNode in xmlElement.SelectNodes("text()"))
                {
                    newConvertItem.Xml += textNode.Value;
                }
                XmlNodeList parentList = xmlElement.SelectNodes("./parent");
                if (parentList != null)
                {
                    for (int j = 0; j < parentList.Count; ++j)
                    {
                        System.Xml.XmlElement parent = (System.Xml.XmlElement)parentList[j];
                        // Parents are added in document order, and an empty parent element still
                        // adds an empty name.
                        newConvertItem.AddParent(parent.InnerText);
                    }
                }

                // html is looked up on the conversion element itself, beside xml rather than
                // inside it.
                XmlNode htmlNode = ele.SelectSingleNode("./html");
                if (htmlNode != null && htmlNode.NodeType == System.Xml.XmlNodeType.Element)
                {
                    XmlElement htmlElement = (XmlElement)htmlNode;
                    newConvertItem.Hmtl = htmlElement.InnerText;
                    // attribute.conversion entries are optional, but each one present must hold
                    // both xmlattribute and htmlattribute or the whole conversion fails.
                    XmlNodeList attributeList = ele.SelectNodes("./attribute.conversion");
                    if (attributeList != null)
                    {
                        for (int i = 0; i < attributeList.Count; ++i)
                        {
                            System.Xml.XmlElement attributeElement = (System.Xml.XmlElement)attributeList[i];
                            XmlNode xmlAttrNode = attributeElement.SelectSingleNode("./xmlattribute");
                            if (xmlAttrNode != null && xmlAttrNode.NodeType == System.Xml.XmlNodeType.Element)
                            {
                                XmlNode htmlAttrNode = attributeElement.SelectSingleNode("./htmlattribute");
                                if (htmlAttrNode != null && htmlAttrNode.NodeType == System.Xml.XmlNodeType.Element)
                                {
                                    // Each mapping is stored as the xml attribute name followed by
                                    // the html attribute name, in document order.
                                    newConvertItem.AddAttributeConversion(xmlAttrNode.InnerText, htmlAttrNode.InnerText);
                                }
                                else
                                {
                                    errors = "Map file error. Could not find htmlattribute node inside attribute.conversion while parsing conversion element - " +
                                             ele.InnerText;
                                    return false;
                                }
                            }
                            else
                            {
                                errors = "Map file error. Could not find xmlattribute node inside attribute.conversion while parsing conversion element - " +
                                         ele.InnerText;
                                return false;
                            }
                        }
                    }

                    // processor is optional; when present, its full text is stored unchanged.
                    XmlNode processorNode = ele.SelectSingleNode("./processor");
                    if (processorNode != null && processorNode.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        XmlElement processorElement = (XmlElement)processorNode;
                        newConvertItem.Processor = processorElement.InnerText;
                    }

                    // attribute.addition entries are also optional. Each must hold attribute and
                    // value children, stored as a name and value pair in document order.
                    XmlNodeList  additionList = ele.SelectNodes("./attribute.addition");
                    if (additionList != null)
                    {
                        for (int i = 0; i < additionList.Count; ++i)
                        {
                            System.Xml.XmlElement additionElement = (System.Xml.XmlElement)additionList[i];
                            XmlNode attrNode = additionElement.SelectSingleNode("./attribute");
                            if (attrNode != null && attrNode.NodeType == System.Xml.XmlNodeType.Element)
                            {
                                XmlNode valueNode = additionElement.SelectSingleNode("./value");
                                if (valueNode != null && valueNode.NodeType == System.Xml.XmlNodeType.Element)
                                {
                                    newConvertItem.AddAttributeAddition(attrNode.InnerText, valueNode.InnerText);
                                }
                                else
                                {
                                    errors = "Map file error. Could not find value node inside attribute.addition while parsing conversion element - " +
                                             ele.InnerText;
                                    return false;
                                }
                            }
                            else
                            {
                                errors = "Map file error. Could not find attribute node inside attribute.addition while parsing conversion element - " +
                                         ele.InnerText;
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // Reached when the html child is missing or is not an element.
                    errors = "Could not find xml node while parsing conversion element - " + ele.InnerText;
                    return false;
                }
            }
            else
            {
                errors = "Could not find xml node while parsing conversion element - " + ele.InnerText;
                return false;
            }

            // Added only after every check has passed, so a failing conversion element never
            // leaves a partial item in items.
            items.Add(newConvertItem);
            return true;
        }
    }
}
