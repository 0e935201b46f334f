/*
 * Rewrites a parsed SSIS package XML document in place so that layout-only differences disappear
 * and refId casing and attribute order are consistent. Normalize optionally strips designer layout
 * data, then upper-cases refIds, then sorts the attributes of every element, and returns the same
 * document instance.
 */
using System.Linq;
using System.Xml.Linq;

namespace CatalogBase
{
    public class CBPackageContentNormalizer
    {
        public static readonly XNamespace Dts = "www.microsoft.com/SqlServer/Dts";
        public static readonly XNamespace SQLTask = "www.microsoft.com/sqlserver/dts/tasks/sqltask";

        public bool IgnoreLayout { get; set; } = true;

        public XDocument Normalize(XDocument doc)
        {
            if (doc == null || doc.Root == null)
                return doc;

            if (IgnoreLayout)
            {
                removeDesignTimeProperties(doc.Root);
                removeSqlTaskLayoutAttributes(doc.Root);
            }

            normalizeRefIdCasing(doc.Root);
            sortAttributesAlphabetically(doc.Root);

            return doc;
        }

        private static void removeDesignTimeProperties(XElement root)
        {
            // ToList copies the matches first, so removing nodes does not disturb the live
            // Descendants enumeration.
            foreach (var node in root.Descendants(Dts + "DesignTimeProperties").ToList())
            {
                node.Remove();
            }
        }

        private static void removeSqlTaskLayoutAttributes(XElement root)
        {
            foreach (var el in root.Descendants(SQLTask + "DataObject"))
            {
                // Only these four attributes are removed, and only when they have no namespace;
                // other DataObject attributes and child content stay.
                foreach (var attrName in new[] { "x", "y", "width", "height" })
                {
                    var attr = el.Attribute(attrName);
                    if (attr != null)
                        attr.Remove();
                }

                // Keep SQLStatementSource CDATA content intentionally.
            }
        }

        private static void normalizeRefIdCasing(XElement root)
        {
            foreach (var el in root.DescendantsAndSelf())
            {
                var refId = el.Attribute(Dts + "refId");
                if (refId != null && !string.IsNullOrEmpty(refId.Value))
                {
                    // The invariant culture keeps casing the same on every machine; for example, a
                    // refId of Package\Task becomes PACKAGE\TASK.
                    refId.Value = refId.Value.ToUpperInvariant();
                }
            }
        }

        // Sorts each element's attributes alphabetically (ordinal), by namespace and then local name.
        private static void sortAttributesAlphabetically(XElement root)
        {
            foreach (var el in root.DescendantsAndSelf())
            {
                var attrs = el.Attributes()
                    .OrderBy(a => a.Name.NamespaceName, System.StringComparer.Ordinal)
                    .ThenBy(a => a.Name.LocalName, System.StringComparer.Ordinal)
                    .ToArray();

                // An element with zero or one attribute is already in order, so it is skipped.
                if (attrs.Length <= 1) continue;

                // XElement keeps attributes in insertion order, so they are detached and added
                // back in sorted order.
                el.RemoveAttributes();
                foreach (var a in attrs)
                    el.Add(a);
            }
        }
    }
}
