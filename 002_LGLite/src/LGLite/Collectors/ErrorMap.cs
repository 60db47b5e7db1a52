/*
 * Groups log lines by category. A category's list is created with its first line, lines keep their
 * arrival order and duplicates, and keys stay sorted.
 */
using System.Collections.Generic;

namespace LGLite.Collectors
{
    public class ErrorMap
    {

        public SortedDictionary<string, List<string>> Errors { get; } = new SortedDictionary<string, List<string>>();

        public void AddError(string category, string line)
        {
            if(!Errors.ContainsKey(category))
            {
                Errors[category] = new List<string>();
            }
            Errors[category].Add(line);
        }
    }
}
