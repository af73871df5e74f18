/*
 * Builds a compact JSON summary of what a view shows, which is sent with a render. It collects the
 * view's non-type elements, counts them per category name and gathers the names of their
 * materials. Sorted collections keep the order of keys and materials stable, so the same view
 * gives the same string.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrariFen.Services
{
    public static class ViewDataExtractorService
    {
        /// <summary>
        /// The scene data sent with a render: the view's name, and the categories (with counts)
        /// and materials of the elements visible in it.
        /// </summary>
        public static string ExtractViewContext(Document doc, View view)
        {
            var categories = new SortedDictionary<string, int>();
            var materials = new SortedSet<string>();

            var elements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElements();
            foreach (Element element in elements)
            {
                // Elements without a category are skipped for both counts and materials.
                if (element.Category == null) continue;

                // TryGetValue leaves count at 0 for a new name, so the first element of a category
                // records 1.
                categories.TryGetValue(element.Category.Name, out int count);
                categories[element.Category.Name] = count + 1;

                // The false argument asks for non-paint materials. Ids that do not resolve to a
                // Material are ignored, and repeated names collapse in the set.
                foreach (ElementId id in element.GetMaterialIds(false))
                {
                    if (doc.GetElement(id) is Material material)
                        materials.Add(material.Name);
                }
            }

            var context = new JObject
            {
                ["view"] = view.Name,
                ["categories"] = JObject.FromObject(categories),
                ["materials"] = new JArray(materials)
            };
            // For example: {"view":"Level 1","categories":{"Walls":3},"materials":["Concrete"]}.
            return context.ToString(Formatting.None);
        }
    }
}
