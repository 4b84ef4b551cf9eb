/*
 * Turns every group of an ISchemaNdsCaws into CompiledData entries, one for each INN, KPP and date
 * XPath, each split at '@' into an element path and an attribute name. Within a group the ids run
 * on across the three lists, and the first entry of each list is marked IsPrior. Entries are then
 * sorted by depth, and those at the smallest depth are marked IsEarliest. Groups are appended in
 * the order schema.Groups enumerates them.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

#endregion

namespace NdsCawsCheck
{
    static class XPathCompile
    {
        internal static string GetXPath(string path)
        {
            var index = path.IndexOf('@');
            return index > 0 ? path.Substring(0, index) : "";
        }

        internal static string GetAttribute(string path)
        {
            var index = path.IndexOf('@');
            return index >= 0 ? path.Substring(index + 1, path.Length - index - 1) : "";
        }

        internal class CompiledData
        {
            public int Id;
            public FieldType FieldType;
            public string XPath;
            public string Path;
            public string Attribute;

            public int Depth;
            public bool IsPrior;
            public bool IsEarliest { get; set; }

            public int Group { get; set; }
        }

        /// <summary>
        /// Компиллируем полный набор Xpath запросов по каждой группе, включая информацию о ключах для формата
        /// </summary>
        /// <param name="schema"></param>
        /// <returns></returns>
        internal static List<CompiledData> Compile(ISchemaNdsCaws schema)
        {
            var resultList = new List<CompiledData>();
            foreach (var gr in schema.Groups)
            {
                // id and prior are captured by the lazy Select lambdas, so each list must be
                // enumerated, by ToList or AddRange, before prior moves on to the next list's
                // first id.
                var id = 0;
                var prior = 0;
                var group = gr.Key;
                // Id = id++ runs first, so id - 1 is this entry's id; two INN paths and one KPP
                // path give ids 0, 1, 2 with IsPrior true, false, true. Depth counts the leading
                // non-empty segments minus one: "A/B/" splits into A, B and "" and gives 1, while
                // "/A/B/" starts with an empty part and gives -1.
                var reinn = gr.Value.InnXPaths.Select(a => new CompiledData
                                                               {
                                                                   Id = id++,
                                                                   FieldType = FieldType.inn,
                                                                   XPath = a,
                                                                   Path = GetXPath(a),
                                                                   Attribute = GetAttribute(a),
                                                                   Depth = GetXPath(a).Split('/').TakeWhile(a1=>!string.IsNullOrEmpty(a1)).Count() - 1,
                                                                   IsPrior = (id-1)==prior,
                                                                   IsEarliest=false,
                                                                   Group=group
                                                               }).ToList();
                prior = id;
                reinn.AddRange(gr.Value.KppXPaths.Select(a => new CompiledData
                                                                  {
                                                                      Id = id++,
                                                                      FieldType = FieldType.kpp,
                                                                      XPath = a,
                                                                      Path = GetXPath(a),
                                                                      Attribute = GetAttribute(a),
                                                                      Depth = GetXPath(a).Split('/').TakeWhile(a1 => !string.IsNullOrEmpty(a1)).Count() - 1,
                                                                      IsPrior = (id - 1) == prior,
                                                                      IsEarliest = false,
                                                                      Group = group

                                                                  }));
                prior = id;
                reinn.AddRange(gr.Value.DateXPaths.Select(a => new CompiledData
                                                                   {
                                                                       Id = id++,
                                                                       FieldType = FieldType.date,
                                                                       XPath = a,
                                                                       Path = GetXPath(a),
                                                                       Attribute = GetAttribute(a),
                                                                       Depth = GetXPath(a).Split('/').TakeWhile(a1 => !string.IsNullOrEmpty(a1)).Count() - 1,
                                                                       IsPrior = (id - 1) == prior,
                                                                       IsEarliest = false,
                                                                       Group = group

                                                                   }));

                // OrderBy is stable, so entries of equal depth keep their INN, KPP, date order.
                var ord = reinn.OrderBy(a => a.Depth).ToList();

                // Min throws InvalidOperationException when a group has no paths in any of its
                // three lists.
                var minDepth = ord.Min(a => a.Depth);

                // Every entry at the minimum depth is marked, so several entries can be
                // IsEarliest.
                ord.ForEach(a=>a.IsEarliest = minDepth == a.Depth);

                resultList.AddRange(ord);
            }

            return resultList;
        }
    }
}
