using System.Collections.Generic;
using System.Dynamic;
using System.Xml.Linq;

namespace SYDALOR
{
    public static class XElementExtensions
    {
        public static List<dynamic> ToDynamicList(this XElement elements, List<dynamic> data = null)
        {
            if (data == null)
                data = new List<dynamic>();

            foreach (XElement element in ((IEnumerable<XElement>)elements.Elements()))
            {
                dynamic obj = new ExpandoObject();

                if (element.HasAttributes)
                {
                    foreach (XAttribute attribute in element.Attributes())
                    {
                        ((IDictionary<string, object>)obj).Add(attribute.Name.LocalName, (object)attribute.Value);
                    }
                }
                if (element.HasElements)
                {
                    foreach (XElement xElement in element.Elements())
                    {
                        if (xElement.HasElements)
                        {
                            ((IDictionary<string, dynamic>)obj).Add(xElement.Name.LocalName, xElement.ToDynamicList());
                        }
                        else
                        {
                            ((IDictionary<string, object>)obj).Add(xElement.Name.LocalName, (object)xElement.Value);
                        }
                    }
                }

                data.Add(obj);
            }

            return data;
        }
    }
}
