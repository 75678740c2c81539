/*
 * Wraps one PackageReference XML element so its name, version and auto-update flag can be read,
 * and a new version written back into the same node.
 */
using System;
using System.Xml;

namespace Bob;

public class PackageReference
{
    public PackageReference(XmlNode node)
    {
        Node = node;
        var attributes = node.Attributes;
        Name = attributes["Include"].Value;
        _Version = attributes["Version"].Value;
        // The attribute's presence alone sets AutoUpdate, so AutoUpdate="false" also yields true.
        AutoUpdate = attributes["AutoUpdate"]?.Value is not null;
    }

    public string Name;

    /// <summary>
    /// true if we should auto update this package
    /// </summary>
    public bool AutoUpdate;

    private string _Version;

    public string Version
    {
        get => _Version;
        set
        {
            _Version = value;
            // Writing both keeps the field and the XML attribute in step.
            Node.Attributes["Version"].Value = value;
        }
    }

    public XmlNode Node;
    public PackageInfo Package;

    public override string ToString()
    {
        return Name + " " + Version + (AutoUpdate ? " auto" : null);
    }
}
