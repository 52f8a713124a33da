// Stand-in for UnityEngine.UIElements' VisualTreeAsset (Unity does not run here): a .uxml view read from Resources;
// CloneTree builds its elements (VisualElement, Label, Button, ScrollView) with their names, classes and texts.
using System;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Parses uxml text and rebuilds only VisualElement, Label, Button and ScrollView, reading just
    /// name, text and class; Unity supports many more element types and attributes, while here any
    /// other element throws NotSupportedException.
    /// </summary>
    public class VisualTreeAsset : Object
    {
        private readonly XElement m_Document;

        public VisualTreeAsset(string uxml)
        {
            m_Document = XElement.Parse(uxml);
        }

        public void CloneTree(VisualElement target)
        {
            foreach (XElement child in m_Document.Elements())
            {
                target.Add(Create(child));
            }
        }

        private static VisualElement Create(XElement node)
        {
            VisualElement element;
            switch (node.Name.LocalName)
            {
                case "VisualElement": element = new VisualElement(); break;
                case "Label": element = new Label(); break;
                case "Button": element = new Button(); break;
                case "ScrollView": element = new ScrollView(); break;
                default: throw new NotSupportedException("uxml element " + node.Name.LocalName);
            }

            element.name = (string)node.Attribute("name");
            if (element is TextElement textElement)
            {
                textElement.text = (string)node.Attribute("text") ?? string.Empty;
            }

            foreach (string className in ((string)node.Attribute("class") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                element.AddToClassList(className);
            }

            foreach (XElement child in node.Elements())
            {
                element.Add(Create(child));
            }

            return element;
        }
    }
}
