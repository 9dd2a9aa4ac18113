// Stand-in for NETMF's System.Ext.Xml: the firmware imports the namespace, but its XmlReader and
// XmlWriter bind to System.Xml; a type makes the namespace exist.
namespace System.Ext.Xml { internal static class Namespace { } }
