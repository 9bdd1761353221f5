/*
 * Static helpers over System.Xml nodes for finding children by local name, reading their trimmed
 * text or inner XML, appending text elements, and reading or setting attributes. Lookups only
 * examine the direct children of the given node, and the single-node getters return an empty
 * string rather than null when nothing matches, so callers can use the result directly. The
 * writers skip empty values, which for SetAttributeValue means an existing attribute is removed.
 */
using System.Xml;

namespace Expand.Net
{
    /// <summary>
    /// XmlDocument 处理工具包
    /// </summary>

    public sealed class XmlUtils
    {

        /// <summary>
        /// The private constructor keeps the class from being instantiated; all members are static.
        /// </summary>
        private XmlUtils()
        {

        }

        // 根据节点名(含命名空间)获取节点
        public static XmlNode GetNodeByName(XmlNode root, string name, string nameSpace)
        {
            if (root.ChildNodes == null)
                return null;

            // Returns the first direct child whose local name and namespace URI both match; deeper
            // descendants are not searched, and the prefix is ignored.
            foreach (XmlNode item in root.ChildNodes)
            {
                if (item.LocalName == name && item.NamespaceURI == nameSpace)
                    return item;
            }

            return null;
        }

        // 根据节点名(不含命名空间)获取节点
        public static XmlNode GetNodeByName(XmlNode root, string name)
        {
            if (root.ChildNodes == null)
                return null;

            foreach (XmlNode item in root.ChildNodes)
            {
                // Matches on local name alone, so children with the same name in different
                // namespaces are all candidates and the first one wins.
                if (item.LocalName == name)
                    return item;
            }

            return null;
        }

        // 根据节点名(含命名空间)获取节点值
        public static string GetNodeValueByName(XmlNode root, string name, string nameSpace)
        {
            XmlNode node = GetNodeByName(root, name, nameSpace);

            return node != null ? GetNodeText(node) : string.Empty;
        }

        // 根据节点名(不含命名空间)获取节点值
        public static string GetNodeValueByName(XmlNode root, string name)
        {
            XmlNode node = GetNodeByName(root, name);

            return node != null ? GetNodeText(node) : string.Empty;
        }

        // 根据节点名(含命名空间)获取节点内容
        public static string GetNodeXmlByName(XmlNode root, string name, string nameSpace)
        {
            XmlNode node = GetNodeByName(root, name, nameSpace);

            return node != null ? GetNodeXml(node) : string.Empty;
        }

        // 根据节点名(不含命名空间)获取节点内容
        public static string GetNodeXmlByName(XmlNode root, string name)
        {
            XmlNode node = GetNodeByName(root, name);

            return node != null ? GetNodeXml(node) : string.Empty;
        }

        // 根据节点名(含命名空间)获取符合该名称的节点内容列表
        public static string[] GetNodeValueListByName(XmlNode root, string name, string nameSpace)
        {
            // Unlike the single-node getters, this returns null when there are no child nodes and
            // an empty array when children exist but none match; each match adds its trimmed text
            // in document order.
            if (root.ChildNodes == null)
                return null;

            StringCollectionEx valueList = new StringCollectionEx();

            foreach (XmlNode item in root.ChildNodes)
            {
                if (item.LocalName == name && item.NamespaceURI == nameSpace)
                    valueList.Add(GetNodeText(item));
            }

            return valueList.ToArray();
        }

        // 根据节点名(不含命名空间)获取符合该名称的节点内容列表
        public static string[] GetNodeValueListByName(XmlNode root, string name)
        {
            if (root.ChildNodes == null)
                return null;

            StringCollectionEx valueList = new StringCollectionEx();

            foreach (XmlNode item in root.ChildNodes)
            {
                if (item.LocalName == name)
                    valueList.Add(GetNodeText(item));
            }

            return valueList.ToArray();
        }

        // 添加节点内容
        public static void AddNodeValue(XmlNode root, string name, string value)
        {
            if (StringUtils.IsEmpty(value)) return;

            // The element is created without a namespace and appended before its text is set.
            XmlNode node = root.OwnerDocument.CreateElement(name);

            root.AppendChild(node);

            SetNodeText(node, value);
        }

        // 获取节点文本
        public static string GetNodeText(XmlNode node)
        {
            // InnerText joins the text of all descendants; the result is trimmed, so surrounding
            // whitespace is lost.
            return StringUtils.IsEmpty(node.InnerText) ?
                string.Empty : node.InnerText.Trim();
        }

        // 获取节点内容
        public static string GetNodeXml(XmlNode node)
        {
            return StringUtils.IsEmpty(node.InnerXml) ?
                string.Empty : node.InnerXml.Trim();
        }

        // 设置节点文本
        public static void SetNodeText(XmlNode node, string value)
        {
            if (StringUtils.IsEmpty(value)) return;

            // A new text node is appended, so calling this on a node that already has text adds to
            // it rather than replacing it.
            XmlNode textNode = node.OwnerDocument.CreateTextNode(value);

            node.AppendChild(textNode);
        }

        // 获取指定属性值
        public static string GetAttributeValue(XmlNode node, string name)
        {
            foreach (XmlAttribute item in node.Attributes)
            {
                // Compares the qualified Name, including any prefix; the first matching attribute
                // is used.
                if (item.Name == name) return StringUtils.IsEmpty(item.Value) ?
                        string.Empty : item.Value;
            }

            return string.Empty;
        }

        // 设置指定属性值
        public static void SetAttributeValue(XmlNode node, string name, string value)
        {
            for (int i = 0; i < node.Attributes.Count; i++)
            {
                XmlAttribute attribute = node.Attributes[i];

                // Only the first attribute with this qualified name is changed or removed, and the
                // method returns right after.
                if (attribute.Name != name) continue;

                // 不存在属性值则删除
                if (StringUtils.IsEmpty(value))
                    node.Attributes.RemoveAt(i);
                else
                    attribute.Value = value;

                return;
            }

            // With no existing attribute, an empty value leaves the node unchanged; otherwise a
            // new attribute is created in the owner document and appended.
            if (StringUtils.IsEmpty(value)) return;

            XmlAttribute newAttribute = node.OwnerDocument.CreateAttribute(name);

            node.Attributes.Append(newAttribute);

            newAttribute.Value = value;
        }
    }
}
