using Rhino;

namespace LanriLor.Utilities
{
    
    /// <summary>
    /// Utility for managing Rhino object groups.
    /// </summary>
    public class GroupUtils
    {
        /// <summary>
        /// Returns the index of the group with the given name, creating it if it doesn't exist.
        /// </summary>
        public static int GetOrCreateGroupIndex(RhinoDoc doc, string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName))
                return -1;

            // The existing group is reused by name, so repeated calls never make duplicates; Add
            // returns a negative index on failure.
            var existing = doc.Groups.FindName(groupName);
            if (existing != null)
                return existing.Index;

            return doc.Groups.Add(groupName);
        }
    }
}
