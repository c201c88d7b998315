/*
 * Turns an element's children into a list of ExpandoObjects so callers can read them with dynamic
 * member access. Each child becomes one object. Its attributes and leaf children become string
 * members, children that have their own children become lists built recursively, and child names
 * that repeat are gathered into a list through AddValue.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace SYDALOR
{
    public static class XElementExtensions
    {
        /// <summary>
        /// Passing data appends to a list the caller already holds; the recursive call passes
        /// nothing and gets a new list.
        /// </summary>
        public static List<dynamic> ToDynamicList(this XElement elements, List<dynamic> data = null)
        {
            if (data == null)
                data = new List<dynamic>();

            foreach (XElement element in elements.Elements())
            {
                dynamic obj = new ExpandoObject();

                // Attributes are added before child elements, so a child with the same local name
                // as an attribute makes Add throw ArgumentException for a duplicate key.
                if (element.HasAttributes)
                {
                    foreach (XAttribute attribute in element.Attributes())
                    {
                        ((IDictionary<string, object>)obj).Add(attribute.Name.LocalName, attribute.Value);
                    }
                }
                // A leaf element gives an object with a single member named after itself, e.g.
                // <Codigo>1</Codigo> becomes { Codigo = "1" }.
                if (element.HasElements)
                {
                    foreach (XElement child in element.Elements())
                    {
                        if (child.HasElements)
                        {
                            // The recursion lists only the child's own children; the child's
                            // attributes are not carried into the result.
                            AddValue((IDictionary<string, object>)obj, element, child, child.ToDynamicList());
                        }
                        else
                        {
                            AddValue((IDictionary<string, object>)obj, element, child, child.Value);
                        }
                    }
                }
                else
                    ((IDictionary<string, object>)obj).Add(element.Name.LocalName, element.Value);

                data.Add(obj);
            }

            return data;
        }

        /// <summary>Adds a child's value; a name that repeats among the element's children holds the list of their values.</summary>
        private static void AddValue(IDictionary<string, object> obj, XElement element, XElement child, object value)
        {
            // Names are counted against the parent each time. For example, one <Item>x</Item>
            // gives Item = "x", while two Item children give Item = ["x", "y"].
            if (element.Elements(child.Name).Count() > 1)
            {
                if (!obj.ContainsKey(child.Name.LocalName))
                    obj.Add(child.Name.LocalName, new List<dynamic>());
                ((List<dynamic>)obj[child.Name.LocalName]).Add(value);
            }
            else
                obj.Add(child.Name.LocalName, value);
        }
    }
}
